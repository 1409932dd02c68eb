/*
 * Splits a date range into calendar months or weeks, then turns sales, shared-out expenses and
 * inventory values into one row per period, and reads a verdict from the last finished row. A
 * caller gets periods from Periods, often over the range from DefaultRange. It then passes them to
 * Build with an inventory list one longer than the periods: entry i is the opening value and entry
 * i + 1 the closing value of period i. Build adds rows strictly in period order because the
 * changes and four-week averages read rows already added. Sort only reorders the finished rows.
 */
using Valdarex.Catalog.Entities;
using Valdarex.Inventory;
using Valdarex.Inventory.Entities;
using Valdarex.POS;
using Valdarex.POS.Entities;
using Valdarex.Sync;

namespace Valdarex.Ui.Core.Views.Reports;

/// <summary>The periods one can report on.</summary>
public enum GrowthGranularity { Month, Week }

/// <summary>One period of the comparison.</summary>
public sealed record GrowthPeriod(DateTime From, DateTime To, bool InProgress);

/// <summary>What went out, for the figures only — revenue and cost of the sale.</summary>
public sealed record GrowthSale(DateTime Day, decimal Total, decimal Cost);

/// <summary>Whether the inventory grew, fell or stayed the same in value.</summary>
public enum GrowthTrend { Up, Down, Same }

/// <summary>The verdict of the comparison, on the latest finished period of the range.</summary>
public sealed record GrowthVerdict(
    GrowthPeriod Period,
    GrowthTrend Trend,
    decimal InventoryChange,
    decimal? Result,
    GrowthTrend? FxTrend,
    decimal? FxChangeFraction);

/// <summary>The whole comparison: what was built and what it means.</summary>
public sealed record GrowthResult(
    IReadOnlyList<GrowthRow> Rows,
    GrowthVerdict? Verdict);

/// <summary>
/// The business's growth per month or per week: what was sold, what it cost, the profit,
/// the expenses where they are given and the inventory value at each close — and whether
/// the inventory grew or fell over the latest finished period.
///
/// A period in progress is left out of the changes, the four-week averages and the
/// turnover figures.
/// </summary>
public static class BusinessGrowthReport
{
    public const int MaxPeriods = 36;

    /// <summary>
    /// The first day of the period a day belongs to. A week is counted from
    /// <paramref name="firstDayOfWeek"/>.
    /// </summary>
    public static DateTime StartOf(
        DateTime day, GrowthGranularity granularity, DayOfWeek firstDayOfWeek)
    {
        DateTime the = day.Date;
        if (granularity == GrowthGranularity.Month)
            return new DateTime(the.Year, the.Month, 1);
        // Counts how many days to step back to the first day of the week. Wednesday (3) with
        // Monday (1) first gives (3 - 1 + 7) % 7 = 2, back to Monday. With Saturday (6) first it
        // gives (3 - 6 + 7) % 7 = 4, back to Saturday. The + 7 keeps the operand positive, since
        // C#'s % keeps a negative sign.
        int back = ((int)the.DayOfWeek - (int)firstDayOfWeek + 7) % 7;
        return the.AddDays(-back);
    }

    /// <summary>The last day of the period starting at <paramref name="start"/>.</summary>
    public static DateTime EndOf(DateTime start, GrowthGranularity granularity)
        => granularity == GrowthGranularity.Month ? start.AddMonths(1).AddDays(-1) : start.AddDays(6);

    /// <summary>
    /// The periods of a range, in order. The range is cut to the periods it touches and
    /// to what has happened — there is no growth to read in what is still to come.
    /// </summary>
    public static IReadOnlyList<GrowthPeriod> Periods(
        DateTime from, DateTime to, GrowthGranularity granularity,
        DayOfWeek firstDayOfWeek, DateTime today)
    {
        var start = from.Date;
        var end = to.Date;
        // A reversed range is swapped, so from and to can be passed in either order.
        if (end < start) (start, end) = (end, start);
        // Only days after today are cut. The period holding today still runs to its own end and is
        // flagged as in progress.
        if (end > today.Date) end = today.Date;

        var result = new List<GrowthPeriod>();
        // The first period starts at StartOf(start), so it may begin before from; a monthly range
        // from 15 March starts on 1 March. Stepping by whole months from day 1 always lands on a
        // day 1. If the whole range is after today, end falls before the first start and the list
        // is empty.
        for (var at = StartOf(start, granularity, firstDayOfWeek); at <= end;
             at = granularity == GrowthGranularity.Month ? at.AddMonths(1) : at.AddDays(7))
        {
            var last = EndOf(at, granularity);
            result.Add(new GrowthPeriod(at, last, today.Date >= at && today.Date <= last));
        }
        return result;
    }

