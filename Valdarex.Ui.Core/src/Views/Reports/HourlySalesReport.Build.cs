/*
 * Builds a 24-row breakdown of delivered sales by local hour over an inclusive date range, and
 * sorts those rows on demand. Build normalises the range, counts the matching calendar days,
 * converts each delivery time from UTC into the given zone, and sums totals and counts per hour.
 * It then derives each hour's average per day and share of the total, plus the busiest and slowest
 * hours. Sort works on any row set on its own and does not depend on Build's state.
 */
using Valdarex.POS;
using Valdarex.POS.Entities;

namespace Valdarex.Ui.Core.Views.Reports;

public static class HourlySalesReport
{
    /// <summary>Agrupa las ventas entregadas por la hora LOCAL de la entrega (cierre),
    /// opcionalmente filtrando por día de la semana.</summary>
    public static HourlySalesResult Build(
        IEnumerable<Sale> sales, DateTime from, DateTime to, TimeZoneInfo zone,
        DayOfWeek? weekday = null)
    {
        // Only dates are kept and a reversed range is swapped, so both bounds are whole, inclusive
        // local days.
        var f = from.Date; var t = to.Date;
        if (t < f) (f, t) = (t, f);

        // This is the divisor for per-day averages. For example, a 14-day range filtered to Monday
        // gives 2, and an unfiltered range gives 14.
        var days = 0;
        for (var d = f; d <= t; d = d.AddDays(1))
            if (weekday is null || d.DayOfWeek == weekday.Value) days++;

        var perHour = new List<decimal>(new decimal[24]);
        var counts = new int[24];

        foreach (var s in SaleReporting.Delivered(sales).Where(s => s.DeliveredAt is not null))
        {
            // DeliveredAt is always treated as UTC whatever its Kind, and the range check uses the
            // converted local date.
            var localDt = TimeZoneInfo.ConvertTimeFromUtc(
                DateTime.SpecifyKind(s.DeliveredAt!.Value, DateTimeKind.Utc), zone);
            if (localDt.Date < f || localDt.Date > t) continue;
            if (weekday is not null && localDt.DayOfWeek != weekday.Value) continue;
            perHour[localDt.Hour] += s.Total;
            counts[localDt.Hour]++;
        }

        var totalN = perHour.Sum();
        var rows = Enumerable.Range(0, 24).Select(h => new HourlySalesRow(
            h, counts[h], perHour[h],
            days > 0 ? perHour[h] / days : 0m,
            totalN > 0 ? perHour[h] / totalN : 0m)).ToList();

        // Ties go to the earliest hour, and the result is null when the total is zero or negative.
        int? busiest = totalN <= 0 ? null : rows.OrderByDescending(r => r.Net).ThenBy(r => r.Hour).First().Hour;
        var withSales = rows.Where(r => r.Sales > 0).ToList();
        // Only hours with at least one sale compete, and at least two are needed, so an hour with
        // no sales is never the slowest.
        int? slowest = withSales.Count < 2 ? null : withSales.OrderBy(r => r.Net).ThenBy(r => r.Hour).First().Hour;

        return new HourlySalesResult(rows, counts.Sum(), totalN, days, busiest, slowest);
    }

    /// <summary>Ordena por la columna indicada (hora / ventas / neto).</summary>
    public static IReadOnlyList<HourlySalesRow> Sort(IEnumerable<HourlySalesRow> hours, string sortBy, bool descending)
    {
        // Because LINQ ordering is stable, this hour ordering breaks ties in the net and sales
        // sorts.
        var baseOrder = hours.OrderBy(h => h.Hour).ToList();
        // Any other key falls back to hour order.
        var ordered = sortBy switch
        {
            "net"   => descending ? baseOrder.OrderByDescending(h => h.Net).ToList() : baseOrder.OrderBy(h => h.Net).ToList(),
            "sales" => descending ? baseOrder.OrderByDescending(h => h.Sales).ToList() : baseOrder.OrderBy(h => h.Sales).ToList(),
            _       => descending ? baseOrder.AsEnumerable().Reverse().ToList() : baseOrder,
        };
        return ordered;
    }
}
