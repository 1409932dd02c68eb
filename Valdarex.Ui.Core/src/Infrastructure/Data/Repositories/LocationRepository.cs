/*
 * Reads and saves stock locations through the shared ValdarexDbContext, either one by id or as one
 * organization's list.
 */
namespace Valdarex.Ui.Core.Infrastructure.Data.Repositories;

using Microsoft.EntityFrameworkCore;
using Valdarex.Inventory.Abstractions;
using Valdarex.Inventory.Entities;

/// <summary>EF Core implementation of <see cref="ILocationRepository"/>.</summary>
public class LocationRepository : ILocationRepository
{
    private readonly ValdarexDbContext _db;

    public LocationRepository(ValdarexDbContext db)
    {
        _db = db;
    }

    public async Task<Location?> GetByIdAsync(Guid id, CancellationToken ct = default)
    {
        return await _db.Set<Location>()
            .FirstOrDefaultAsync(l => l.Id == id, ct);
    }

    public async Task<IReadOnlyList<Location>> GetAllAsync(Guid organizationId, CancellationToken ct = default)
    {
        // Locations are grouped by Kind, and Name orders them within each kind.
        return await _db.Set<Location>()
            .Where(l => l.OrganizationId == organizationId)
            .OrderBy(l => l.Kind)
            .ThenBy(l => l.Name)
            .ToListAsync(ct);
    }

    public async Task SaveAsync(Location location, CancellationToken ct = default)
    {
        // A detached location is added as a new row. A location this context already tracks needs
        // no call, because SaveChangesAsync writes its pending edits.
        if (_db.Entry(location).State == EntityState.Detached)
        {
            _db.Set<Location>().Add(location);
        }
        await _db.SaveChangesAsync(ct);
    }
}
