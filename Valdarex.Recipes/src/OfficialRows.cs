using Valdarex.Recipes.Enums;

namespace Valdarex.Recipes;

/// <summary>
/// Where each official row falls — the formula printed on the sheet.
///
/// <para>
/// The mapping does not follow the line's <em>source</em> but its <em>type</em>: a purchase is a
/// cost of production (row 1.1), an administrative expense is a sales and administration one
/// (6) whatever its provider. Thus the label discloses the economic function, not the
/// origin of the purchase order.
/// </para>
/// </summary>
public static class OfficialRows
{
    public static OfficialRow OfficialRowOf(CostSheetLineType type) => type switch
    {
        CostSheetLineType.Ingredient or CostSheetLineType.Purchase => OfficialRow.Inputs,
        CostSheetLineType.Fuel => OfficialRow.Fuel,
        CostSheetLineType.Utility or CostSheetLineType.Energy => OfficialRow.Energy,
        CostSheetLineType.Water => OfficialRow.Water,
        CostSheetLineType.Labor => OfficialRow.DirectSalary,
        CostSheetLineType.Other or CostSheetLineType.Transport => OfficialRow.OtherDirect,
        CostSheetLineType.Rent or CostSheetLineType.Administration => OfficialRow.AdminOverhead,
        CostSheetLineType.ProductionIndirect => OfficialRow.ProductionOverhead,
        CostSheetLineType.DistributionSale => OfficialRow.Distribution,
        CostSheetLineType.Financial => OfficialRow.Financial,
        CostSheetLineType.Tax => OfficialRow.Taxes,
        _ => throw new ArgumentOutOfRangeException(nameof(type), type, "This line type has no official row."),
    };

    public static string NumberOf(OfficialRow row) => row switch
    {
        OfficialRow.Inputs => "1.1",
        OfficialRow.Fuel => "1.2",
        OfficialRow.Energy => "1.3",
        OfficialRow.Water => "1.4",
        OfficialRow.DirectSalary => "2",
        OfficialRow.OtherDirect => "3",
        OfficialRow.Financial => "8",
        OfficialRow.Taxes => "10",
        OfficialRow.ProductionOverhead => "4",
        OfficialRow.AdminOverhead => "6",
        OfficialRow.Distribution => "7",
        _ => throw new ArgumentOutOfRangeException(nameof(row), row, null),
    };
}
