/*
 * Turns one period's delivered sales, profit figures, expenses and write-offs into a PeriodResult,
 * then lays two such results side by side as statement rows. Build is called once per period, and
 * PreviousRange gives the range for the second call. Statement merges the two results into fixed
 * total rows, each followed by per-category rows from Detail. Because the labels record carries
 * all row text, both columns share the same names and indent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Valdarex.Inventory.Entities;
using Valdarex.POS;
using Valdarex.POS.Entities;

namespace Valdarex.Ui.Core.Views.Reports;

/// <summary>
/// The text of the comparison's fixed rows, one place each. They have to be the same rows
/// on both columns for the statement to make sense, so they live here and nowhere else.
/// </summary>
public sealed record PeriodStatementLabels(
    string Sales,
    string Cost,
    string GrossProfit,
    string GrossMargin,
    string Expenses,
    string WriteOffs,
    string Result,
    string Indent = "   ");

/// <summary>
/// The period's result laid out as a statement — one column per period, and a variation where
/// the other shows the ground to compare on.
///
/// Because the comparison costs its delivered sales with the same prices on both columns —
/// see <see cref="PeriodResultViewModel"/> — these lines stay comparable even when the
/// selling prices changed in between, which is exactly when the question gets asked.
/// </summary>
public static class PeriodResultReport
{
    /// <summary>The expenses and the write-offs in <paramref name="writeOffs"/>, by what they are about.</summary>
    public static PeriodResult Build(
        IEnumerable<Sale> sales,
        SaleProfitResult profit,
        IEnumerable<Expense> expenses,
        DateOnly from,
        DateOnly to,
        IEnumerable<StockWriteOff> writeOffs,
        Func<StockWriteOff, string> reasonOf,
        string noCategory)
    {
        // Sales are the totals of the delivered sales. The cost and the count of left-out lines
        // are taken from profit as given.
        var sold = SaleReporting.Delivered(sales).Sum(s => s.Total);

        // What each category actually took over the period, not the amount as typed:
        // ExpenseAllocation counts each expense's share of the range.
        var lines = expenses
            .GroupBy(e => e.Category?.Name is { Length: > 0 } c ? c : noCategory)
            .Select(g => new ResultLine(g.Key, g.Sum(e => ExpenseAllocation.AmountIn(e, from, to))))
            .Where(l => l.Amount != 0)
            .OrderByDescending(l => l.Amount)
            .ThenBy(l => l.Label, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        // Cancelled write-offs are skipped, and a reason's amount is quantity times unit cost
        // summed over all its lines. Unlike expense lines, a reason whose total is zero is kept.
        // In both lists, equal amounts are ordered by label, case-insensitive in the current
        // culture.
        var written = writeOffs.Where(w => !w.IsCancelled)
            .GroupBy(reasonOf)
            .Select(g => new ResultLine(g.Key, g.Sum(w => w.Lines.Sum(l => l.Quantity * l.UnitCost))))
            .OrderByDescending(l => l.Amount)
            .ThenBy(l => l.Label, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        // Both lists are grouped by label, so each label appears once, and Detail depends on that.
        return new PeriodResult(sold, profit.Cost, profit.LinesLeftOut, lines, written);
    }

    /// <summary>The period just before this one, of the same length ending the day before it starts.</summary>
    /// <remarks>
    /// Rather than "last period", which has no meaning for a range typed by hand. A range of
    /// N days is compared with the N days before it — not with any particular month or week.
    /// </remarks>
    public static (DateTime From, DateTime To) PreviousRange(DateTime from, DateTime to)
    {
        // Both ends are cut to their date, and the count includes both ends. From day 10 to day 16
        // is 7 days, so the end is day 9 and the start is day 3.
        var length = (to.Date - from.Date).Days + 1;
        var end = from.Date.AddDays(-1);
        return (end.AddDays(-(length - 1)), end);
    }

    /// <summary>
    /// The statement's rows, side by side — every line of either period, whichever has it.
    /// </summary>
    /// <remarks>
    /// The fixed rows come first in a fixed order; the categories of each section after its
    /// total. A category this period missed keeps its place as a zero rather than vanishing.
    /// </remarks>
    public static IReadOnlyList<StatementLine> Statement(
        PeriodResult current, PeriodResult previous, PeriodStatementLabels labels)
    {
        // The fourth argument makes a row bold and the fifth marks it as a percentage. Only gross
        // margin is a percentage.
        var rows = new List<StatementLine>
        {
            new(labels.Sales, current.Sales, previous.Sales, false, false),
            new(labels.Cost, current.Cost, previous.Cost, false, false),
            new(labels.GrossProfit, current.GrossProfit, previous.GrossProfit, true, false),
            new(labels.GrossMargin, current.GrossMargin, previous.GrossMargin, false, true),
            new(labels.Expenses, current.TotalExpenses, previous.TotalExpenses, true, false),
        };
        rows.AddRange(Detail(current.Expenses, previous.Expenses, labels.Indent));
        rows.Add(new StatementLine(labels.WriteOffs, current.TotalWriteOffs, previous.TotalWriteOffs, true, false));
        rows.AddRange(Detail(current.WriteOffs, previous.WriteOffs, labels.Indent));
        rows.Add(new StatementLine(labels.Result, current.Result, previous.Result, true, false));
        return rows;
    }

    /// <summary>
    /// A side without the label reads as zero, so a category in only one period shows 0 in the
    /// other column.
    /// </summary>
    private static IEnumerable<StatementLine> Detail(IReadOnlyList<ResultLine> current, IReadOnlyList<ResultLine> previous, string indent)
    {
        // ToDictionary would throw on a repeated label.
        var cur = current.ToDictionary(l => l.Label, l => l.Amount);
        var prev = previous.ToDictionary(l => l.Label, l => l.Amount);

        // This period's lines in the order it brought them, then the ones only the other had
        // in theirs, so a category is never dropped for being in only one of the two.
        return cur.Keys.Concat(prev.Keys.Where(k => !cur.ContainsKey(k)))
            .Select(k => new StatementLine(indent + k, cur.GetValueOrDefault(k), prev.GetValueOrDefault(k), false, false));
    }
}
