/*
 * Works out which fixed-expense charges are still owed. Expense rows that share a FixedSeriesId
 * form one series, and its newest row by Date, then CreatedAt, is the head that supplies the
 * description and amount. Owed expands the head's recurrence rule from a start date up to today,
 * capped at FixedUntil. Pending runs Owed for every series from that series' earliest row and
 * buckets the dates by calendar month. OccurrenceId gives each series and key pair a repeatable
 * Guid.
 */
namespace Valdarex.POS;
// PendingFixedSystem. Pure domain logic for fixed expenses: `Owed` walks one
// head forward from its start date through `today` (cap: FixedUntil if set),
// `Pending` groups every head in a result set into catchup rows per month
// (one head may be owed for many dates).
using System.Text;
using System.Security.Cryptography;
using Valdarex.POS.Entities;

/// <summary>One head owed for one anchor date.</summary>
public sealed record PendingFixedLine(Expense Head, decimal Amount, DateOnly Date);

/// <summary>Every owed line within one calendar month, ordered by description and date.</summary>
public sealed record PendingFixedMonth(DateOnly Month, IReadOnlyList<PendingFixedLine> Lines);

/// <summary>One series' line for a date, with its amount and skip/stop choices.</summary>
public sealed record FixedMonthLine(Guid SeriesId, DateOnly Date, decimal Amount, bool Skip, bool StopRepeating = false);

public static class FixedExpenses
{
    public static DateOnly FirstOf(DateOnly day) => new(day.Year, day.Month, 1);

    public static DateOnly LastOf(DateOnly day)
        => new(day.Year, day.Month, DateTime.DaysInMonth(day.Year, day.Month));

    // Deterministic series occurrence ID, derived from the series id and a string key.
    public static Guid OccurrenceId(Guid seriesId, string key)
    {
        // An MD5 digest is 16 bytes, which is the length the Guid constructor needs, so the same
        // series id and key always give the same Guid.
        var digest = MD5.HashData(Encoding.UTF8.GetBytes($"fixed-expense|{seriesId:D}|{key}"));
        return new Guid(digest);
    }

    // Month-keyed occurrence ID ("YYYY-MM").
    public static Guid OccurrenceId(Guid seriesId, int year, int month) => OccurrenceId(seriesId, $"{year:D4}-{month:D2}");

    /// <summary>One head per series (newest charge wins for description/amount).</summary>
    public static IReadOnlyList<Expense> Heads(IEnumerable<Expense> rows)
    {
        var list = new List<Expense>();
        // Rows with no series id are dropped; a stopped head (not fixed) stays the head, so its
        // series stops. When two rows have the same Date, the one with the later CreatedAt wins.
        list.AddRange(
            rows.Where(r => r.FixedSeriesId is not null).GroupBy(r => r.FixedSeriesId!.Value).Select(
                g => g.OrderByDescending(r => r.Date).ThenByDescending(r => r.CreatedAt).First()));
        return list.AsReadOnly();
    }

    // Occurrences of the head's recurrence rule from start up to today (or FixedUntil, whichever is earlier).
    // Empty if not fixed or unparseable.
    public static IEnumerable<DateOnly> Owed(Expense head, DateOnly start, DateOnly today)
    {
        if (!head.IsFixed || !RecurrenceRule.TryParse(head.Recurrence, out var rule))
            return [];
        // A FixedUntil on or after today leaves today as the cap; for example, FixedUntil on the
        // 10th with today the 20th gives an end of the 10th.
        var end = head.FixedUntil is { } stopped && stopped < today ? stopped : today;      // owed only up to where it stopped

        return rule.OccurrencesAfter(start, head.Date, end, head.Period);
    }

    /// <summary>Pending = every fixed head's owed dates, grouped by calendar month, oldest month first.
    /// One line per owed date.</summary>
    public static IReadOnlyList<PendingFixedMonth> Pending(IEnumerable<Expense> rows, DateOnly today)
    {
        var lines = new List<PendingFixedLine>();
        foreach (var group in rows.Where(r => r.FixedSeriesId is not null).GroupBy(r => r.FixedSeriesId!.Value))
        {
            var head = group.OrderByDescending(r => r.Date).ThenByDescending(r => r.CreatedAt).First();
            // The series' earliest date is the start, so dates missed since the first charge still
            // count, even though the head is a later row.
            var earliest = group.Min(r => r.Date);
            // Every owed date is charged the head's current amount, including past dates.
            lines.AddRange(Owed(head, earliest, today).Select(d => new PendingFixedLine(head, head.Amount, d)));
        }

        var grouped = new List<PendingFixedMonth>();
        // Lines are keyed by FirstOf, so the 17th and the 3rd of one month share a bucket; buckets
        // are ordered oldest first.
        grouped.AddRange(
            lines.GroupBy(l => FirstOf(l.Date))
                .OrderBy(g => g.Key)
                .Select(g =>
                {
                    var monthKey = g.Key;
                    var items = new List<PendingFixedLine>();
                    // Within a month, lines are sorted by description and then by date, so one
                    // series owed twice appears as adjacent lines.
                    items.AddRange(g.OrderBy(l => l.Head.Description).ThenBy(l => l.Date));
                    return new PendingFixedMonth(monthKey, items.AsReadOnly());
                }));
        return grouped.AsReadOnly();
    }
}
