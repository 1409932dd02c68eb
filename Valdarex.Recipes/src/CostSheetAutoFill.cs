/*
 * Turns period source data and existing sheets into suggested cost-sheet values: per-month expense
 * averages, a production volume, wage and day-to-month conversions, and a keyword guess of the
 * official row for an expense category. ExpenseRows is the set of rows an expense may feed.
 * SharedExpenseLinesFrom and HasExpenseLines filter lines against it, and LineTypeOf maps each of
 * its rows back to a line type. All members are static and keep no state.
 */
using Valdarex.Recipes.Entities;
using Valdarex.Recipes.Enums;
using Valdarex.Recipes.ValueObjects;

namespace Valdarex.Recipes;

/// <summary>Pure auto-fill logic for cost sheets. No IO.</summary>
public static class CostSheetAutoFill
{
    public static readonly IReadOnlyList<OfficialRow> ExpenseRows =
    [
        OfficialRow.Fuel, OfficialRow.Energy, OfficialRow.Water, OfficialRow.OtherDirect,
        OfficialRow.ProductionOverhead, OfficialRow.AdminOverhead, OfficialRow.Distribution,
        OfficialRow.Financial, OfficialRow.Taxes,
    ];

    /// <summary>
    /// Fixed 30-day month, so MonthlyFromDaily turns 2.5 per day into 75.
    /// </summary>
    public const decimal DaysPerMonth = 30m;

    /// <summary>
    /// Threshold in percent of the sales-derived volume, used by VolumeDiffersFromSales.
    /// </summary>
    public const decimal VolumeDeviationPercent = 20m;

    public static IReadOnlyList<ExpenseAverage> ExpenseAverages(CostSheetSourceData data, CostSheetPeriod period)
    {
        List<ExpenseAverage> list = new();
        // Sums are divided by all months of the period, not only months with data: a category with
        // 300 in one month of a three-month period averages 100. The category name comes from the
        // group's first record.
        list.AddRange(data.Expenses
            .Where(e => period.Contains(e.Month))
            .GroupBy(e => e.CategoryId)
            .Select(g => new ExpenseAverage(g.Key, g.First().CategoryName, Math.Round(g.Sum(e => e.AmountInBase) / period.Months, 4)))
            .OrderBy(a => a.CategoryName, StringComparer.CurrentCultureIgnoreCase));
        return list;
    }

    public static decimal? BusinessUnitsPerMonth(CostSheetSourceData data, CostSheetPeriod period)
    {
        decimal total = data.Sales.Where(s => period.Contains(s.Month)).Sum(s => s.CostedProductsUnits);
        // Returns null when there are no positive units. For example, 1200 units over 12 months
        // gives 100.
        return total > 0 ? Math.Round(total / period.Months, 4) : null;
    }

    /// <summary>
    /// A positive business setting wins; otherwise a positive sales figure is used; otherwise the
    /// result is null.
    /// </summary>
    public static decimal? EffectiveVolume(decimal? businessSetting, decimal? fromSales) =>
        businessSetting is > 0 ? businessSetting : (fromSales is > 0 ? fromSales : (decimal?)null);

    /// <summary>
    /// The deviation is relative to the sales figure: a setting of 130 against sales of 100 is 30%
    /// and returns true, while exactly 20% returns false.
    /// </summary>
    public static bool VolumeDiffersFromSales(decimal? businessSetting, decimal? fromSales) =>
        businessSetting is > 0 && fromSales is > 0
        && Math.Abs(businessSetting.Value - fromSales.Value) / fromSales.Value * 100 > VolumeDeviationPercent;

    public static decimal MonthlyFromDaily(decimal perDay) => perDay * DaysPerMonth;

    /// <summary>
    /// Zero or negative hours give 0 instead of a division error.
    /// </summary>
    public static decimal HourlyWage(decimal monthlySalary, decimal monthlyHours) =>
        monthlyHours > 0 ? monthlySalary / monthlyHours : 0m;

