/*
 * Contract for brand storage: one lookup and one delete by brand id, a per-organization list with
 * an optional inactive flag, and a single-brand save.
 */
using Valdarex.Catalog.Entities;

namespace Valdarex.Catalog.Abstractions;

public interface IBrandRepository
{
    Task<Brand?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task<IReadOnlyList<Brand>> GetAllAsync(Guid organizationId, bool includeInactive = false, CancellationToken ct = default);
    // Single-entity: SaveChanges commits atomically.
    Task SaveAsync(Brand brand, CancellationToken ct = default);
    Task DeleteAsync(Guid id, CancellationToken ct = default);
}
