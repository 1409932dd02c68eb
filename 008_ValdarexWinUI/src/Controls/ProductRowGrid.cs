using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Valdarex.WinUI.Controls;

/// <summary>
/// The grid of a product row and of the products table's header; ProductsPage sizes its columns so both line up.
/// </summary>
public sealed class ProductRowGrid : Grid
{
}
