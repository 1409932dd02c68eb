using Valdarex.Catalog.Entities;

namespace Valdarex.Catalog.Abstractions;

public interface ICurrencyRepository
{
    Task<Currency?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task<Currency?> GetByCodeAsync(Guid organizationId, string code, CancellationToken ct = default);
    Task<Currency?> GetBaseAsync(Guid organizationId, CancellationToken ct = default);
    Task<IReadOnlyList<Currency>> GetAllAsync(Guid organizationId, bool includeInactive = false, CancellationToken ct = default);
    // Single-entity: SaveChanges commits atomically — no explicit transaction needed.
    // The repository normalizes the base flag itself (at most one IsBase per organization).
    Task SaveAsync(Currency currency, CancellationToken ct = default);
}
