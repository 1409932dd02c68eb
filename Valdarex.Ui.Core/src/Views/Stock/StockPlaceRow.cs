using Valdarex.Ui.Core.Formatting;
using System.Globalization;

namespace Valdarex.Ui.Core.Views.Stock;

/// <summary>Fila del desglose de un lote por almacén.</summary>
public sealed record StockPlaceRow(string Place, decimal Quantity)
{
    /// <summary>Cantidad formateada.</summary>
    public string QuantityText => CatalogTextFormat.Quantity(Quantity, CultureInfo.CurrentCulture);
}
