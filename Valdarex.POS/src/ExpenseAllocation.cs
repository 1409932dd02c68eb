/*
 * What an expense takes out of a date range, in the base currency. A day's expense counts whole
 * when its day is inside the range; a month's expense counts by the share of the month's days
 * that fall inside the range.
 */
using System;
using Valdarex.POS.Entities;
using Valdarex.POS.Enums;

namespace Valdarex.POS;

public static class ExpenseAllocation
{
    /// <summary>The expense's share of the range from <paramref name="from"/> to <paramref name="to"/>, both days included.</summary>
    public static decimal AmountIn(Expense expense, DateOnly from, DateOnly to)
    {
        var inBase = expense.Amount * expense.AppliedRate;
        var first = expense.Period == ExpensePeriod.Month ? FixedExpenses.FirstOf(expense.Date) : expense.Date;
        var last = expense.Period == ExpensePeriod.Month ? FixedExpenses.LastOf(expense.Date) : expense.Date;
        var start = first > from ? first : from;
        var end = last < to ? last : to;
        if (end < start) return 0m;
        var days = end.DayNumber - start.DayNumber + 1;
        return Math.Round(inBase * days / (last.DayNumber - first.DayNumber + 1), 2);
    }
}
