/*
 * Reads an organization's job positions, either sorted by name or one at a time by ID, and saves a
 * position by adding it when untracked. The class has no delete method.
 */
using Valdarex.Recipes.Abstractions;
using Valdarex.Recipes.Entities;
using Microsoft.EntityFrameworkCore;

namespace Valdarex.Ui.Core.Infrastructure.Data.Repositories;

/// <summary>
/// EF Core ile <see cref="JobPosition"/> okuma/yazma. Silme/arşivleme yok.
/// </summary>
public class JobPositionRepository : IJobPositionRepository
{
    private readonly ValdarexDbContext _db;

    public JobPositionRepository(ValdarexDbContext db)
    {
        _db = db;
    }

    public async Task<JobPosition?> GetByIdAsync(Guid id, CancellationToken ct = default)
    {
        // Matches on Id alone and returns null when no position has that ID.
        return await _db.Set<JobPosition>().FirstOrDefaultAsync(p => p.Id == id, ct);
    }

    public async Task<IReadOnlyList<JobPosition>> GetAllAsync(Guid organizationId, CancellationToken ct = default)
    {
        return await _db.Set<JobPosition>()
            .Where(p => p.OrganizationId == organizationId)
            .OrderBy(p => p.Name)
            .ToListAsync(ct);
    }

    public async Task SaveAsync(JobPosition position, CancellationToken ct = default)
    {
        // A detached position is added as new; a tracked one is saved through change tracking, and
        // UpdatedAt is stamped in both cases.
        if (_db.Entry(position).State == EntityState.Detached)
        {
            _db.Set<JobPosition>().Add(position);
        }
        position.UpdatedAt = DateTime.UtcNow;
        await _db.SaveChangesAsync(ct);
    }
}
