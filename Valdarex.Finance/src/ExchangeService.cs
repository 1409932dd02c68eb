/*
 * Resolves the current rate between two currencies from the rate repository: it returns 1 when
 * they match and throws when no rate is stored.
 */
using Valdarex.Catalog.Abstractions;
using Valdarex.Finance.Abstractions;

namespace Valdarex.Finance;

public class ExchangeService : IExchangeService
{
    private readonly IExchangeRateRepository _rateRepository;

    public ExchangeService(IExchangeRateRepository rateRepository)
    {
        _rateRepository = rateRepository;
    }

    public async Task<decimal> GetCurrentRateAsync(
        Guid organizationId,
        Guid currencyId,
        Guid baseCurrencyId,
        CancellationToken ct = default)
    {
        // Equal currencies return 1 with no repository call.
        if (currencyId == baseCurrencyId)
        {
            return 1m;
        }

        // The stored rate is returned as-is, without rounding.
        var rate = await _rateRepository.GetCurrentAsync(organizationId, currencyId, baseCurrencyId, ct)
                   ?? throw new InvalidOperationException(
                       $"No exchange rate found for currency {currencyId} → {baseCurrencyId}.");

        return rate.Rate;
    }
}
