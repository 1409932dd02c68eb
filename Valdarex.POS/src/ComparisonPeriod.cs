/*
 * Works out the comparison window for a report range. Both ends are cut to whole dates, then the
 * result is either the whole previous calendar month or an equal run of days ending the day before
 * the range starts.
 */
namespace Valdarex.POS;

/// <summary>
/// Provides the previous period used by every comparison: one calendar month gives
/// the whole month before; any other span gives the same number of days immediately before.
/// Centralizing this rule lets all the reports agree.
/// </summary>
public static class ComparisonPeriod
{
    /// <summary>
    /// Calculates the previous period with respect to the requested period.
    /// </summary>
    public static (DateTime From, DateTime To) Previous(DateTime from, DateTime to)
    {
        from = from.Date;
        to = to.Date;

        var monthEnd = new DateTime(from.Year, from.Month, DateTime.DaysInMonth(from.Year, from.Month));
        if (from.Day == 1 && to == monthEnd)
        {
            // For 1 to 31 March this gives 1 February through the last day of February.
            var previousMonth = from.AddMonths(-1);
            return (previousMonth, from.AddDays(-1));
        }

        // The count includes both ends, so 10 to 16 January gives 7 and the previous period is 3
        // to 9 January.
        var span = (to - from).Days + 1;
        return (from.AddDays(-span), from.AddDays(-1));
    }
}
