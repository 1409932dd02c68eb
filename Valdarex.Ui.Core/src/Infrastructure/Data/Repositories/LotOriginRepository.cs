/*
 * Reads and stores LotOrigin records through the injected ValdarexDbContext. It looks one up by
 * lot id, lists those for a package item id, and inserts a new one with an immediate save.
 */
using Valdarex.Purchasing.Abstractions;
using Valdarex.Purchasing.Entities;
using Microsoft.EntityFrameworkCore;

namespace Valdarex.Ui.Core.Infrastructure.Data.Repositories;

public class LotOriginRepository : ILotOriginRepository
{
    private readonly ValdarexDbContext _db;
    public LotOriginRepository(ValdarexDbContext db) => _db = db;

    public async Task<LotOrigin?> GetByLotIdAsync(Guid lotId, CancellationToken ct = default) =>
        await _db.Set<LotOrigin>()
            .FirstOrDefaultAsync(o => o.LotId == lotId, ct);

    public async Task<IReadOnlyList<LotOrigin>> GetByPackageItemAsync(
        Guid packageItemId, CancellationToken ct = default) =>
        await _db.Set<LotOrigin>()
            .Where(o => o.PackageItemId == packageItemId)
            .ToListAsync(ct);

    /// <summary>
    /// SaveChangesAsync commits everything the shared context is tracking, so other pending changes
    /// made through the same context are written in this call too.
    /// </summary>
    public async Task AddAsync(LotOrigin origin, CancellationToken ct = default)
    {
        _db.Set<LotOrigin>().Add(origin);
        await _db.SaveChangesAsync(ct);
    }
}
