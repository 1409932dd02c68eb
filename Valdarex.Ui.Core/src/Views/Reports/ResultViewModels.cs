/*
 * Immutable records hold a period's profit figures and rows that compare two periods; every total
 * and ratio is recomputed on each read from the stored values.
 */
namespace Valdarex.Ui.Core.Views.Reports;

/// <summary>One entry of a result: a label and its amount.</summary>
public sealed record ResultLine(string Label, decimal Amount);

/// <summary>
/// The result of a period: sales, cost, expenses and write-offs.
/// </summary>
public sealed record PeriodResult(
    decimal Sales,
    decimal Cost,
    int LinesLeftOut,
    IReadOnlyList<ResultLine> Expenses,
    IReadOnlyList<ResultLine> WriteOffs)
{
    /// <summary>
    /// Sales 200 with Cost 150 gives 50, and a GrossMargin of 50 / 200 = 0.25.
    /// </summary>
    public decimal GrossProfit => Sales - Cost;

    /// <summary>Null when there were no sales: a zero denominator has no margin, and
    /// painting it as 0% or 100% would state a fact the period did not establish.</summary>
    public decimal? GrossMargin => Sales > 0m ? GrossProfit / Sales : null;

    /// <summary>
    /// An empty list sums to 0, so a period with no expenses adds nothing to Result.
    /// </summary>
    public decimal TotalExpenses => Expenses.Sum(e => e.Amount);
    public decimal TotalWriteOffs => WriteOffs.Sum(e => e.Amount);

    /// <summary>Gross profit less expenses less write-offs.</summary>
    public decimal Result => GrossProfit - TotalExpenses - TotalWriteOffs;
}

/// <summary>
/// One row of the result on the ledger screen.
///
/// <para><paramref name="Current"/> and <paramref name="Previous"/> are null only
/// where a figure does not exist.</para>
/// </summary>
public sealed record StatementLine(
    string Label,
    decimal? Current,
    decimal? Previous,
    bool Bold,
    bool IsPercent = false)
{
    /// <summary>
    /// The change between the periods, relative to the prior one, or null where it
    /// is undefined: for <see cref="IsPercent"/> lines, or where either figure is
    /// missing or the prior one is zero.
    /// </summary>
    public decimal? Variation
    {
        // Prior 80 and current 100 give (100 - 80) / 80 = 0.25, while prior -200 and current -100
        // give 100 / 200 = +0.5 rather than -0.5.
        get
        {
            // Percent rows return null before either figure is read.
            if (IsPercent)
                return null;

            // The magnitude of the denominator keeps the sign attached to the effect
            // rather than flipping it, so a movement away from a negative prior figure
            // still reads as the movement it is.
            return Current is { } cur && Previous is { } prev && prev != 0m
                ? (cur - prev) / Math.Abs(prev)
                : null;
        }
    }
}
