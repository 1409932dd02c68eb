using Valdarex.Catalog.Entities;
using Valdarex.Ui.Core.Formatting;
using System.Globalization;

namespace Valdarex.Ui.Core.Views.Stock;

/// <summary>Fila de la consulta de existencias: artículo, total y el desglose por lote o por
/// almacén, que va en las celdas.</summary>
public sealed record StockLookupRow(
    Product Product,
    decimal Total,
    decimal Quantity,
    IReadOnlyList<Reports.ReportCell> Cells)
{
    /// <summary>Sin desglose — la fila de una tabla sin columnas de lote o almacén.</summary>
    public StockLookupRow(Product product, decimal total)
        : this(product, total, total, []) { }

    /// <summary>Nombre del artículo.</summary>
    public string Name => Product.Name;

    /// <summary>Total formateado.</summary>
    public string TotalText => CatalogTextFormat.Quantity(Total, CultureInfo.CurrentCulture);

    /// <summary>Si no queda existencia.</summary>
    public bool IsOut => Quantity <= 0;
}
