using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Valdarex.WinUI.Controls;

/// <summary>
/// The grid of a stock-movement row and of the movements table's header.
/// </summary>
public sealed class MovementRowGrid : Grid
{
}