    /// <summary>
    /// The range a report starts on — from the start of the period <paramref name="count"/>
    /// minus one back from the one <paramref name="today"/> is in, up to today.
    /// </summary>
    public static (DateTime From, DateTime To) DefaultRange(
        DateTime today, GrowthGranularity granularity, DayOfWeek firstDayOfWeek, int count = 12)
    {
        var start = StartOf(today, granularity, firstDayOfWeek);
        // With count 12 and today on 10 May, months start back on 1 June of the year before. A
        // count of 1 gives only the current period.
        var from = granularity == GrowthGranularity.Month
            ? start.AddMonths(-(count - 1))
            : start.AddDays(-7 * (count - 1));
        return (from, today.Date);
    }

    /// <summary>
    /// How much a period changed against the one before it, as a fraction — null where
    /// there is nothing to change from.
    /// </summary>
    public static decimal? Change(decimal current, decimal previous)
        => previous == 0 ? null : (current - previous) / Math.Abs(previous);

    /// <summary>
    /// Builds the report over a range. <paramref name="sales"/> are the figures.
    /// <paramref name="expenses"/> are what it cost to run the business, shared out over
    /// the days of each period — <see langword="null"/> where they are not given, so there
    /// is no result after expenses.
    /// <paramref name="inventory"/> has the opening value plus one value per period close.
    /// <paramref name="rates"/> is the rate on each period, or null where there is none;
    /// only a positive rate is used.
    /// </summary>
    /// <exception cref="ArgumentException"><paramref name="inventory"/> has the wrong size.</exception>
    public static GrowthResult Build(
        IReadOnlyList<GrowthPeriod> periods,
        GrowthGranularity granularity,
        IEnumerable<GrowthSale> sales,
        IEnumerable<Expense>? expenses,
        IReadOnlyList<decimal> inventory,
        IReadOnlyList<decimal?>? rates)
    {
        // Three periods need four values: the opening value and three closes.
        if (inventory.Count != periods.Count + 1)
            throw new ArgumentException("One inventory value per period close, plus the opening one.", nameof(inventory));

        var all = sales.ToList();
        var outlay = expenses?.ToList();
        var rows = new List<GrowthRow>(periods.Count);

        for (var i = 0; i < periods.Count; i++)
        {
            var period = periods[i];
            // The bounds are inclusive and compared on dates, so the whole last day counts. Sales
            // outside every period are ignored.
            var here = all.Where(s => s.Day.Date >= period.From && s.Day.Date <= period.To).ToList();
            var sold = here.Sum(s => s.Total);
            var cost = here.Sum(s => s.Cost);
            var profit = sold - cost;
            // With no expenses given, expense and result stay null. An empty list sums to 0, so
            // the result then equals the profit.
            var expense = outlay?.Sum(e => ExpenseAllocation.AmountIn(
                e, DateOnly.FromDateTime(period.From), DateOnly.FromDateTime(period.To)));
            var result = expense is null ? (decimal?)null : profit - expense.Value;

            var opening = inventory[i];
            var closing = inventory[i + 1];
            // Turnover and margin use the mean of the opening and closing values. Opening 1000 and
            // closing 1400 give 1200, and a cost of 600 gives a turnover of 0.5.
            var average = (closing + opening) / 2;

            // These stay null for a period in progress or when the average is zero or negative,
            // which also avoids dividing by zero.
            decimal? turnover = !period.InProgress && average > 0 ? cost / average : null;
            decimal? margin = !period.InProgress && average > 0 ? profit / average : null;

            var rate = rates is null ? null : rates[i];
            // A rate that is zero or negative counts as no rate. When rates is given it needs an
            // entry for every period index. A closing value of 1200 at rate 4 gives 300 in base.
            var inBase = rate is > 0 ? rate.Value : (decimal?)null;
            var closingInBase = inBase is { } b ? closing / b : (decimal?)null;
            var resultInBase = inBase is { } b2 ? profit / b2 : (decimal?)null;

            decimal? soldChange = null, profitChange = null;
            // A change is only shown between two finished periods. Change divides by the absolute
            // previous value, so a profit going from -500 to -250 gives +0.5 and reads as growth.
            // A previous value of 0 gives null.
            if (i > 0 && !period.InProgress && !periods[i - 1].InProgress)
            {
                soldChange = Change(sold, rows[i - 1].Sold);
                profitChange = Change(profit, rows[i - 1].Profit);
            }

            decimal? soldAverage = null, profitAverage = null;
            // Only weekly reports get averages, over the four periods i - 3 to i, and all four
            // must be finished. Rows and periods share indexes because each pass adds exactly one
            // row.
            if (granularity == GrowthGranularity.Week && !period.InProgress && i >= 3
                && periods.Skip(i - 3).Take(4).All(q => !q.InProgress))
            {
                soldAverage = (rows[i - 3].Sold + rows[i - 2].Sold + rows[i - 1].Sold + sold) / 4;
                profitAverage = (rows[i - 3].Profit + rows[i - 2].Profit + rows[i - 1].Profit + profit) / 4;
            }

            // The sales margin is null when nothing was sold. The inventory change fraction is
            // null when the opening value is zero.
            rows.Add(new GrowthRow(
                period, sold, cost, profit,
                sold > 0 ? profit / sold : null,
                expense, result, closing,
                closing - opening,
                turnover, margin,
                inBase, closingInBase, resultInBase,
                soldChange, profitChange,
                Change(closing, opening),
                soldAverage, profitAverage));
        }

        return new GrowthResult(rows, VerdictOf(rows));
    }

