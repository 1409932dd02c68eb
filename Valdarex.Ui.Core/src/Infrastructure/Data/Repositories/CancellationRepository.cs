/*
 * Records sale cancellations and looks one up by its sale.
 */
using Valdarex.POS.Abstractions;
using Valdarex.POS.Entities;
using Microsoft.EntityFrameworkCore;

namespace Valdarex.Ui.Core.Infrastructure.Data.Repositories;

public class CancellationRepository : ICancellationRepository
{
    private readonly ValdarexDbContext _db;

    public CancellationRepository(ValdarexDbContext db) => _db = db;

    /// <summary>
    /// Always calls Add, so the cancellation is inserted, never updated.
    /// </summary>
    public async Task SaveAsync(Cancellation cancellation, CancellationToken ct = default)
    {
        _db.Set<Cancellation>().Add(cancellation);
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Read without tracking, so edits to the result are not saved. If one sale has several rows,
    /// no order decides which one is returned.
    /// </summary>
    public async Task<Cancellation?> GetBySaleIdAsync(Guid saleId, CancellationToken ct = default)
        => await _db.Set<Cancellation>().AsNoTracking()
            .FirstOrDefaultAsync(c => c.SaleId == saleId, ct);
}
