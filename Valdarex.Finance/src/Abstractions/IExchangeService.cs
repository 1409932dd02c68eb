/*
 * Supplies the current rate between two currencies within an organization.
 */
namespace Valdarex.Finance.Abstractions;

public interface IExchangeService
{
    Task<decimal> GetCurrentRateAsync(
        Guid organizationId,
        Guid currencyId,
        Guid baseCurrencyId,
        CancellationToken ct = default);
}
