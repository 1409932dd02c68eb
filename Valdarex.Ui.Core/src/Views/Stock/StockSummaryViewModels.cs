using System;
using Valdarex.Catalog.Entities;
using Valdarex.Ui.Core.Formatting;
using System.Globalization;
namespace Valdarex.Ui.Core.Views.Stock;

/// <summary>
/// One aggregated stock position for the consulta screen, with display text ready bound.
/// </summary>
public sealed record StockLookupRow(Product Product, decimal Total)
{
    public string Name => Product.Name;

    public string TotalText => CatalogTextFormat.Quantity(Total, CultureInfo.CurrentCulture);

    public bool IsOut => Total <= decimal.Zero;
}

/// <summary>
/// One place's share of a product's stock on hand.
/// </summary>
public sealed record StockPlaceRow(string Place, decimal Quantity)
{
    public string QuantityText => CatalogTextFormat.Quantity(Quantity, CultureInfo.CurrentCulture);
}

/// <summary>
/// One lot of a product in the consulta detail view.
/// Detail rows are display-only — no selection or editing.
/// </summary>
public sealed record StockLotRow(string Code, DateTime Created, decimal Quantity)
{
    public string QuantityText => CatalogTextFormat.Quantity(Quantity, CultureInfo.CurrentCulture);

    public string CreatedText => LocalDay.ToLocal(Created).ToString("dd/MM/yyyy", CultureInfo.CurrentCulture);
}

/// <summary>
/// One movement row in the consulta detail view. Detail rows are display-only — no selection or
/// editing. Positive quantities are shown with a leading plus sign.
/// </summary>
public sealed record StockMovementRow(DateTime Created, string TypeLabel, string LotCode, string? Place, decimal Quantity)
{
    public string QuantityText =>
        (Quantity > decimal.Zero ? "+" : string.Empty) + CatalogTextFormat.Quantity(Quantity, CultureInfo.CurrentCulture);

    public string CreatedText => LocalDay.ToLocal(Created).ToString("dd/MM HH:mm", CultureInfo.CurrentCulture);
}
