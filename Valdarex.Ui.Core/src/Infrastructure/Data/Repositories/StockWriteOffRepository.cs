/*
 * Stores write-offs with their lot movements, cancels them, and reads them back with lines loaded:
 * by id, as an organization's latest ones, or within a time range. Cancelling only adds movements,
 * which it saves together with the write-off's changed state.
 */
namespace Valdarex.Ui.Core.Infrastructure.Data.Repositories;

using Valdarex.Inventory.Abstractions;
using Valdarex.Inventory.Entities;
using Valdarex.Inventory.Enums;
using Microsoft.EntityFrameworkCore;

/// <summary>EF Core implementation of <see cref="IStockWriteOffRepository"/>.</summary>
public class StockWriteOffRepository : IStockWriteOffRepository
{
    private readonly ValdarexDbContext _db;

    public StockWriteOffRepository(ValdarexDbContext db)
    {
        _db = db;
    }

    public async Task AddAsync(StockWriteOff writeOff, IReadOnlyList<LotMovement> movements, CancellationToken ct = default)
    {
        _db.Set<StockWriteOff>().Add(writeOff);
        _db.Set<LotMovement>().AddRange(movements);
        await _db.SaveChangesAsync(ct);
    }

    public async Task CancelAsync(StockWriteOff writeOff, IReadOnlyList<LotMovement> movements, CancellationToken ct = default)
    {
        // A write-off loaded by this context is already tracked, and its edits are saved as they
        // are. Update attaches a detached one as modified, so its current values are written.
        if (_db.Entry(writeOff).State == EntityState.Detached)
            _db.Set<StockWriteOff>().Update(writeOff);
        // The write-off update and the new movements share one SaveChangesAsync call and commit
        // together.
        _db.Set<LotMovement>().AddRange(movements);
        await _db.SaveChangesAsync(ct);
    }

    public async Task<StockWriteOff?> GetByIdAsync(Guid id, CancellationToken ct = default)
    {
        return await _db.Set<StockWriteOff>()
            .Include(w => w.Lines)
            .FirstOrDefaultAsync(w => w.Id == id, ct);
    }

    public async Task<IReadOnlyList<StockWriteOff>> GetRecentAsync(Guid organizationId, int take, CancellationToken ct = default)
    {
        return await _db.Set<StockWriteOff>()
            .Include(w => w.Lines)
            .Where(w => w.OrganizationId == organizationId)
            .OrderByDescending(w => w.CreatedAt)
            .Take(take)
            .ToListAsync(ct);
    }

    public async Task<IReadOnlyList<StockWriteOff>> GetRangeAsync(
        Guid organizationId, DateTime fromUtc, DateTime toUtc, CancellationToken ct = default)
    {
        // The range is half-open: a write-off created exactly at fromUtc is included and one at
        // toUtc is not, so back-to-back ranges never return a row twice.
        return await _db.Set<StockWriteOff>()
            .Include(w => w.Lines)
            .Where(w => w.OrganizationId == organizationId
                     && w.CreatedAt >= fromUtc
                     && w.CreatedAt < toUtc)
            .OrderByDescending(w => w.CreatedAt)
            .ToListAsync(ct);
    }
}
