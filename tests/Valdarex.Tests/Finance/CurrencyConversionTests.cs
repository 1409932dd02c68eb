/*
 * Tests currency conversion for one organization whose base currency is CUP, using in-memory fakes
 * for the rate and currency repositories. CurrencyConverter gets the current rate of a currency
 * against the base through ExchangeService and rounds the converted amount to cents.
 * ProductPriceRule turns a product price into the base currency and floors it to a price step. A
 * missing rate or a missing base currency is expected to throw rather than fall back.
 */
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Finance;
using Xunit;

namespace Valdarex.Tests.Finance;

public class CurrencyConversionTests
{
    private static readonly Guid Org = Guid.NewGuid();
    private static readonly Currency Cup = new() { OrganizationId = Org, Code = "CUP", IsBase = true };
    private static readonly Currency Usd = new() { OrganizationId = Org, Code = "USD" };
    private static readonly Currency Eur = new() { OrganizationId = Org, Code = "EUR" };

    /// <summary>
    /// Read-only fake that returns the first rate matching the organization, currency and base;
    /// saving throws.
    /// </summary>
    private sealed class Rates(params ExchangeRate[] rates) : IExchangeRateRepository
    {
        public Task<ExchangeRate?> GetCurrentAsync(Guid organizationId, Guid currencyId, Guid baseCurrencyId, CancellationToken ct = default) =>
            Task.FromResult(rates.FirstOrDefault(r => r.OrganizationId == organizationId && r.CurrencyId == currencyId && r.BaseCurrencyId == baseCurrencyId));
        public Task<IReadOnlyList<ExchangeRate>> GetAllAsync(Guid organizationId, CancellationToken ct = default) =>
            Task.FromResult<IReadOnlyList<ExchangeRate>>(rates);
        public Task SaveAsync(ExchangeRate rate, CancellationToken ct = default) => throw new NotSupportedException();
    }

    /// <summary>
    /// Read-only fake over a fixed list of currencies; saving throws.
    /// </summary>
    private sealed class Currencies(params Currency[] all) : ICurrencyRepository
    {
        public Task<Currency?> GetByIdAsync(Guid id, CancellationToken ct = default) => Task.FromResult(all.FirstOrDefault(c => c.Id == id));
        public Task<Currency?> GetByCodeAsync(Guid organizationId, string code, CancellationToken ct = default) => Task.FromResult(all.FirstOrDefault(c => c.Code == code));
        /// <summary>
        /// The base lookup needs both the organization and the IsBase flag, so a list without CUP
        /// has no base.
        /// </summary>
        public Task<Currency?> GetBaseAsync(Guid organizationId, CancellationToken ct = default) => Task.FromResult(all.FirstOrDefault(c => c.OrganizationId == organizationId && c.IsBase));
        public Task<IReadOnlyList<Currency>> GetAllAsync(Guid organizationId, bool includeInactive = false, CancellationToken ct = default) => Task.FromResult<IReadOnlyList<Currency>>(all);
        public Task SaveAsync(Currency currency, CancellationToken ct = default) => throw new NotSupportedException();
    }

    /// <summary>
    /// The only rate is USD to CUP at 385.5; the currencies passed in decide which base and which
    /// currencies can be found.
    /// </summary>
    private static CurrencyConverter Converter(params Currency[] currencies) =>
        new(new ExchangeService(new Rates(new ExchangeRate { OrganizationId = Org, CurrencyId = Usd.Id, BaseCurrencyId = Cup.Id, Rate = 385.5m })),
            new Currencies(currencies));

    [Fact]
    public async Task A_foreign_amount_goes_to_base_at_the_current_rate_rounded_to_cents()
    {
        var result = await Converter(Cup, Usd).ToBaseAsync(12.345m, Usd.Id, Org);

        // 12.345 × 385.5 = 4758.9975, which rounds to 4759.00 at cents.
        Assert.Equal(4759.00m, result.ConvertedAmount);
        Assert.Equal(385.5m, result.AppliedRate);
        Assert.Equal(Cup.Id, result.ToCurrencyId);
        // Apply with the returned rate reproduces the same rounded amount.
        Assert.Equal(4759.00m, Converter(Cup, Usd).Apply(12.345m, result.AppliedRate));
    }

    [Fact]
    public async Task The_same_currency_converts_at_one_and_a_missing_rate_or_base_is_an_error()
    {
        // Converting a currency to itself needs no rate: the factor is 1 and the amount is not
        // rounded, so 10.555 stays as it is.
        var same = await Converter(Cup, Usd).ConvertAsync(10.555m, Eur.Id, Eur.Id, Org);
        Assert.Equal(10.555m, same.ConvertedAmount);
        Assert.Equal(1m, same.AppliedRate);

        // EUR is a known currency but has no rate to CUP.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Converter(Cup, Usd, Eur).ToBaseAsync(5m, Eur.Id, Org));
        // Without CUP in the list there is no base currency to convert to.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Converter(Usd).ToBaseAsync(5m, Usd.Id, Org));
    }

    [Fact]
    public void A_foreign_price_is_floored_to_the_step_in_base_and_without_a_rate_gives_none()
    {
        // 1 USD is 385.5 in base, which floors to 380 at a step of 10.
        Assert.Equal(380m, ProductPriceRule.ToBase(1m, isBase: false, rateToBase: 385.5m, step: 10m));
        // A price already in base keeps its value and is not floored to the step.
        Assert.Equal(7.25m, ProductPriceRule.ToBase(7.25m, isBase: true, rateToBase: null, step: 10m));
        // Without a rate, a foreign price has no base value.
        Assert.Null(ProductPriceRule.ToBase(1m, isBase: false, rateToBase: null, step: 10m));
        // A zero price gives no base price, even with a rate.
        Assert.Null(ProductPriceRule.ToBase(0m, isBase: true, rateToBase: 1m, step: 10m));
    }
}
