using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Valdarex.WinUI.Controls;

/// <summary>
/// The grid of a product row and of the products table's header; ProductsPage sizes its columns so both line up.
/// </summary>
public sealed class ProductRowGrid : Grid
{
    // Column widths the header and the rows share: the name takes the rest, the others fit their content.
    public static GridLength WidthBarcode { get; } = GridLength.Auto;
    public static GridLength WidthFlex { get; } = new(1, GridUnitType.Star);
    public static GridLength WidthAuto { get; } = GridLength.Auto;
    public static GridLength WidthActions { get; } = GridLength.Auto;
}
