using System.Globalization;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Catalog.Enums;
using Valdarex.Inventory;
using Valdarex.Inventory.Abstractions;
using Valdarex.Recipes;
using Valdarex.Ui.Core.Localization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Valdarex.Ui.Core.Views.Reports;

/// <summary>
/// One row of the available-products report. Identifies the product, so the report can
/// offer "Ajustar" without a second lookup, and carries a visible price warning instead of
/// the asset's old <c>Diferencia</c> tooltip. The warning is <b>not the STI-2 rule</b>: it is
/// the stock's own reconciliation only.
/// </summary>
public sealed partial class AvailableProductRow : ObservableObject
{
    public AvailableProductRow(
        string name, string price,
        Guid productId = default,
        string priceWarning = "",
        decimal? priceValue = null,
        int posPosition = 0)
    {
        ProductId = productId;
        Name = name;
        Price = price;
        PriceValue = priceValue;
        PosPosition = posPosition;
        PriceWarning = priceWarning;
    }

    public Guid ProductId { get; }
    public string Name { get; }
    /// <summary>Price in the display currency, already formatted.</summary>
    public string Price { get; }
    /// <summary>The converted price as a number, so the column can sort on it.</summary>
    public decimal? PriceValue { get; }
    /// <summary>POS position, for the default sort. Zero sorts ahead of everything.</summary>
    public int PosPosition { get; }
    /// <summary>
    /// Whether this row may be adjusted here. <b>False means no "Recalcular" button, ever</b>.
    /// </summary>
    public bool CanAdjust { get; set; }

    /// <summary>"Recalcular" is offered only when both things are true.</summary>
    public bool ShowRecalculate => CanAdjust && HasWarning;
    /// <summary>Empty when the price is reliable. The warning is informational: a product
    /// whose stock never reconciled is still a valid product, and hiding it would be its own
    /// kind of silent failure.</summary>
    public string PriceWarning { get; }
    public bool HasWarning => PriceWarning.Length > 0;

    [ObservableProperty]
    private bool _isSelected;
}

/// <summary>
/// The available-products report, shaped like the asset's (CWI0020U): every active
/// product the POS would show and sell, its price in the chosen currency, sortable.
///
/// Which products appear follows the POS's own out-of-stock setting through
/// <see cref="Valdarex.Catalog.PosStockPolicy"/>.
/// </summary>
public class AvailableProductsReport
{
    private readonly IProductRepository _productRepo;
    private readonly ILotMovementRepository _movementRepo;
    private readonly ICatalogPriceResolver _priceResolver;
    private readonly Catalog.Abstractions.ISettingsRepository _settingsRepo;
    private readonly Catalog.Abstractions.IExchangeRateRepository _rateRepo;
    private readonly IProductPriceService _priceService;
    private readonly ILocalizationService _loc;

    public AvailableProductsReport(
        IProductRepository productRepo, ILotMovementRepository movementRepo,
        ICatalogPriceResolver priceResolver, Catalog.Abstractions.ISettingsRepository settingsRepo,
        Catalog.Abstractions.IExchangeRateRepository rateRepo,
        IProductPriceService priceService, ILocalizationService loc)
    {
        _productRepo = productRepo;
        _movementRepo = movementRepo;
        _priceResolver = priceResolver;
        _settingsRepo = settingsRepo;
        _rateRepo = rateRepo;
        _priceService = priceService;
        _loc = loc;
    }

    /// <summary>
    /// Sorts the rows. <c>"pos"</c> orders by POS position — it is the reports' default,
    /// so the list reads in menu order. Unknown keys fall back to name.
    /// </summary>
    public static IReadOnlyList<AvailableProductRow> Sort(IEnumerable<AvailableProductRow> rows, string sortBy, bool descending, CultureInfo culture)
    {
        StringComparer comparer = StringComparer.Create(culture, ignoreCase: true);
        return sortBy switch
        {
            "pos" => rows.OrderBy(r => r.PosPosition).ToList(),
            "price" => (descending
                    ? rows.OrderBy(r => !r.PriceValue.HasValue).ThenByDescending(r => r.PriceValue)
                    : rows.OrderBy(r => !r.PriceValue.HasValue).ThenBy(r => r.PriceValue))
                .ThenBy(r => r.Name, comparer).ToList(),
            _ => (descending
                    ? rows.OrderByDescending(r => r.Name, comparer)
                    : rows.OrderBy(r => r.Name, comparer)).ToList(),
        };
    }

    public async Task<IReadOnlyList<AvailableProductRow>> BuildAsync(
        Guid organizationId, Currency baseCurrency, Currency target,
        CultureInfo culture, string sortBy = "name", bool descending = false,
        Guid? locationId = null, CancellationToken ct = default)
    {
        // The mode is the POS's own setting, read fresh — the report describes what the
        // cashier can actually sell rather than inventing a second notion of "available".
        Setting? stockSetting = await _settingsRepo.GetAsync(organizationId, "app", "pos_out_of_stock", ct: ct);
        OutOfStockMode mode = PosStockPolicy.Parse(stockSetting?.Payload);

        IReadOnlyList<Product> all = await _productRepo.GetAllAsync(organizationId, ct: ct);
        var products = PosGridOrder.Sort(all.Where(p => p.Active && !p.IsSupply)).ToList();
        var ids = products.Select(p => p.Id).ToList();

        // Per location when one is chosen, organization-wide otherwise — the asset's
        // admin had the same two modes. A pack reads its contents product's stock in whole packs.
        IReadOnlyDictionary<Guid, decimal> stocks =
            await ProductStock.SumForAsync(_movementRepo, organizationId, products, locationId, ct);
        IReadOnlyDictionary<Guid, decimal> prices =
            await _priceResolver.ResolveManyAsync(organizationId, ids, baseCurrency, ct);

        decimal? divisor = 1m;
        if (target.Id != baseCurrency.Id)
        {
            decimal? rate = (await _rateRepo.GetCurrentAsync(organizationId, target.Id, baseCurrency.Id, ct))?.Rate;
            divisor = rate is > 0 ? rate : null;
        }

        // Each product also carries a price reconciliation: what the price service
        // calculates against what is stored.
        IReadOnlyDictionary<Guid, ProductPriceStatus> health = await _priceService.GetStatusAsync(organizationId, baseCurrency, ids, ct);

        var rows = new List<AvailableProductRow>();
        int posIndex = 0;
        foreach (Product product in products)
        {
            decimal? stock = product.TracksStock ? stocks.GetValueOrDefault(product.Id) : null;
            if (!PosStockPolicy.IsVisible(stock, mode) || !PosStockPolicy.IsSellable(stock, mode))
                continue;

            var price = "—";
            decimal? priceValue = null;
            if (prices.TryGetValue(product.Id, out decimal money) && divisor.HasValue)
            {
                priceValue = decimal.Round(money / divisor.Value, 2);
                price = priceValue.Value.ToString("N2", culture);
            }

            string warning = health.TryGetValue(product.Id, out ProductPriceStatus? h) && h is { Differs: true, Calculated: { } calculated }
                ? string.Format(culture, _loc.Get("Str_Reports_Available_PriceDiffers"), calculated.ToString("N2", culture), baseCurrency.Code)
                : string.Empty;

            rows.Add(new AvailableProductRow(product.Name, price, product.Id, warning, priceValue, posIndex++));
        }
        return Sort(rows, sortBy, descending, culture);
    }
}
