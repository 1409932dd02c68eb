/*
 * Builds a read-only display row for one package item. Ids, dates, quantity, cost, format,
 * currency, rate and supplier id are copied from the PackageItem entity. Names and every display
 * text arrive from the caller as preformatted strings. The row itself computes only the line total
 * and two flags that tell whether destination or supplier text was supplied.
 */
using Valdarex.Purchasing.Entities;

namespace Valdarex.Ui.Core.Views.Purchases;

/// <summary>
/// Fila de detalle de un item del paquete.
/// El ProductName se resuelve antes de construir esta fila para evitar
/// queries N+1 en la vista.
/// </summary>
public class PackageItemRow
{
    /// <summary>
    /// Only productName, currencyCode, unitCostSummary and lotCode are required. The optional texts
    /// default to empty strings, which the Has flags read as absent. Destination and supplier texts
    /// must not be null, since those flags read their Length.
    /// </summary>
    public PackageItemRow(
        PackageItem item,
        string productName,
        string currencyCode,
        string unitCostSummary,
        string lotCode,
        string formatSummary  = "",
        string appliedRateText = "",
        string lineTotalText  = "",
        string lineTotalBaseText = "",
        string supplierName   = "",
        string purchaseCostText = "",
        string rateShortText  = "",
        string destinationText = "")
    {
        LocationId = item.LocationId;
        ManufacturedOn = item.ManufacturedOn;
        ExpiresOn = item.ExpiresOn;
        DestinationText = destinationText;
        PurchaseCostText = purchaseCostText;
        RateShortText = rateShortText;
        Id = item.Id;
        ProductId = item.ProductId;
        ProductName = productName;
        Quantity = item.Quantity;
        PurchaseCost = item.PurchaseCost;
        FormatId = item.FormatId;
        FormatName = item.FormatName;
        UnitsPerFormat = item.UnitsPerFormat;
        FormatSummary = formatSummary;
        PurchaseCurrencyId = item.PurchaseCurrencyId;
        PurchaseCurrencyCode = currencyCode;
        AppliedRate = item.AppliedRate;
        AppliedRateText = appliedRateText;
        // The line total applies no exchange rate, so it stays in the purchase currency: 12 units
        // at a cost of 2.50 give 30.00.
        LineTotal = item.Quantity * item.PurchaseCost;
        LineTotalText = lineTotalText;
        LineTotalBaseText = lineTotalBaseText;
        SupplierId   = item.SupplierId;
        SupplierName = supplierName;
        UnitCostSummary = unitCostSummary;
        LotCode = lotCode;
    }

    public Guid? LocationId { get; }
    public DateOnly? ManufacturedOn { get; }
    public DateOnly? ExpiresOn { get; }
    public string DestinationText { get; }
    /// <summary>
    /// True for any non-empty destination text. A string of only spaces still counts.
    /// </summary>
    public bool HasDestination => DestinationText.Length > 0;
    public string PurchaseCostText { get; }
    public string RateShortText { get; }
    public Guid    Id             { get; }
    public Guid    ProductId      { get; }
    public string  ProductName    { get; }
    public decimal Quantity       { get; }
    public decimal PurchaseCost   { get; }
    public Guid?   FormatId       { get; }
    public string? FormatName     { get; }
    public decimal UnitsPerFormat { get; }
    public string  FormatSummary  { get; }
    public Guid    PurchaseCurrencyId   { get; }
    public string  PurchaseCurrencyCode { get; }
    public decimal AppliedRate    { get; }
    public string  AppliedRateText { get; }
    public decimal LineTotal      { get; }
    public string  LineTotalText  { get; }
    public string  LineTotalBaseText { get; }
    public Guid?   SupplierId     { get; }
    public string  SupplierName   { get; }
    /// <summary>
    /// Depends on the supplier name, not on SupplierId. A row with an id but an empty name reports
    /// no supplier.
    /// </summary>
    public bool    HasSupplier    => SupplierName.Length > 0;
    public string  UnitCostSummary { get; }
    public string  LotCode        { get; }
}
