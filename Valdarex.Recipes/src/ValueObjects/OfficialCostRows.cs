namespace Valdarex.Recipes.ValueObjects;

/// <summary>
/// The rows of the official cost form, per product unit in the base currency, as
/// <see cref="CostSheetCalculator"/> fills them.
/// </summary>
public sealed record OfficialCostRows(
    decimal Material,
    decimal Inputs,
    decimal Fuel,
    decimal Energy,
    decimal Water,
    decimal DirectSalary,
    decimal OtherDirect,
    decimal ProductionOverhead,
    decimal ProductionOverheadSalaries,
    decimal TotalCost,
    decimal AdminOverhead,
    decimal AdminOverheadSalaries,
    decimal Distribution,
    decimal DistributionSalaries,
    decimal Financial,
    decimal OsdeFinancing,
    decimal Taxes,
    decimal TotalExpenses,
    decimal TotalCostAndExpenses,
    decimal Profit,
    decimal Price,
    decimal? AdjustedPrice,
    decimal SalarySubtotal,
    decimal Vacations)
{
    /// <summary>The production overhead that comes from the sheet's lines, before the percentage.</summary>
    public decimal ProductionOverheadLines { get; init; }

    /// <summary>The admin overhead that comes from the sheet's lines, before the percentage.</summary>
    public decimal AdminOverheadLines { get; init; }

    /// <summary>The distribution expense that comes from the sheet's lines, before the percentage.</summary>
    public decimal DistributionLines { get; init; }
}
