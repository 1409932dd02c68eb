/*
 * Stores write-offs with their lot movements, cancels them by saving the write-off's changes
 * alongside further movements, and queries an organization's write-offs newest first, either the
 * latest few or those created in a time window. Every read includes the Lines collection.
 */
using Microsoft.EntityFrameworkCore;
using Valdarex.Inventory.Abstractions;
using Valdarex.Inventory.Entities;

namespace Valdarex.Ui.Core.Infrastructure.Data.Repositories;

public class StockWriteOffRepository : IStockWriteOffRepository
{
    private readonly ValdarexDbContext _db;
    public StockWriteOffRepository(ValdarexDbContext db) { _db = db; }

    public async Task AddAsync(StockWriteOff writeOff, IReadOnlyList<LotMovement> movements,
        CancellationToken ct = default)
    {
        _db.Set<StockWriteOff>().Add(writeOff);
        _db.Set<LotMovement>().AddRange(movements);
        await _db.SaveChangesAsync(ct);
    }

    public async Task CancelAsync(StockWriteOff writeOff, IReadOnlyList<LotMovement> movements,
        CancellationToken ct = default)
    {
        // A detached write-off is attached with Update, which marks it modified so all its columns
        // are written; a tracked one already carries its changes. Either way, the given movements
        // go out in the same save.
        if (_db.Entry(writeOff).State == EntityState.Detached)
            _db.Set<StockWriteOff>().Update(writeOff);
        _db.Set<LotMovement>().AddRange(movements);
        await _db.SaveChangesAsync(ct);
    }

    public async Task<StockWriteOff?> GetByIdAsync(Guid id, CancellationToken ct = default) =>
        await _db.Set<StockWriteOff>().Include(w => w.Lines)
            .FirstOrDefaultAsync(w => w.Id == id, ct);

    public async Task<IReadOnlyList<StockWriteOff>> GetRecentAsync(Guid organizationId, int take,
        CancellationToken ct = default) =>
        await _db.Set<StockWriteOff>().Include(w => w.Lines)
            .Where(w => w.OrganizationId == organizationId)
            .OrderByDescending(w => w.CreatedAt)
            .Take(take).ToListAsync(ct);

    /// <summary>
    /// The window is half-open: a write-off created exactly at toUtc is excluded, so adjacent
    /// ranges that share a boundary count it once.
    /// </summary>
    public async Task<IReadOnlyList<StockWriteOff>> GetRangeAsync(Guid organizationId,
        DateTime fromUtc, DateTime toUtc, CancellationToken ct = default) =>
        await _db.Set<StockWriteOff>().Include(w => w.Lines)
            .Where(w => w.OrganizationId == organizationId &&
                        w.CreatedAt >= fromUtc && w.CreatedAt < toUtc)
            .OrderByDescending(w => w.CreatedAt)
            .ToListAsync(ct);
}
