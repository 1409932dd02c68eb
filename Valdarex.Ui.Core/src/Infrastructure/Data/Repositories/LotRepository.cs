/*
 * Looks up lots by key, by code or product within one organization, or all of an organization's
 * lots, and saves new or tracked lots through the EF Core context.
 */
using Valdarex.Inventory.Abstractions;
using Valdarex.Inventory.Entities;
using Microsoft.EntityFrameworkCore;

namespace Valdarex.Ui.Core.Infrastructure.Data.Repositories;

/// <summary>
/// Repositorio EF Core para lotes (Lot).
/// </summary>
public class LotRepository : ILotRepository
{
    private readonly ValdarexDbContext _db;

    public LotRepository(ValdarexDbContext db) => _db = db;

    /// <summary>
    /// FindAsync matches the key alone, with no organization check, and returns an already tracked
    /// instance without querying.
    /// </summary>
    public async Task<Lot?> GetByIdAsync(Guid id, CancellationToken ct = default)
        => await _db.Set<Lot>().FindAsync([id], ct);

    public async Task<Lot?> GetByCodeAsync(Guid organizationId, string code, CancellationToken ct = default)
        => await _db.Set<Lot>()
            .FirstOrDefaultAsync(l => l.OrganizationId == organizationId && l.Code == code, ct);

    /// <summary>
    /// No ordering is applied here or in GetAllAsync, so list order is left to the database.
    /// </summary>
    public async Task<IReadOnlyList<Lot>> GetByProductAsync(Guid organizationId, Guid productId, CancellationToken ct = default)
        => await _db.Set<Lot>()
            .Where(l => l.OrganizationId == organizationId && l.ProductId == productId)
            .ToListAsync(ct);

    public async Task<IReadOnlyList<Lot>> GetAllAsync(Guid organizationId, CancellationToken ct = default)
        => await _db.Set<Lot>()
            .Where(l => l.OrganizationId == organizationId)
            .ToListAsync(ct);

    public async Task SaveAsync(Lot lot, CancellationToken ct = default)
    {
        // Detached lots are inserted; tracked ones just have their changes saved.
        if (_db.Entry(lot).State == Microsoft.EntityFrameworkCore.EntityState.Detached)
            _db.Set<Lot>().Add(lot);
        await _db.SaveChangesAsync(ct);
    }
}
