using Valdarex.Ui.Core.Formatting;
using System.Globalization;

namespace Valdarex.Ui.Core.Views.Stock;

/// <summary>Fila de un cambio de existencias: fecha, tipo, lote, almacén y cantidad con signo.</summary>
public sealed record StockMovementRow(
    DateTime Created,
    string TypeLabel,
    string LotCode,
    string Place,
    decimal Quantity)
{
    /// <summary>Cantidad formateada con su signo.</summary>
    public string QuantityText => (Quantity > 0 ? "+" : string.Empty)
        + CatalogTextFormat.Quantity(Quantity, CultureInfo.CurrentCulture);

    /// <summary>Fecha formateada al día y la hora del local.</summary>
    public string CreatedText => LocalDay.ToLocal(Created).ToString("dd/MM HH:mm", CultureInfo.CurrentCulture);
}