    /// <summary>The verdict of a series — on the latest finished period.</summary>
    public static GrowthVerdict? VerdictOf(IReadOnlyList<GrowthRow> rows)
    {
        // Returns null when the rows are empty or every row is still in progress.
        var final = rows.LastOrDefault(r => !r.Period.InProgress);
        if (final is null) return null;

        GrowthTrend TrendOf(decimal v) => v > 0 ? GrowthTrend.Up : v < 0 ? GrowthTrend.Down : GrowthTrend.Same;
        var index = rows.ToList().IndexOf(final);
        GrowthTrend? trendInBase = null;
        decimal? changeInBase = null;
        // The base-currency change needs the row before with a nonzero base value. Going from 300
        // to 330 gives 0.1, and Up.
        if (final.InventoryFx is { } now && index > 0 && rows[index - 1].InventoryFx is { } was && was != 0)
        {
            changeInBase = (now - was) / Math.Abs(was);
            // The change is rounded to two places before the trend is read, so 0.004 reads as
            // Same. The local trend uses the raw difference, so any nonzero change reads Up or
            // Down.
            trendInBase = TrendOf(Math.Round(changeInBase.Value, 2));
        }
        return new GrowthVerdict(final.Period, TrendOf(final.InventoryChange),
            final.InventoryChange, final.Result, trendInBase, changeInBase);
    }

    /// <summary>The periods reordered by a column.</summary>
    public static IReadOnlyList<GrowthRow> Sort(IEnumerable<GrowthRow> rows, string sortBy, bool descending)
    {
        // Sorting starts from the periods in the order they happened, so ties keep that order.
        var chronological = rows.OrderBy(r => r.Period.From).ToList();
        // A null result sorts as 0, so rows without expenses fall among rows that broke even.
        Func<GrowthRow, decimal>? key = sortBy switch
        {
            "sold" => r => r.Sold,
            "profit" => r => r.Profit,
            "result" => r => r.Result ?? 0,
            "inventory" => r => r.Inventory,
            _ => null,
        };
        // An unknown column keeps the dates in order, reversed when descending so the newest
        // period comes first.
        if (key is null)
            return descending ? [.. chronological.AsEnumerable().Reverse()] : chronological;

        var ordered = new List<GrowthRow>();
        ordered.AddRange(descending
            ? chronological.OrderByDescending(key) : chronological.OrderBy(key));
        return ordered;
    }
}
