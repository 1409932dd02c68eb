using Valdarex.Catalog.Entities;

namespace Valdarex.Catalog.Abstractions;

public interface ICurrencyService
{
    Task<Currency?> GetBaseAsync(Guid organizationId, CancellationToken ct = default);

    // Rate = value of 1 `from` unit expressed in `to`. From == to always resolves to 1.
    Task<decimal> GetRateAsync(
        Guid organizationId, Guid fromCurrencyId, Guid toCurrencyId,
        CancellationToken ct = default);

    Task<IReadOnlyList<Currency>> GetActiveCurrenciesAsync(Guid organizationId, CancellationToken ct = default);
}
