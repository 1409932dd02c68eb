/*
 * Turns a product's stored price rows into one price in the organization's base currency.
 * ResolveAsync reads the rows and hands them to PickAsync, which prefers a base-currency price and
 * otherwise converts the first positive price at the current exchange rate. Any miss becomes 0.
 * ResolveManyAsync repeats this for each product, one awaited call after another.
 */
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;

namespace Valdarex.Inventory;

public class CatalogPriceResolver : ICatalogPriceResolver
{
    private readonly IProductRepository products;
    private readonly IExchangeRateRepository rates;

    public CatalogPriceResolver(IProductRepository products, IExchangeRateRepository rates)
    {
        this.products = products;
        this.rates = rates;
    }

    public async Task<decimal> ResolveAsync(Guid organizationId, Guid productId, Currency baseCurrency, CancellationToken ct = default)
    {
        var direct = await this.products.GetPricesAsync(productId, ct);
        if (direct.Count > 0)
        {
            var ownPrice = await this.PickAsync(
                direct.Select(p => (p.CurrencyId, p.Price)), organizationId, baseCurrency, ct);
            // A null pick, whether from no positive price or no current rate, falls through to 0.
            if (ownPrice is { } own) return own;
        }
        return 0m;
    }

    public async Task<IReadOnlyDictionary<Guid, decimal>> ResolveManyAsync(Guid organizationId, IReadOnlyList<Guid> productIds, Currency baseCurrency, CancellationToken ct = default)
    {
        var result = new Dictionary<Guid, decimal>();
        foreach (var productId in productIds)
        {
            var price = await this.ResolveAsync(organizationId, productId, baseCurrency, ct);
            // Zero-priced products are left out, so a missing key means unpriced; a repeated id
            // just writes the same key again.
            if (price > 0m) result[productId] = price;
        }
        return result;
    }

    // A positive price already in the base currency wins; else the first positive
    // price converted to base at the current rate; else nothing (costed at 0).
    private async Task<decimal?> PickAsync(IEnumerable<(Guid CurrencyId, decimal Price)> rows, Guid organizationId, Currency baseCurrency, CancellationToken ct)
    {
        var list = rows.ToList();
        var inBase = list.FirstOrDefault(p => p.CurrencyId == baseCurrency.Id).Price;
        if (inBase > 0) return inBase;

        var other = list.FirstOrDefault(p => p.Price > 0);
        if (other.CurrencyId == Guid.Empty && other.Price == 0) return null;
        var rate = await this.rates.GetCurrentAsync(organizationId, other.CurrencyId, baseCurrency.Id, ct);
        // Rounds to two places with decimal's default banker's rounding: 12.50 at rate 1.0833
        // gives 13.54125, stored as 13.54.
        return rate is null ? null : decimal.Round(other.Price * rate.Rate, 2);
    }
}
