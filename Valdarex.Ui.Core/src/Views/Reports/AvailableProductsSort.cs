/*
 * String keys the available-products report sorts by: pos, name or price.
 */
namespace Valdarex.Ui.Core.Views.Reports;

/// <summary>
/// The sort keys of the available-products report.
/// </summary>
public static class AvailableProductsSort
{
    public const string Pos = "pos";
    public const string Name = "name";
    public const string Price = "price";
}
