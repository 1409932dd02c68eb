/*
 * Reads, writes and expands the rule that says how an expense repeats. Parse accepts only a daily
 * or monthly frequency with an interval of one, and ToString writes text that Parse reads back.
 * OptionsFor and AllowsCover tie the frequency to the period the expense covers. OccurrencesAfter
 * lists the due dates in a window, and OccurrenceKey gives each one a key that is the same
 * whenever the same occurrence is generated again.
 */
using System.Globalization;

using Valdarex.POS.Enums;

namespace Valdarex.POS;

/// <summary>thrown when rule text names no frequency this build can repeat.</summary>
public sealed class RecurrenceRuleException : InvalidOperationException
{
    public RecurrenceRuleException(string text) : base($"Unsupported recurrence rule: {text}") => Text = text;

    /// <summary>
    /// Parse hands the whole rule text to the constructor, while ToString and OccurrencesAfter hand
    /// it the frequency's name.
    /// </summary>
    public string Text { get; }
}

/// <summary>
/// How an expense repeats.
///
/// The grammar is deliberately small. A frequency, and the one interval this build
/// has ever written, join with <c>;</c> -- <c>FREQ=DAILY</c>, <c>FREQ=MONTHLY;INTERVAL=1</c>.
/// A rule this build cannot reproduce is refused at the door, because a row that skipped
/// the handful of dates it could not read would be worse than no row at all.
/// </summary>
public sealed record RecurrenceRule(RecurrenceFrequency Frequency, int Interval = 1)
{
    /// <summary>
    /// Records compare by value, so any rule read as daily equals this shared instance.
    /// </summary>
    public static RecurrenceRule Daily { get; } = new(RecurrenceFrequency.Daily);

    /// <summary>
    /// Monthly is also the fallback reading, both for blank text in Parse and for a refused rule in
    /// TryParse.
    /// </summary>
    public static RecurrenceRule Monthly { get; } = new(RecurrenceFrequency.Monthly);

    /// <summary>reads a rule, or refuses to.</summary>
    public static RecurrenceRule Parse(string text)
    {
        // Blank or null text is read as monthly rather than refused, so TryParse on it returns
        // true.
        if (string.IsNullOrWhiteSpace(text))
        {
            return Monthly;
        }

        RecurrenceFrequency? frequency = null;

        // The whole text and each part are trimmed and empty parts are dropped, so "FREQ=DAILY;"
        // still parses.
        foreach (var part in text.Trim().Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var pair = part.Split('=', 2);

            // The limit of two on the split keeps any further '=' inside the value, where the
            // frequency match then refuses it.
            if (pair.Length != 2)
            {
                throw new RecurrenceRuleException(text);
            }

            // Keys and values are matched case-insensitively, so "freq=daily" reads the same as
            // "FREQ=DAILY".
            switch (pair[0].ToUpperInvariant())
            {
                case "FREQ":
                    // A repeated FREQ part is not refused; the last one wins.
                    frequency = pair[1].ToUpperInvariant() switch
                    {
                        "DAILY" => RecurrenceFrequency.Daily,
                        "MONTHLY" => RecurrenceFrequency.Monthly,
                        _ => throw new RecurrenceRuleException(text)
                    };
                    break;
                // NumberStyles.None admits digits only, with no sign or spaces, and the value must
                // be 1. "INTERVAL=01" passes, while "INTERVAL=2" falls to the default branch and
                // throws.
                case "INTERVAL" when int.TryParse(pair[1], NumberStyles.None, CultureInfo.InvariantCulture, out var interval) && interval == 1:
                    break;
                default:
                    throw new RecurrenceRuleException(text);
            }
        }

        // Text holding only an interval throws here. Every parsed rule has an Interval of 1.
        return frequency is { } found
            ? new RecurrenceRule(found)
            : throw new RecurrenceRuleException(text);
    }

