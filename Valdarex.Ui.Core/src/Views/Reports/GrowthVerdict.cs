/*
 * Links a period to its trend; FxTrend and FxChangeFraction may be null.
 */
namespace Valdarex.Ui.Core.Views.Reports;

public sealed record GrowthVerdict(GrowthPeriod Period, GrowthTrend Trend, decimal InventoryChange, decimal? Result,
    GrowthTrend? FxTrend, decimal? FxChangeFraction);
