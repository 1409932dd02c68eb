namespace Valdarex.Ui.Core.Views.Reports;

/// <summary>
/// Resultado completo del reporte por producto: las filas más los totales.
/// </summary>
public sealed record SalesByProductResult(
    IReadOnlyList<SalesByProductRow> Rows,
    decimal Net,
    decimal? Cost,
    decimal? Profit,
    decimal? Margin,
    int Days,
    decimal AtCostNet = 0m);