    /// <inheritdoc cref="Parse"/>
    /// <param name="rule">The reading, or <see cref="Monthly"/> where it could not be read.</param>
    public static bool TryParse(string text, out RecurrenceRule rule)
    {
        // Only RecurrenceRuleException is turned into false; any other exception still propagates.
        try
        {
            rule = Parse(text);
            return true;
        }
        catch (RecurrenceRuleException)
        {
            rule = Monthly;
            return false;
        }
    }

    /// <summary>
    /// The text a rule is stored and is shown as: <c>FREQ=DAILY</c> and <c>FREQ=MONTHLY</c>,
    /// which is what <see cref="Parse"/> reads back.
    /// </summary>
    public override string ToString() => Frequency switch
    {
        RecurrenceFrequency.Daily => "FREQ=DAILY",
        RecurrenceFrequency.Monthly => "FREQ=MONTHLY",
        _ => throw new RecurrenceRuleException(Frequency.ToString())
    };

    /// <summary>
    /// The cadences a row may use for its cover. A row covering a month may only repeat
    /// monthly; any other cover may repeat daily or monthly.
    /// </summary>
    public static IReadOnlyList<RecurrenceRule> OptionsFor(ExpensePeriod cover)
        => cover == ExpensePeriod.Month ? new[] { Monthly } : new[] { Daily, Monthly };

    /// <summary>Whether this cadence is one a row covering <paramref name="cover"/> may use.</summary>
    public bool AllowsCover(ExpensePeriod cover) => Frequency switch
    {
        RecurrenceFrequency.Daily => cover == ExpensePeriod.Day,
        RecurrenceFrequency.Monthly => true,
        _ => false
    };

    /// <summary>
    /// The dates on which the rule fell strictly after <paramref name="after"/> and on or
    /// before <paramref name="through"/>, running from the start date. Empty when there is
    /// nothing to generate.
    /// </summary>
    public IEnumerable<DateOnly> OccurrencesAfter(DateOnly start, DateOnly after, DateOnly through, ExpensePeriod cover)
    {
        // This is an iterator, so nothing runs and no exception is thrown until the result is
        // first enumerated.
        switch (Frequency)
        {
            case RecurrenceFrequency.Daily:
                // The daily walk ignores both start and cover. It yields every day after after up
                // to through, and yields nothing when through is on or before after.
                for (var day = after.AddDays(1); day <= through; day = day.AddDays(1))
                {
                    yield return day;
                }
                break;

            case RecurrenceFrequency.Monthly:
                // walks month by month. A rule dated the 31st falls on the 30th, or the
                // 28th in February, in the months that are shorter. A cover written for a
                // month of its own is paid on the 1st, whatever day of the month its start
                // date was.
                for (var month = new DateOnly(start.Year, start.Month, 1); month <= through; month = month.AddMonths(1))
                {
                    // Take a start of 31 January with a cover other than Month: February 2023
                    // gives min(31, 28) = 28. With a Month cover, the start's own month yields its
                    // 1st even when start is later in that month.
                    var dayFell = cover == ExpensePeriod.Month
                        ? 1
                        : Math.Min(start.Day, DateTime.DaysInMonth(month.Year, month.Month));

                    var date = new DateOnly(month.Year, month.Month, dayFell);

                    // The walk always begins at the start's month, so months that end on or before
                    // after are still computed and then skipped by this test.
                    if (date > after && date <= through)
                    {
                        yield return date;
                    }
                }
                break;

            default:
                // Only a frequency value outside the enum's named members reaches this branch.
                throw new RecurrenceRuleException(Frequency.ToString());
        }
    }

    /// <summary>
    /// The key by which an occurrence is recognized later. A rule that covers a month
    /// is one row for that month, whichever day paid it: rent charged on the 3rd must
    /// not be charged again on the 17th.
    /// </summary>
    public string OccurrenceKey(DateOnly date, ExpensePeriod cover)
        => Frequency == RecurrenceFrequency.Monthly && cover == ExpensePeriod.Month
            ? date.ToString("yyyy-MM", CultureInfo.InvariantCulture)
            : date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}
