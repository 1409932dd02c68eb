/*
 * Builds the daily and weekday sales tables from plain sale lists without touching storage. Build
 * groups delivered sales by their local delivery date and produces one row per calendar day plus
 * totals, busiest day and optional profit. ByWeekday then folds that daily result into seven
 * weekday rows, so it must be fed Build's output. The two Sort overloads reorder either table by a
 * column key, and both share Ordered.
 */
using Valdarex.POS;
using Valdarex.POS.Entities;

namespace Valdarex.Ui.Core.Views.Reports;

/// <summary>
/// Lógica pura del informe «Ventas por día» de la vista Reportes — sin
/// base de datos ni UI para poder probarla de forma aislada: agrupa las
/// ventas entregadas por día local, las reparte por día de la semana y
/// ordena las filas de ambos listados.
/// </summary>
public static class DailySalesReport
{
    /// <summary>Tope de días del rango para el informe por día.</summary>
    public const int MaxDays = 92;

    /// <summary>Tope de días del rango para el desglose por día de la
    /// semana: hasta un año seguido.</summary>
    public const int MaxWeekdayDays = 366;

    /// <summary>Tope de días del rango según el modo del informe: el ancho
    /// (<see cref="MaxWeekdayDays"/>) para el desglose por día de la semana,
    /// el estrecho (<see cref="MaxDays"/>) para el informe por día.</summary>
    public static int MaxDaysFor(bool byWeekday) => byWeekday ? MaxWeekdayDays : MaxDays;

    /// <summary>Días corridos entre <paramref name="from"/> y
    /// <paramref name="to"/>, ambos incluidos.</summary>
    public static int DaysIn(DateTime from, DateTime to)
        => ((to.Date - from.Date).Days) + 1;

    /// <summary>Informe por día de las ventas entregadas del rango (inclusive;
    /// si viene al revés se invierte). El día de cada venta es su DeliveredAt,
    /// guardado en UTC, convertido a <paramref name="zone"/>. Cada día del rango
    /// tiene su fila, también los que no tienen ventas (a cero).
    ///
    /// Los <paramref name="profits"/> son opcionales: sin ellos el beneficio de
    /// cada fila y el total quedan en null; con ellos, una venta sin datos de
    /// beneficio suma cero.</summary>
    public static DailySalesResult Build(
        IEnumerable<Sale> sales,
        IReadOnlyDictionary<Guid, SaleProfitResult>? profits,
        DateTime from,
        DateTime to,
        TimeZoneInfo zone)
    {
        // Time of day is dropped from both ends, so a range from 1 to 3 March covers three whole
        // days whatever hours were passed.
        var first = from.Date;
        var last = to.Date;
        if (last < first)
        {
            (first, last) = (last, first);
        }

        // Worked example: first = 1 March, last = 3 March gives 2 + 1 = 3; after the swap above
        // this is always at least 1.
        var days = DaysIn(first, last);

        // Sales with no DeliveredAt are dropped. SpecifyKind forces the stored value to be read as
        // UTC before conversion, so 02:30 UTC in a zone five hours behind lands on the previous
        // local day at 21:30.
        var salesByDay = SaleReporting.Delivered(sales)
            .Where(s => s.DeliveredAt.HasValue)
            .GroupBy(s => TimeZoneInfo.ConvertTimeFromUtc(
                DateTime.SpecifyKind(s.DeliveredAt!.Value, DateTimeKind.Utc), zone).Date)
            .ToDictionary(g => g.Key, g => g.ToList());

        // Dictionary keys come from the converted dates and the loop days from the range. DateTime
        // equality ignores Kind, so the lookups still match.
        var rows = new List<DailySalesRow>(days);
        for (var i = 0; i < days; i++)
        {
            var day = first.AddDays(i);
            // A day absent from the grouping gets an empty list, which yields a zero row instead
            // of a missing one.
            var daySales = salesByDay.GetValueOrDefault(day) ?? new List<Sale>();
            var net = daySales.Sum(s => s.Total);
            // A sale with no entry in profits, or whose result has no data, adds 0 rather than
            // making the day null.
            decimal? profit = profits != null
                ? daySales.Sum(s => profits.TryGetValue(s.Id, out var result) && result.HasData ? result.Profit : 0m)
                : null;

            // The average ticket is net divided by the sale count: 3 sales totalling 90 give 30. A
            // day with no sales gets 0, avoiding division by zero.
            rows.Add(new DailySalesRow(
                day,
                daySales.Count,
                net,
                daySales.Count > 0 ? net / daySales.Count : 0m,
                profit));
        }

        var totalNet = rows.Sum(d => d.Net);
        // Only days with positive net compete. On equal net the earliest day wins, and the result
        // is null when every day is zero.
        var busiest = rows
            .Where(d => d.Net > 0m)
            .OrderByDescending(d => d.Net)
            .ThenBy(d => d.Day)
            .FirstOrDefault();
        // Each row already has a non-null profit when profits were supplied, so the ?? only
        // satisfies the nullable type.
        decimal? totalProfit = profits != null ? rows.Sum(d => d.Profit ?? 0m) : null;

        // The daily average spreads net over every calendar day, empty ones included: 300 over 3
        // days gives 100.
        return new DailySalesResult(
            rows,
            rows.Sum(d => d.Sales),
            totalNet,
            totalNet / days,
            busiest,
            totalProfit);
    }

