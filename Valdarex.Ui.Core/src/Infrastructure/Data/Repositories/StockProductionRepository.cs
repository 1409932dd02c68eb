/*
 * Stores production runs together with new lots and lot movements, cancels runs, and reads them
 * back with their lines loaded.
 */
namespace Valdarex.Ui.Core.Infrastructure.Data.Repositories;

using Valdarex.Inventory.Abstractions;
using Valdarex.Inventory.Entities;
using Valdarex.Inventory.Enums;
using Microsoft.EntityFrameworkCore;

/// <summary>EF Core implementation of <see cref="IStockProductionRepository"/>.</summary>
public class StockProductionRepository : IStockProductionRepository
{
    private readonly ValdarexDbContext _db;

    public StockProductionRepository(ValdarexDbContext db)
    {
        _db = db;
    }

    public async Task AddAsync(StockProduction production, IReadOnlyList<Lot> lots, IReadOnlyList<LotMovement> movements, CancellationToken ct = default)
    {
        // The new lots, the production and its movements are all inserted by the one
        // SaveChangesAsync call below, so the whole run commits or fails as a unit.
        _db.Set<Lot>().AddRange(lots);
        _db.Set<StockProduction>().Add(production);
        _db.Set<LotMovement>().AddRange(movements);
        await _db.SaveChangesAsync(ct);
    }

    public async Task CancelAsync(StockProduction production, IReadOnlyList<LotMovement> movements, CancellationToken ct = default)
    {
        // Update attaches a detached production as modified, while a tracked one keeps its
        // recorded changes. Either way, the cancelling movements are inserted in the same save.
        if (_db.Entry(production).State == EntityState.Detached)
            _db.Set<StockProduction>().Update(production);
        _db.Set<LotMovement>().AddRange(movements);
        await _db.SaveChangesAsync(ct);
    }

    public async Task<StockProduction?> GetByIdAsync(Guid id, CancellationToken ct = default)
    {
        return await _db.Set<StockProduction>()
            .Include(p => p.Lines)
            .FirstOrDefaultAsync(p => p.Id == id, ct);
    }

    public async Task<IReadOnlyList<StockProduction>> GetRecentAsync(Guid organizationId, int take, CancellationToken ct = default)
    {
        // Returns the newest runs first, at most take of them, each with its lines.
        return await _db.Set<StockProduction>()
            .Include(p => p.Lines)
            .Where(p => p.OrganizationId == organizationId)
            .OrderByDescending(p => p.CreatedAt)
            .Take(take)
            .ToListAsync(ct);
    }
}
