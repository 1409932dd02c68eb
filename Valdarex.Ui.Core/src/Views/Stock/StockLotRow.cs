using Valdarex.Ui.Core.Formatting;
using System.Globalization;

namespace Valdarex.Ui.Core.Views.Stock;

/// <summary>Fila de la consulta por lote: el código, cuándo se creó y la cantidad que queda.</summary>
public sealed record StockLotRow(string Code, DateTime Created, decimal Quantity,
    DateOnly? ManufacturedOn = null, DateOnly? ExpiresOn = null)
{
    /// <summary>Fecha de fabricación formateada; vacía si el lote no la lleva.</summary>
    public string ManufacturedText =>
        ManufacturedOn?.ToString("d", CultureInfo.CurrentCulture) ?? string.Empty;

    /// <summary>Fecha de caducidad formateada; vacía si el lote no la lleva.</summary>
    public string ExpiresText =>
        ExpiresOn?.ToString("d", CultureInfo.CurrentCulture) ?? string.Empty;

    /// <summary>Cantidad formateada.</summary>
    public string QuantityText => CatalogTextFormat.Quantity(Quantity, CultureInfo.CurrentCulture);

    /// <summary>Fecha de creación formateada al día del local.</summary>
    public string CreatedText => LocalDay.ToLocal(Created).ToString("dd/MM/yyyy", CultureInfo.CurrentCulture);
}
