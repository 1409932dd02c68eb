/*
 * Persists stock counts together with their lot movements and reads them back with their lines
 * loaded.
 */
using Microsoft.EntityFrameworkCore;
using Valdarex.Inventory.Abstractions;
using Valdarex.Inventory.Entities;

namespace Valdarex.Ui.Core.Infrastructure.Data.Repositories;

public class StockCountRepository : IStockCountRepository
{
    private readonly ValdarexDbContext _db;
    public StockCountRepository(ValdarexDbContext db) { _db = db; }

    public async Task AddAsync(StockCount count, IReadOnlyList<LotMovement> movements,
        CancellationToken ct = default)
    {
        // Count and movements are only staged here and then written by the single SaveChangesAsync
        // call below, so both go out in the same save.
        _db.Set<StockCount>().Add(count);
        _db.Set<LotMovement>().AddRange(movements);
        await _db.SaveChangesAsync(ct);
    }

    public async Task<StockCount?> GetByIdAsync(Guid id, CancellationToken ct = default) =>
        await _db.Set<StockCount>().Include(c => c.Lines)
            .FirstOrDefaultAsync(c => c.Id == id, ct);

    /// <summary>
    /// Ordering by CreatedAt descending before Take returns the newest counts: take = 5 gives the
    /// five most recent, each with its Lines.
    /// </summary>
    public async Task<IReadOnlyList<StockCount>> GetRecentAsync(Guid organizationId, int take,
        CancellationToken ct = default) =>
        await _db.Set<StockCount>().Include(c => c.Lines)
            .Where(c => c.OrganizationId == organizationId)
            .OrderByDescending(c => c.CreatedAt)
            .Take(take).ToListAsync(ct);
}
