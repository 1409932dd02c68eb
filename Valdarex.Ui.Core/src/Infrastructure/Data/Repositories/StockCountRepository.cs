/*
 * Stores stock counts with their lot movements, and reads counts back with their lines loaded,
 * either by id or as an organization's latest counts.
 */
namespace Valdarex.Ui.Core.Infrastructure.Data.Repositories;

using Microsoft.EntityFrameworkCore;
using Valdarex.Inventory.Abstractions;
using Valdarex.Inventory.Entities;

/// <summary>EF Core implementation of <see cref="IStockCountRepository"/>.</summary>
public class StockCountRepository : IStockCountRepository
{
    private readonly ValdarexDbContext _db;

    public StockCountRepository(ValdarexDbContext db)
    {
        _db = db;
    }

    public async Task AddAsync(StockCount count, IReadOnlyList<LotMovement> movements, CancellationToken ct = default)
    {
        // Both inserts go out in the single SaveChangesAsync call below, so the count and its
        // movements succeed or fail together.
        _db.Set<StockCount>().Add(count);
        _db.Set<LotMovement>().AddRange(movements);
        await _db.SaveChangesAsync(ct);
    }

    public async Task<StockCount?> GetByIdAsync(Guid id, CancellationToken ct = default)
    {
        return await _db.Set<StockCount>()
            .Include(c => c.Lines)
            .FirstOrDefaultAsync(c => c.Id == id, ct);
    }

    public async Task<IReadOnlyList<StockCount>> GetRecentAsync(Guid organizationId, int take, CancellationToken ct = default)
    {
        // Take limits the list after filtering and ordering newest first, so a take of 0 yields an
        // empty list.
        return await _db.Set<StockCount>()
            .Include(c => c.Lines)
            .Where(c => c.OrganizationId == organizationId)
            .OrderByDescending(c => c.CreatedAt)
            .Take(take)
            .ToListAsync(ct);
    }
}
