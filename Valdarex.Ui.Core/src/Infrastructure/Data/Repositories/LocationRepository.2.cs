/*
 * Loads and stores Location entities through the injected EF Core context: lookup by id, a
 * per-organization list ordered by Kind and then Name, and a save that inserts new entities.
 */
using Microsoft.EntityFrameworkCore;
using Valdarex.Inventory.Abstractions;
using Valdarex.Inventory.Entities;

namespace Valdarex.Ui.Core.Infrastructure.Data.Repositories;

public class LocationRepository : ILocationRepository
{
    private readonly ValdarexDbContext _db;
    public LocationRepository(ValdarexDbContext db) { _db = db; }

    public async Task<Location?> GetByIdAsync(Guid id, CancellationToken ct = default) =>
        await _db.Set<Location>().FirstOrDefaultAsync(l => l.Id == id, ct);

    public async Task<IReadOnlyList<Location>> GetAllAsync(Guid organizationId, CancellationToken ct = default) =>
        await _db.Set<Location>().Where(l => l.OrganizationId == organizationId)
            .OrderBy(l => l.Kind).ThenBy(l => l.Name).ToListAsync(ct);

    public async Task SaveAsync(Location location, CancellationToken ct = default)
    {
        // Only a detached instance is added; one this context already tracks is written from its
        // tracked changes, so saving it again does not insert it a second time.
        if (_db.Entry(location).State == EntityState.Detached)
            _db.Set<Location>().Add(location);
        await _db.SaveChangesAsync(ct);
    }
}