    /// <summary>Reparte un informe por día en los 7 días de la semana,
    /// empezando por <paramref name="firstDayOfWeek"/>. El promedio por día
    /// divide los ingresos entre las veces que ese día de la semana cae en el
    /// rango; el día de mayor promedio solo se elige entre los que tienen
    /// ingresos.</summary>
    public static WeekdaySalesResult ByWeekday(DailySalesResult daily, DayOfWeek firstDayOfWeek)
    {
        var rows = new List<WeekdaySalesRow>(7);
        for (var i = 0; i < 7; i++)
        {
            // Wraps around the week: starting Monday (1), i = 6 gives 7 % 7 = 0, Sunday.
            var weekday = (DayOfWeek)(((int)firstDayOfWeek + i) % 7);
            // A 10-day range starting on a Monday yields two Mondays, two Tuesdays and two
            // Wednesdays, and one of each other weekday; a weekday outside a short range gets 0
            // days.
            var days = daily.Days.Where(d => d.Day.DayOfWeek == weekday).ToList();
            var sales = days.Sum(d => d.Sales);
            var net = days.Sum(d => d.Net);
            // Profit stays null when the daily result carried none, and is otherwise summed even
            // if it is 0.
            decimal? profit = daily.Profit.HasValue ? days.Sum(d => d.Profit ?? 0m) : null;

            // The third average is this weekday's share of range net: 250 out of 1000 gives 0.25.
            // Every zero denominator produces 0.
            rows.Add(new WeekdaySalesRow(
                weekday,
                days.Count,
                sales,
                net,
                days.Count > 0 ? net / days.Count : 0m,
                sales > 0 ? net / sales : 0m,
                daily.Net > 0m ? net / daily.Net : 0m,
                profit));
        }

        // The sort is stable, so on equal averages the weekday nearest firstDayOfWeek wins. The
        // result is null when no weekday has positive net.
        var best = rows
            .Where(r => r.Net > 0m)
            .OrderByDescending(r => r.AveragePerDay)
            .FirstOrDefault();

        // The totals are copied straight from the daily result. DaysCovered is its row count.
        return new WeekdaySalesResult(
            rows,
            daily.Days.Count,
            daily.Sales,
            daily.Net,
            daily.DailyAverage,
            best,
            daily.Profit);
    }

