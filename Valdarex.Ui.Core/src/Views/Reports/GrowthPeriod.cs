/*
 * Gives rows and verdicts their period, compared by From, To and InProgress.
 */
namespace Valdarex.Ui.Core.Views.Reports;

public sealed record GrowthPeriod(
    DateTime From,
    DateTime To,
    bool InProgress);
