/*
 * Finds the comparison period just before a date range: a whole calendar month maps to the
 * previous whole month, and any other range maps to the same number of days ending the day before
 * it.
 */
namespace Valdarex.POS;

public static class ComparisonPeriod
{
	public static (DateTime From, DateTime To) Previous( DateTime from, DateTime to )
	{
		from = from.Date;
		to = to.Date;

		var lastDayOfMonth = new DateTime( from.Year, from.Month, DateTime.DaysInMonth( from.Year, from.Month ) );
		// Only a range that starts on day 1 and ends on that same month's last day counts as a
		// whole month, so a range spanning two months uses the day-count rule.
		var isWholeMonth = from.Day == 1 && to == lastDayOfMonth;
		if ( isWholeMonth )
			return ( from.AddMonths( -1 ), from.AddDays( -1 ) );

		// Both ends are inclusive, so a 10-day range gives length 10 and the result is the 10 days
		// ending the day before from.
		var length = ( to - from ).Days + 1;
		return ( from.AddDays( -length ), from.AddDays( -1 ) );
	}
}
