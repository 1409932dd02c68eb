/*
 * Declares storage for units of measure, with lookup by id, listing per organization, save and
 * delete.
 */
namespace Valdarex.Catalog.Abstractions;

using Valdarex.Catalog.Entities;

public interface IUnitOfMeasureRepository
{
    Task<UnitOfMeasure?> GetByIdAsync(Guid id, CancellationToken ct = default);
    /// <summary>
    /// Inactive units are left out unless includeInactive is true.
    /// </summary>
    Task<IReadOnlyList<UnitOfMeasure>> GetAllAsync(Guid organizationId, bool includeInactive = false, CancellationToken ct = default);
    Task SaveAsync(UnitOfMeasure uom, CancellationToken ct = default);
    Task DeleteAsync(Guid id, CancellationToken ct = default);
}
