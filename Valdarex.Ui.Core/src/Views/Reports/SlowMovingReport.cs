using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Enums;
using Valdarex.Inventory.Abstractions;
using Valdarex.Inventory.Enums;

namespace Valdarex.Ui.Core.Views.Reports;

/// <summary>One product on the slow-moving screen, already valued and classified.</summary>
/// <param name="Sold">Units sold in the window.</param>
/// <param name="DailyAverage">Units sold per day.</param>
/// <param name="CoverageDays">
/// Days the stock in hand lasts at <see cref="DailyAverage"/>. Null when nothing sold.
/// </param>
/// <param name="CostValue">Stock at cost.</param>
public sealed record SlowMovingRow(
    Guid ProductId,
    string Code,
    string Name,
    string? Category,
    string Unit,
    decimal Stock,
    decimal Sold,
    decimal DailyAverage,
    decimal? CoverageDays,
    DateTime? LastSale,
    decimal CostValue,
    SlowMovingClass Class);

/// <summary>
/// What the slow-moving screen reads off one snapshot: the rows, and the count and value of
/// products without movement and of slow products.
/// </summary>
public sealed record SlowMovingResult(
    IReadOnlyList<SlowMovingRow> Rows,
    int NoMovementCount,
    decimal NoMovementValue,
    int SlowCount,
    decimal SlowValue);
