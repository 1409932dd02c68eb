/*
 * Immutable records hold computed report figures, with each result wrapping its rows, totals and
 * one row chosen as best. Only the weekday row derives a value of its own.
 */
using System;
using System.Collections.Generic;

namespace Valdarex.Ui.Core.Views.Reports;

public sealed record DailySalesRow(
    DateTime Day,
    int Sales,
    decimal Net,
    decimal AverageTicket,
    decimal? Profit);

public sealed record DailySalesResult(
    IReadOnlyList<DailySalesRow> Days,
    int Sales,
    decimal Net,
    decimal DailyAverage,
    DailySalesRow BestDay,
    decimal? Profit);

public sealed record WeekdaySalesRow(
    DayOfWeek Weekday,
    int Occurrences,
    int Sales,
    decimal Net,
    decimal AveragePerDay,
    decimal AverageTicket,
    decimal Share,
    decimal? Profit)
{
    /// <summary>
    /// Total profit is divided by the weekday's occurrences, so 300 over 4 gives 75. Zero
    /// occurrences yield 0 rather than a division error, and a null profit stays null.
    /// </summary>
    public decimal? AverageProfitPerDay =>
        Profit is { } profit
            ? (Occurrences > 0 ? profit / Occurrences : 0m)
            : null;
}

public sealed record WeekdaySalesResult(
    IReadOnlyList<WeekdaySalesRow> Weekdays,
    int Days,
    int Sales,
    decimal Net,
    decimal DailyAverage,
    WeekdaySalesRow BestWeekday,
    decimal? Profit);
