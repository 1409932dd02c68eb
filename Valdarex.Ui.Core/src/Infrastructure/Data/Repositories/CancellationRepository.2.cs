/*
 * Reads and writes cancellations through the shared EF Core context. SaveAsync inserts one and
 * commits at once, and GetBySaleIdAsync finds the one tied to a sale.
 */
using Valdarex.POS.Abstractions;
using Valdarex.POS.Entities;
using Microsoft.EntityFrameworkCore;

namespace Valdarex.Ui.Core.Infrastructure.Data.Repositories;

public class CancellationRepository : ICancellationRepository
{
    private readonly ValdarexDbContext _db;

    public CancellationRepository(ValdarexDbContext db) => _db = db;

    public async Task SaveAsync(Cancellation cancellation, CancellationToken ct = default)
    {
        _db.Set<Cancellation>().Add(cancellation);
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Returns an untracked entity, so a later SaveChangesAsync ignores edits to it. With no match
    /// it returns null.
    /// </summary>
    public async Task<Cancellation?> GetBySaleIdAsync(Guid saleId, CancellationToken ct = default)
        => await _db.Set<Cancellation>()
            .AsNoTracking()
            .FirstOrDefaultAsync(c => c.SaleId == saleId, ct);
}
