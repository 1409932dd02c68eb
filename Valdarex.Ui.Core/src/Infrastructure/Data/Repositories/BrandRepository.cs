/*
 * Reads and writes Brand entities through the shared EF Core context, and limits list queries to
 * one organization. Lookups return null when nothing matches. SaveAsync inserts or updates
 * depending on whether the context already tracks the instance. Deletion only stamps DeletedAt and
 * leaves the row in place.
 */
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Microsoft.EntityFrameworkCore;

namespace Valdarex.Ui.Core.Infrastructure.Data.Repositories
{
    /// <summary>
    /// Implementación EF Core del repositorio de marcas.
    /// </summary>
    public class BrandRepository : IBrandRepository
    {
        private readonly ValdarexDbContext _db;

        public BrandRepository(ValdarexDbContext db)
        {
            _db = db;
        }

        public async Task<Brand?> GetByIdAsync(Guid id, CancellationToken ct = default)
        {
            return await _db.Set<Brand>()
                .FirstOrDefaultAsync(b => b.Id == id, ct);
        }

        public async Task<IReadOnlyList<Brand>> GetAllAsync(
            Guid organizationId,
            bool includeInactive = false,
            CancellationToken ct = default)
        {
            // Filtering by organization comes first, so the active filter below only narrows that
            // organization's brands.
            var query = _db.Set<Brand>()
                .Where(b => b.OrganizationId == organizationId);

            if (!includeInactive)
            {
                query = query.Where(b => b.Active);
            }

            return await query
                .OrderBy(b => b.Name)
                .ToListAsync(ct);
        }

        public async Task SaveAsync(Brand brand, CancellationToken ct = default)
        {
            // An untracked instance is added and inserted; one already tracked by this context
            // needs no call here, since SaveChangesAsync writes its changed properties.
            if (_db.Entry(brand).State == EntityState.Detached)
            {
                _db.Set<Brand>().Add(brand);
            }

            await _db.SaveChangesAsync(ct);
        }

        public async Task DeleteAsync(Guid id, CancellationToken ct = default)
        {
            // Soft delete: mark as deleted
            var brand = await _db.Set<Brand>().FindAsync([id], ct);
            // FindAsync checks tracked entities before it queries the database; an unknown id
            // saves nothing and raises no error.
            if (brand != null)
            {
                brand.DeletedAt = DateTime.UtcNow;
                await _db.SaveChangesAsync(ct);
            }
        }
    }
}
