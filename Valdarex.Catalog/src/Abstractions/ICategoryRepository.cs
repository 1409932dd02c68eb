/*
 * Contract for category storage: lookup and delete take a category id, listing takes an
 * organization id plus an inactive flag, and each save writes one category.
 */
using Valdarex.Catalog.Entities;

namespace Valdarex.Catalog.Abstractions;

public interface ICategoryRepository
{
    Task<Category?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task<IReadOnlyList<Category>> GetAllAsync(Guid organizationId, bool includeInactive = false, CancellationToken ct = default);
    // Single-entity: SaveChanges commits atomically — no explicit transaction needed.
    Task SaveAsync(Category category, CancellationToken ct = default);
    Task DeleteAsync(Guid id, CancellationToken ct = default);
}
