using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Valdarex.WinUI.Controls;

/// <summary>
/// The grid of a stock-movement row and of the movements table's header.
/// </summary>
public sealed class MovementRowGrid : Grid
{
    // Column widths the header and the rows share: type and detail take the rest, the others fit their content.
    public static GridLength WidthCode { get; } = GridLength.Auto;
    public static GridLength WidthFlex { get; } = new(1, GridUnitType.Star);
    public static GridLength WidthQuantity { get; } = GridLength.Auto;
    public static GridLength WidthValueBefore { get; } = GridLength.Auto;
    public static GridLength WidthValue { get; } = GridLength.Auto;
    public static GridLength WidthUser { get; } = GridLength.Auto;
}
