/*
 * Stores stock transfers together with the lot movements they cause, and reads transfers back with
 * their lines loaded, either by id or as an organization's latest ones.
 */
namespace Valdarex.Ui.Core.Infrastructure.Data.Repositories;

using Microsoft.EntityFrameworkCore;
using Valdarex.Inventory.Abstractions;
using Valdarex.Inventory.Entities;

/// <summary>EF Core implementation of <see cref="IStockTransferRepository"/>.</summary>
public class StockTransferRepository : IStockTransferRepository
{
    private readonly ValdarexDbContext _db;

    public StockTransferRepository(ValdarexDbContext db)
    {
        _db = db;
    }

    public async Task AddAsync(StockTransfer transfer, IReadOnlyList<LotMovement> movements, CancellationToken ct = default)
    {
        // The transfer and its movements are queued and then written by one SaveChangesAsync call,
        // so they commit together. Any other changes pending on the same context are written with
        // them.
        _db.Set<StockTransfer>().Add(transfer);
        _db.Set<LotMovement>().AddRange(movements);
        await _db.SaveChangesAsync(ct);
    }

    public async Task<StockTransfer?> GetByIdAsync(Guid id, CancellationToken ct = default)
    {
        return await _db.Set<StockTransfer>()
            .Include(t => t.Lines)
            .FirstOrDefaultAsync(t => t.Id == id, ct);
    }

    public async Task<IReadOnlyList<StockTransfer>> GetRecentAsync(Guid organizationId, int take, CancellationToken ct = default)
    {
        // Returns at most take transfers of the organization, newest CreatedAt first.
        return await _db.Set<StockTransfer>()
            .Include(t => t.Lines)
            .Where(t => t.OrganizationId == organizationId)
            .OrderByDescending(t => t.CreatedAt)
            .Take(take)
            .ToListAsync(ct);
    }
}
