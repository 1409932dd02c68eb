using Valdarex.Catalog.Entities;

namespace Valdarex.Catalog.Abstractions;

public interface IExchangeRateRepository
{
    Task<ExchangeRate?> GetCurrentAsync(Guid organizationId, Guid currencyId, Guid baseCurrencyId, CancellationToken ct = default);
    Task<IReadOnlyList<ExchangeRate>> GetAllAsync(Guid organizationId, CancellationToken ct = default);
    // Single-entity upsert: SaveChanges commits atomically — no explicit transaction needed.
    // Same (CurrencyId, BaseCurrencyId) pair reuses the row.
    Task SaveAsync(ExchangeRate rate, CancellationToken ct = default);
}