    /// <summary>Ordena las filas del informe por día por la columna pedida
    /// («sales», «net», «average», «ticket», «profit»); cualquier otra
    /// ordena por fecha.</summary>
    public static IReadOnlyList<DailySalesRow> Sort(IEnumerable<DailySalesRow> days, string sortBy, bool descending)
    {
        // Sorting by date first, then with stable key sorts, leaves rows with equal values in date
        // order, in both directions.
        var byDate = days.OrderBy(d => d.Day).ToList();
        // "average" sorts by Net because each row is a single day, so its per-day average is its
        // net.
        return sortBy switch
        {
            "sales" => Ordered(byDate, d => d.Sales, descending),
            "net" or "average" => Ordered(byDate, d => d.Net, descending),
            "ticket" => Ordered(byDate, d => d.AverageTicket, descending),
            "profit" => Ordered(byDate, d => d.Profit ?? 0m, descending),
            _ => descending ? byDate.AsEnumerable().Reverse().ToList() : byDate,
        };
    }

    /// <summary>Ordena las filas del desglose por día de la semana por la
    /// columna pedida; cualquier otra conserva el orden recibido.</summary>
    public static IReadOnlyList<WeekdaySalesRow> Sort(IEnumerable<WeekdaySalesRow> weekdays, string sortBy, bool descending)
    {
        // Ties keep the incoming order. An unknown column returns that order, reversed when
        // descending is requested.
        var rows = weekdays.ToList();
        return sortBy switch
        {
            "sales" => Ordered(rows, r => r.Sales, descending),
            "net" => Ordered(rows, r => r.Net, descending),
            "average" => Ordered(rows, r => r.AveragePerDay, descending),
            "ticket" => Ordered(rows, r => r.AverageTicket, descending),
            "profit" => Ordered(rows, r => r.Profit ?? 0m, descending),
            _ => descending ? rows.AsEnumerable().Reverse().ToList() : rows,
        };
    }

    /// <summary>
    /// OrderBy and OrderByDescending are stable. The spread materialises the ordering into a new
    /// list, so callers get a snapshot.
    /// </summary>
    private static IReadOnlyList<T> Ordered<T>(IEnumerable<T> rows, Func<T, decimal> key, bool descending)
        => [.. (descending ? rows.OrderByDescending(key) : rows.OrderBy(key))];
}

/// <summary>Un día del informe: ventas entregadas, total cobrado, ticket
/// medio (total ÷ ventas) y beneficio — null cuando el llamador no pasa
/// beneficios.</summary>
public sealed record DailySalesRow(DateTime Day, int Sales, decimal Net, decimal AverageTicket, decimal? Profit);

/// <summary>Resultado del informe por día: una fila por cada día corrido del
/// rango (los días sin ventas, a cero), los totales, el promedio diario, el
/// día de más ingresos (null si ninguno tiene) y el beneficio total (null sin
/// beneficios).</summary>
public sealed record DailySalesResult(
    IReadOnlyList<DailySalesRow> Days,
    int Sales,
    decimal Net,
    decimal DailyAverage,
    DailySalesRow? BestDay,
    decimal? Profit);

/// <summary>Un día de la semana del desglose: <c>Occurrences</c> es cuántas
/// veces cae ese día en el rango, <c>AveragePerDay</c> los ingresos repartidos
/// entre esas veces, <c>AverageTicket</c> los ingresos por venta y
/// <c>Share</c> la parte de los ingresos del rango que corresponde a
/// ese día de la semana.</summary>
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
    /// <summary>El beneficio repartido entre las veces que cae el día (0 si no cae ninguna; null sin beneficios).</summary>
    public decimal? AverageProfitPerDay =>
        Profit is { } profit
            ? (Occurrences > 0 ? profit / Occurrences : 0m)
            : null;
}

/// <summary>Desglose por día de la semana de un informe por día
/// (<see cref="DailySalesReport.ByWeekday"/>): siempre los 7 días de la semana,
/// empezando por el primer día pedido. <c>BestWeekday</c> es el día de mayor
/// promedio por día — null si ningún día tiene ingresos; <c>Profit</c> es el
/// beneficio del informe por día de origen (null si no se llevaban beneficios).</summary>
public sealed record WeekdaySalesResult(
    IReadOnlyList<WeekdaySalesRow> Weekdays,
    int Days,
    int Sales,
    decimal Net,
    decimal DailyAverage,
    WeekdaySalesRow? BestWeekday,
    decimal? Profit);
