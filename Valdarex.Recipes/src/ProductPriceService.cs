/*
 * Compares each product's stored base-currency price with a price recalculated from the amount and
 * currency entered with it, and saves the ones that differ. GetStatusAsync reads the rounding step
 * once and resolves all stored prices in one call. For each product it then converts the entered
 * amount at the current exchange rate and applies the step. RecalculateAsync reuses that status
 * and writes one replacement price row for each product marked Differs, all in a single batch
 * save.
 */
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Catalog.Enums;
using Valdarex.Finance;
using Valdarex.Inventory;

namespace Valdarex.Recipes;

/// <summary>
/// Cálculo del precio de plaza por producto y aplicación en lote.
/// Compara el precio en vigor con el calculado desde lo ingresado (moneda y
/// monto) y actualiza los que difieren.
/// </summary>
public class ProductPriceService : IProductPriceService
{
    private readonly IProductRepository _products;
    private readonly IExchangeRateRepository _rates;
    private readonly ISettingsRepository _settings;
    private readonly ICatalogPriceResolver _resolver;

    public ProductPriceService(
        IProductRepository products,
        IExchangeRateRepository rates,
        ISettingsRepository settings,
        ICatalogPriceResolver resolver)
    {
        _products = products;
        _rates = rates;
        _settings = settings;
        _resolver = resolver;
    }

    public async Task<IReadOnlyDictionary<Guid, ProductPriceStatus>> GetStatusAsync(
        Guid organizationId, Currency baseCurrency,
        IReadOnlyList<Guid> productIds, CancellationToken ct = default)
    {
        // The step is read once per call and shared by every product in the loop.
        var step = await StepAsync(organizationId, ct);
        var stored = await _resolver.ResolveManyAsync(organizationId, productIds, baseCurrency, ct);
        var rateCache = new Dictionary<Guid, decimal?>();
        var result = new Dictionary<Guid, ProductPriceStatus>();

        foreach (var productId in productIds)
        {
            // Ids without a resolved stored price get no entry, so the result can hold fewer keys
            // than productIds.
            if (!stored.TryGetValue(productId, out var price))
                continue;

            // Primera fila positiva en la moneda base: su moneda y monto
            // ingresados alimentan el cálculo.
            var rows = await _products.GetPricesAsync(productId, ct);
            Guid? currencyId = null;
            decimal? amount = null;
            var entry = rows.FirstOrDefault(p =>
                p.CurrencyId == baseCurrency.Id && p.Price > 0);
            // Entered data counts only when both the entered currency and a positive entered
            // amount exist; otherwise calculated stays null.
            if (entry?.EnteredCurrencyId is { } enteredCur && entry.EnteredAmount is > 0)
            {
                currencyId = enteredCur;
                amount = entry.EnteredAmount;
            }

            decimal? calculated = null;
            if (currencyId is { } cur && amount is { } amt)
            {
                // The cache is keyed by entered currency and also stores null, so a missing rate
                // is queried once, not once per product.
                if (!rateCache.TryGetValue(cur, out var rate))
                {
                    var rateRow = await _rates.GetCurrentAsync(
                        organizationId, cur, baseCurrency.Id, ct);
                    rate = rateRow?.Rate;
                    rateCache[cur] = rate;
                }
                calculated = ProductPriceRule.ToBase(amt, false, rate, step);
            }

            // Source currency and amount are reported only when a calculated price exists.
            result[productId] = new ProductPriceStatus(
                productId, price,
                calculated,
                calculated is null ? null : currencyId,
                calculated is null ? null : amount);
        }

        return result;
    }

    public async Task<RecalculateResult> RecalculateAsync(
        Guid organizationId, Currency baseCurrency,
        IReadOnlyList<Guid> productIds, CancellationToken ct = default)
    {
        var status = await GetStatusAsync(organizationId, baseCurrency, productIds, ct);
        var batch = new Dictionary<Guid, IReadOnlyList<ProductPrice>>();
        foreach (var s in status.Values.Where(s => s.Differs))
        {
            batch[s.ProductId] = [new ProductPrice
            {
                ProductId = s.ProductId,
                CurrencyId = baseCurrency.Id,
                Price = s.Calculated!.Value,
                EnteredCurrencyId = s.SourceCurrencyId,
                EnteredAmount = s.SourceAmount,
            }];
        }

        // Nothing is saved when no price differs.
        if (batch.Count > 0)
            await _products.SavePricesBatchAsync(batch, ct);

        // Every id not written counts as unchanged, including ids skipped for lacking a stored
        // price and repeated ids. With 10 ids and 3 differing, the result is 3 updated and 7
        // unchanged.
        return new RecalculateResult(batch.Count, productIds.Count - batch.Count);
    }

    private async Task<decimal> StepAsync(Guid organizationId, CancellationToken ct)
    {
        // A missing setting passes a null payload to ParseStep.
        var setting = await _settings.GetAsync(
            organizationId, "app", "price_rounding_step", SettingScope.Organization, null, ct);
        return PriceRounding.ParseStep(setting?.Payload);
    }
}
