/*
 * Manages the organization's suppliers through the injected ValdarexDbContext. It fetches by id,
 * lists them by name, inserts or updates, and soft-deletes. IsInUseAsync tells whether any package
 * item still refers to a supplier.
 */
using Valdarex.Purchasing.Abstractions;
using Valdarex.Purchasing.Entities;
using Microsoft.EntityFrameworkCore;

namespace Valdarex.Ui.Core.Infrastructure.Data.Repositories;

public class SupplierRepository : ISupplierRepository
{
    private readonly ValdarexDbContext _db;

    public SupplierRepository(ValdarexDbContext db) => _db = db;

    public async Task<Supplier?> GetByIdAsync(Guid id, CancellationToken ct = default) =>
        await _db.Set<Supplier>().FindAsync([id], ct);

    /// <summary>
    /// Inactive suppliers are left out unless includeInactive is true, and results come sorted by
    /// Name.
    /// </summary>
    public async Task<IReadOnlyList<Supplier>> GetAllAsync(
        Guid organizationId, bool includeInactive = false, CancellationToken ct = default)
    {
        var query = _db.Set<Supplier>()
            .Where(s => s.OrganizationId == organizationId);

        if (!includeInactive)
            query = query.Where(s => s.Active);

        return await query.OrderBy(s => s.Name).ToListAsync(ct);
    }

    /// <summary>
    /// A detached supplier is inserted, while one already tracked by this context is just saved.
    /// </summary>
    public async Task SaveAsync(Supplier supplier, CancellationToken ct = default)
    {
        if (_db.Entry(supplier).State == EntityState.Detached)
            _db.Set<Supplier>().Add(supplier);

        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Nothing happens for an unknown id; otherwise the row stays and only DeletedAt is set to UTC
    /// now.
    /// </summary>
    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        var supplier = await _db.Set<Supplier>().FindAsync([id], ct);
        if (supplier is null) return;
        supplier.DeletedAt = DateTime.UtcNow;
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// True when at least one PackageItem has this SupplierId.
    /// </summary>
    public async Task<bool> IsInUseAsync(Guid supplierId, CancellationToken ct = default) =>
        await _db.Set<PackageItem>().AnyAsync(i => i.SupplierId == supplierId, ct);
}
