/*
 * Converts amounts by fetching a rate from the exchange service and rounding the product to two
 * decimals; base-currency conversion first looks up the organization's base currency, then takes
 * the same path.
 */
using Valdarex.Catalog.Abstractions;
using Valdarex.Finance.Abstractions;
using Valdarex.Finance.ValueObjects;

namespace Valdarex.Finance;

public class CurrencyConverter : ICurrencyConverter
{
    private readonly IExchangeService _exchangeService;
    private readonly ICurrencyRepository _currencyRepository;

    public CurrencyConverter(IExchangeService exchangeService, ICurrencyRepository currencyRepository)
    {
        _exchangeService = exchangeService;
        _currencyRepository = currencyRepository;
    }

    public async Task<ConversionResult> ConvertAsync(
        decimal amount, Guid fromCurrencyId, Guid toCurrencyId, Guid organizationId,
        CancellationToken ct = default)
    {
        // The same currency skips the rate lookup, reports a rate of 1 and leaves the amount
        // unrounded.
        if (fromCurrencyId == toCurrencyId)
        {
            return new ConversionResult(amount, fromCurrencyId, amount, toCurrencyId, 1m);
        }

        var rate        = await _exchangeService.GetCurrentRateAsync(organizationId, fromCurrencyId, toCurrencyId, ct);
        // Math.Round defaults to banker's rounding, so 0.125 becomes 0.12, while the stored rate
        // stays unrounded.
        var convertedInternal = Math.Round(amount * rate, 2);

        return new ConversionResult(amount, fromCurrencyId, convertedInternal, toCurrencyId, rate);
    }

    public async Task<ConversionResult> ToBaseAsync(
        decimal amount, Guid currencyId, Guid organizationId, CancellationToken ct = default)
    {
        // A missing base currency throws instead of converting.
        var baseCurrency = await _currencyRepository.GetBaseAsync(organizationId, ct)
            ?? throw new InvalidOperationException("No base currency configured for this organization.");

        return await ConvertAsync(amount, currencyId, baseCurrency.Id, organizationId, ct);
    }

    /// <summary>
    /// Reapplies a stored rate with the same two-decimal rounding as ConvertAsync, but with no
    /// lookup.
    /// </summary>
    public decimal Apply(decimal amount, decimal appliedRate)
        => Math.Round(amount * appliedRate, 2);
}
