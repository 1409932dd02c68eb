/*
 * Builds the available-products sheet for one organization. It reads the out-of-stock mode from
 * settings and takes active, non-supply products in grid order. It sums their stock, optionally
 * for one location, and resolves their base-currency prices. It converts each price into the
 * target currency through the current exchange rate and adds a note where the price status reports
 * a differing calculated price. Rows are numbered in grid order before the final Sort, so the
 * "pos" ordering can bring that order back.
 */
namespace Valdarex.Ui.Core.Views.Reports;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Valdarex.Catalog;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Catalog.Enums;
using Valdarex.Inventory;
using Valdarex.Inventory.Abstractions;
using Valdarex.Recipes;
using Valdarex.Ui.Core.Localization;

/// <summary>
/// Builds the available-products sheet: the sellable catalog priced in the target currency,
/// stock folded in per location, sheet order reusing the existing POS sorting primitives.
/// </summary>
public class AvailableProductsReport
{
    private readonly IProductRepository productRepository;
    private readonly ILotMovementRepository movementRepository;
    private readonly ICatalogPriceResolver priceResolver;
    private readonly ISettingsRepository settingsRepository;
    private readonly IExchangeRateRepository rateRepository;
    private readonly IProductPriceService priceService;
    private readonly ILocalizationService localization;

    public AvailableProductsReport(IProductRepository productRepo, ILotMovementRepository movementRepo, ICatalogPriceResolver priceResolver, ISettingsRepository settingsRepo, IExchangeRateRepository rateRepo, IProductPriceService priceService, ILocalizationService loc)
    {
        this.productRepository = productRepo;
        this.movementRepository = movementRepo;
        this.priceResolver = priceResolver;
        this.settingsRepository = settingsRepo;
        this.rateRepository = rateRepo;
        this.priceService = priceService;
        this.localization = loc;
    }

    /// <summary>
    /// Orders a built sheet by the requested descriptor.
    /// </summary>
    public static IReadOnlyList<AvailableProductRow> Sort(IEnumerable<AvailableProductRow> rows, string sortBy, bool descending, CultureInfo culture)
    {
        // Culture-aware and case-insensitive, so names that differ only in letter case compare as
        // equal.
        StringComparer culture2 = StringComparer.Create(culture, ignoreCase: true);
        switch (sortBy)
        {
            // Ignores the descending flag and restores the grid order recorded in BuildAsync.
            case "pos":
                return new List<AvailableProductRow>(rows.OrderBy(r => r.PosPosition));
            case "price":
                // Sorting by !HasValue puts unpriced rows last in both directions, because false
                // orders before true. Ties then fall back to ascending name.
                return new List<AvailableProductRow>(
                    (descending
                        ? rows.OrderBy(r => !r.PriceValue.HasValue).ThenByDescending(r => r.PriceValue)
                        : rows.OrderBy(r => !r.PriceValue.HasValue).ThenBy(r => r.PriceValue))
                    .ThenBy(r => r.Name, culture2));
            // Any other descriptor, including "name" and null, sorts by name.
            default:
                return new List<AvailableProductRow>(descending
                    ? rows.OrderByDescending(r => r.Name, culture2)
                    : rows.OrderBy(r => r.Name, culture2));
        }
    }

    public async Task<IReadOnlyList<AvailableProductRow>> BuildAsync(Guid organizationId, Currency baseCurrency, Currency target, CultureInfo culture, string sortBy = "name", bool descending = false, Guid? locationId = null, CancellationToken ct = default)
    {
        // A missing setting leaves the payload null, and that null is passed to Parse.
        Setting? setting = await this.settingsRepository.GetAsync(organizationId, "app", "pos_out_of_stock", SettingScope.Organization, null, ct);
        OutOfStockMode mode = PosStockPolicy.Parse(setting?.Payload);
        IReadOnlyList<Product> all = await this.productRepository.GetAllAsync(organizationId, false, ct);
        // This grid order sets the row positions assigned below.
        List<Product> products = PosGridOrder.Sort(all.Where(p => p.Active && !p.IsSupply)).ToList();
        List<System.Guid> ids = products.Select(p => p.Id).ToList();
        IReadOnlyDictionary<System.Guid, decimal> stocks = await ProductStock.SumForAsync(this.movementRepository, organizationId, products, locationId, ct);
        IReadOnlyDictionary<System.Guid, decimal> prices = await this.priceResolver.ResolveManyAsync(organizationId, ids, baseCurrency, ct);
        // With no conversion the divisor stays one, so base prices pass through unchanged.
        decimal? divisor = decimal.One;
        if (target.Id != baseCurrency.Id)
        {
            Currency curr = target;
            decimal? rate = (await this.rateRepository.GetCurrentAsync(organizationId, curr.Id, baseCurrency.Id, ct))?.Rate;
            // The rate converts target to base, so prices are divided by it: a base price of 100
            // at rate 4 shows 25.00. A missing or non-positive rate makes the divisor null, and
            // then every row shows "—" with no PriceValue.
            divisor = ((rate.HasValue && rate.GetValueOrDefault() > decimal.Zero) ? rate : null);
        }

        IReadOnlyDictionary<System.Guid, ProductPriceStatus> statuses = await this.priceService.GetStatusAsync(organizationId, baseCurrency, ids, ct);
        List<AvailableProductRow> list = new List<AvailableProductRow>();
        int position = 0;
        foreach (Product product in products)
        {
            // Products that don't track stock get null, and the stock policy decides what null
            // means.
            decimal? stock = (product.TracksStock ? new decimal?(stocks.GetValueOrDefault(product.Id)) : null);
            // A row is kept only if the mode makes it both visible and sellable.
            if (PosStockPolicy.IsVisible(stock, mode) && PosStockPolicy.IsSellable(stock, mode))
            {
                string text = "—";
                decimal? num = null;
                if (prices.TryGetValue(product.Id, out var value) && divisor.HasValue)
                {
                    decimal valueOrDefault = divisor.GetValueOrDefault();
                    // Math.Round with no mode rounds half to even, so 1.125 becomes 1.12.
                    num = Math.Round(value / valueOrDefault, 2);
                    text = num.Value.ToString("N2", culture);
                }

                string text2 = string.Empty;
                // The note quotes the calculated price in the base currency, not the target
                // currency.
                if (statuses.TryGetValue(product.Id, out ProductPriceStatus value2) && value2 != null && value2.Differs && value2.Calculated.HasValue)
                {
                    decimal value3 = value2.Calculated.Value;
                    text2 = string.Format(culture, this.localization.Get("Str_Reports_Available_PriceDiffers"), value3.ToString("N2", culture), baseCurrency.Code);
                }

                // Position advances only for kept rows, so positions run from 0 to n-1 without
                // gaps.
                list.Add(new AvailableProductRow(product.Name, text, product.Id, text2, num, position++));
            }
        }

        return Sort(list, sortBy, descending, culture);
    }
}
