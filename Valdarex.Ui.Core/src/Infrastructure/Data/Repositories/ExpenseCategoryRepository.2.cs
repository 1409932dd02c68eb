/*
 * Manages expense categories per organization with the same list and save pattern as the other
 * repositories. DeleteAsync is a soft delete that stamps DeletedAt and keeps the row.
 */
using Valdarex.POS.Abstractions;
using Valdarex.POS.Entities;
using Microsoft.EntityFrameworkCore;

namespace Valdarex.Ui.Core.Infrastructure.Data.Repositories;

public class ExpenseCategoryRepository : IExpenseCategoryRepository
{
    private readonly ValdarexDbContext _db;

    public ExpenseCategoryRepository(ValdarexDbContext db) => _db = db;

    public async Task<ExpenseCategory?> GetByIdAsync(Guid id, CancellationToken ct = default)
        => await _db.Set<ExpenseCategory>().FindAsync([id], ct);

    public async Task<IReadOnlyList<ExpenseCategory>> GetAllAsync(Guid organizationId, bool includeInactive = false, CancellationToken ct = default)
    {
        var query = _db.Set<ExpenseCategory>().Where(c => c.OrganizationId == organizationId);
        // Inactive categories are excluded by default. The result is ordered by Name.
        if (!includeInactive) query = query.Where(c => c.Active);
        return await query.OrderBy(c => c.Name).ToListAsync(ct);
    }

    public async Task SaveAsync(ExpenseCategory category, CancellationToken ct = default)
    {
        // Detached means new, so it is added. A tracked category is just committed with its
        // pending edits.
        if (_db.Entry(category).State == Microsoft.EntityFrameworkCore.EntityState.Detached)
            _db.Set<ExpenseCategory>().Add(category);
        await _db.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        // FindAsync checks the change tracker before it queries.
        var category = await _db.Set<ExpenseCategory>().FindAsync([id], ct);
        // An unknown id does nothing and does not throw.
        if (category is not null)
        {
            // The deletion time is stored in UTC.
            category.DeletedAt = DateTime.UtcNow;
            await _db.SaveChangesAsync(ct);
        }
    }
}
