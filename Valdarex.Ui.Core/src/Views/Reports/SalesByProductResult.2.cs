namespace Valdarex.Ui.Core.Views.Reports;

/// <summary>Sales by Product: rows + totals.</summary>
public sealed record SalesByProductResult(
    IReadOnlyList<SalesByProductRow> Rows,
    decimal Net,
    decimal? Cost,
    decimal? Profit,
    decimal? Margin,
    int Days);
