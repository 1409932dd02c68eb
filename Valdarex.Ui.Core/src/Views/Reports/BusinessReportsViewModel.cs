/*
 * Immutable records carry write-off report data for display, holding prebuilt text rather than raw
 * numbers or dates.
 */
using Valdarex.Finance.Features;
using Valdarex.Ui.Common.Constants;
using Valdarex.Ui.Common.Infrastructure;
using Valdarex.Ui.State;
using Valdarex.Inventory.Features;
using Valdarex.Ui.Core.Views.Inventory;
using Valdarex.Catalog.Features;
using Optimization = Valdarex.Inventory.Features.StockOptimization;

namespace Valdarex.Ui.Core.Views.Reports;

/// <summary>
/// Pairs a WriteOffGroup value with the label shown for it.
/// </summary>
public sealed record WriteOffGroupChoice(WriteOffGroup Value, string Label);

/// <summary>
/// IsCancelled is the only field kept as a non-text value.
/// </summary>
public sealed record WriteOffReportRow(
    string Code,
    string DateText,
    string Reason,
    string Place,
    string Person,
    string QuantityText,
    string CostText,
    bool IsCancelled);

/// <summary>
/// Documents holds a count per Key.
/// </summary>
public sealed record WriteOffSummaryLine(
    string Key,
    int Documents,
    string QuantityText,
    string CostText);
