/*
 * Records stock transfers and their lot movements in one save and reads transfers back with their
 * lines, either singly by id or as an organization's most recent.
 */
using Microsoft.EntityFrameworkCore;
using Valdarex.Inventory.Abstractions;
using Valdarex.Inventory.Entities;

namespace Valdarex.Ui.Core.Infrastructure.Data.Repositories;

public class StockTransferRepository : IStockTransferRepository
{
    private readonly ValdarexDbContext _db;
    public StockTransferRepository(ValdarexDbContext db) { _db = db; }

    public async Task AddAsync(StockTransfer transfer, IReadOnlyList<LotMovement> movements,
        CancellationToken ct = default)
    {
        // Both adds only stage the rows; nothing reaches the database until the SaveChangesAsync
        // below, which writes transfer and movements together.
        _db.Set<StockTransfer>().Add(transfer);
        _db.Set<LotMovement>().AddRange(movements);
        await _db.SaveChangesAsync(ct);
    }

    public async Task<StockTransfer?> GetByIdAsync(Guid id, CancellationToken ct = default) =>
        await _db.Set<StockTransfer>().Include(t => t.Lines)
            .FirstOrDefaultAsync(t => t.Id == id, ct);

    /// <summary>
    /// Returns at most take transfers, newest CreatedAt first.
    /// </summary>
    public async Task<IReadOnlyList<StockTransfer>> GetRecentAsync(Guid organizationId, int take,
        CancellationToken ct = default) =>
        await _db.Set<StockTransfer>().Include(t => t.Lines)
            .Where(t => t.OrganizationId == organizationId)
            .OrderByDescending(t => t.CreatedAt)
            .Take(take).ToListAsync(ct);
}
