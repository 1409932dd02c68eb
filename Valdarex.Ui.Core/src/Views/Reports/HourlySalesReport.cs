using Valdarex.POS.Entities;

namespace Valdarex.Ui.Core.Views.Reports;

/// <summary>Resultado del informe por hora: las franjas del día, las ventas y
/// el importe totales, los días del rango y las horas de más y de menos
/// ventas.</summary>
public sealed record HourlySalesResult(
    IReadOnlyList<HourlySalesRow> Hours,
    int Sales,
    decimal Net,
    int Days,
    int? BusiestHour,
    int? QuietestHour);

/// <summary>Una hora del día del informe ya calculada: <c>Hour</c> es el inicio de la franja
/// (0–23), <c>Sales</c> el número de ventas de esa franja y <c>Net</c> su importe; <c>AveragePerDay</c> es lo que
/// se vendió en esa franja por día del rango y <c>Share</c> su parte del total.</summary>
public sealed record HourlySalesRow(int Hour, int Sales, decimal Net, decimal AveragePerDay, decimal Share);
