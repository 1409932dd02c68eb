/*
 * Loads, lists, saves and soft-deletes Category entities through the shared EF Core context, with
 * lists limited to one organization and sorted by Name.
 */
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Microsoft.EntityFrameworkCore;

namespace Valdarex.Ui.Core.Infrastructure.Data.Repositories;

/// <summary>
/// Implementación EF Core del repositorio de categorías.
/// </summary>
public class CategoryRepository : ICategoryRepository
{
    private readonly ValdarexDbContext _db;

    public CategoryRepository(ValdarexDbContext db)
    {
        _db = db;
    }

    public async Task<Category?> GetByIdAsync(Guid id, CancellationToken ct = default)
    {
        return await _db.Set<Category>()
            .FirstOrDefaultAsync(c => c.Id == id, ct);
    }

    public async Task<IReadOnlyList<Category>> GetAllAsync(
        Guid organizationId,
        bool includeInactive = false,
        CancellationToken ct = default)
    {
        var query = _db.Set<Category>()
            .Where(c => c.OrganizationId == organizationId);

        // Inactive categories are dropped only when includeInactive is false, so the default call
        // returns just the organization's active ones.
        if (!includeInactive)
        {
            query = query.Where(c => c.Active);
        }

        return await query
            .OrderBy(c => c.Name)
            .ToListAsync(ct);
    }

    public async Task SaveAsync(Category category, CancellationToken ct = default)
    {
        // An untracked category is treated as new and inserted; a tracked one needs no call,
        // because the change tracker already holds its edits.
        if (_db.Entry(category).State == EntityState.Detached)
        {
            _db.Set<Category>().Add(category);
        }

        await _db.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        // Soft delete: mark as deleted
        var category = await _db.Set<Category>().FindAsync([id], ct);
        if (category != null)
        {
            // The row stays in the table with DeletedAt set to the current UTC time; when the id
            // is not found, nothing is saved.
            category.DeletedAt = DateTime.UtcNow;
            await _db.SaveChangesAsync(ct);
        }
    }
}