    /// <summary>
    /// Checks run in order and the first match wins, so "energía eléctrica" becomes Energy. "gas"
    /// counts only as the whole name or followed by a space. Null, empty or unmatched names fall
    /// back to AdminOverhead.
    /// </summary>
    public static OfficialRow SuggestRow(string? categoryName)
    {
        string name = (categoryName ?? string.Empty).ToLowerInvariant();
        if (name.Contains("electric") || name.Contains("energ") || name.Contains("luz"))
        {
            return OfficialRow.Energy;
        }
        if (name.Contains("agua") || name.Contains("water"))
        {
            return OfficialRow.Water;
        }
        if (name.Contains("combust") || name.Contains("fuel") || name.Contains("gasol")
            || name.Contains("diesel") || name.Contains("diésel") || name.Equals("gas") || name.Contains("gas "))
        {
            return OfficialRow.Fuel;
        }
        if (name.Contains("mantenim") || name.Contains("repara") || name.Contains("deprec") || name.Contains("amortiz"))
        {
            return OfficialRow.OtherDirect;
        }
        if (name.Contains("transport") || name.Contains("entrega") || name.Contains("mensajer")
            || name.Contains("envío") || name.Contains("envio") || name.Contains("publicidad") || name.Contains("comisi"))
        {
            return OfficialRow.Distribution;
        }
        return OfficialRow.AdminOverhead;
    }

    /// <summary>The expense lines of <paramref name="source"/> (every line type except components that feeds an expense row), copied as new MANUAL lines in sort order. Yield/allocation percentages and the unit cost are preserved; the source reference is dropped and the lines are not marked as adjusted.</summary>
    public static IReadOnlyList<CostSheetLine> SharedExpenseLinesFrom(CostSheet source)
    {
        ArgumentNullException.ThrowIfNull(source);
        List<CostSheetLine> list = new();
        // Each copy gets a new Id. Components are excluded even if their row were an expense row.
        list.AddRange(source.Lines
            .Where(l => l.Type != CostSheetLineType.Component && ExpenseRows.Contains(OfficialRows.OfficialRowOf(l.Type)))
            .OrderBy(l => l.SortOrder)
            .Select(l => new CostSheetLine
            {
                Id = Guid.NewGuid(),
                Type = l.Type,
                Description = l.Description,
                TotalCost = l.TotalCost,
                CurrencyId = l.CurrencyId,
                Yield = l.Yield,
                AllocationPercent = l.AllocationPercent,
                UnitCostInLineCurrency = l.UnitCostInLineCurrency,
                SortOrder = l.SortOrder,
                Source = CostSheetLineSource.Manual,
                SourceId = null,
                IsAdjusted = false,
            }));
        return list;
    }

    /// <summary>
    /// Uses the same filter as SharedExpenseLinesFrom, so it is true exactly when that method would
    /// return a non-empty list.
    /// </summary>
    public static bool HasExpenseLines(CostSheet sheet) =>
        sheet.Lines.Any(l => l.Type != CostSheetLineType.Component && ExpenseRows.Contains(OfficialRows.OfficialRowOf(l.Type)));

    /// <summary>
    /// Covers exactly the nine ExpenseRows. Any other row throws.
    /// </summary>
    public static CostSheetLineType LineTypeOf(OfficialRow row) => row switch
    {
        OfficialRow.Fuel => CostSheetLineType.Fuel,
        OfficialRow.Energy => CostSheetLineType.Energy,
        OfficialRow.Water => CostSheetLineType.Water,
        OfficialRow.Financial => CostSheetLineType.Financial,
        OfficialRow.Taxes => CostSheetLineType.Tax,
        OfficialRow.OtherDirect => CostSheetLineType.Other,
        OfficialRow.ProductionOverhead => CostSheetLineType.ProductionIndirect,
        OfficialRow.AdminOverhead => CostSheetLineType.Administration,
        OfficialRow.Distribution => CostSheetLineType.DistributionSale,
        _ => throw new ArgumentOutOfRangeException(nameof(row), row, "An expense cannot feed this row."),
    };
}
