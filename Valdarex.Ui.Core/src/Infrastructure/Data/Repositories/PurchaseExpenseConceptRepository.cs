/*
 * Manages the organization's purchase expense concepts through the injected ValdarexDbContext. It
 * fetches by id, lists them by name, inserts or updates, and soft-deletes. IsInUseAsync tells
 * whether any package expense still refers to a concept.
 */
using Valdarex.Purchasing.Abstractions;
using Valdarex.Purchasing.Entities;
using Microsoft.EntityFrameworkCore;

namespace Valdarex.Ui.Core.Infrastructure.Data.Repositories;

public class PurchaseExpenseConceptRepository : IPurchaseExpenseConceptRepository
{
    private readonly ValdarexDbContext _db;

    public PurchaseExpenseConceptRepository(ValdarexDbContext db) => _db = db;

    public async Task<PurchaseExpenseConcept?> GetByIdAsync(Guid id, CancellationToken ct = default) =>
        await _db.Set<PurchaseExpenseConcept>().FindAsync([id], ct);

    /// <summary>
    /// Inactive concepts are left out unless includeInactive is true, and results come sorted by
    /// Name.
    /// </summary>
    public async Task<IReadOnlyList<PurchaseExpenseConcept>> GetAllAsync(
        Guid organizationId, bool includeInactive = false, CancellationToken ct = default)
    {
        var query = _db.Set<PurchaseExpenseConcept>()
            .Where(c => c.OrganizationId == organizationId);

        if (!includeInactive)
            query = query.Where(c => c.Active);

        return await query.OrderBy(c => c.Name).ToListAsync(ct);
    }

    /// <summary>
    /// A detached concept is inserted, while a tracked one is just saved.
    /// </summary>
    public async Task SaveAsync(PurchaseExpenseConcept concept, CancellationToken ct = default)
    {
        if (_db.Entry(concept).State == EntityState.Detached)
            _db.Set<PurchaseExpenseConcept>().Add(concept);

        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Nothing happens for an unknown id; otherwise the row stays and only DeletedAt is set to UTC
    /// now.
    /// </summary>
    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        var concept = await _db.Set<PurchaseExpenseConcept>().FindAsync([id], ct);
        if (concept is null) return;
        concept.DeletedAt = DateTime.UtcNow;
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// True as soon as one PackageExpense row has this ConceptId.
    /// </summary>
    public async Task<bool> IsInUseAsync(Guid conceptId, CancellationToken ct = default) =>
        await _db.Set<PackageExpense>().AnyAsync(e => e.ConceptId == conceptId, ct);
}
