/*
 * Keeps an organization's expense categories through the shared ValdarexDbContext. It lists them by
 * name, hides inactive ones unless asked, saves them and soft-deletes them.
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
        => await _db.Set<ExpenseCategory>().FindAsync(new object[] { id }, ct);

    public async Task<IReadOnlyList<ExpenseCategory>> GetAllAsync(Guid organizationId, bool includeInactive = false, CancellationToken ct = default)
    {
        var query = _db.Set<ExpenseCategory>()
            .Where(c => c.OrganizationId == organizationId);
            
        // includeInactive lifts only the Active filter; the organization filter always applies.
        if (!includeInactive)
            query = query.Where(c => c.Active);
            
        return await query
            .OrderBy(c => c.Name)
            .ToListAsync(ct);
    }

    public async Task SaveAsync(ExpenseCategory category, CancellationToken ct = default)
    {
        // A detached category is always inserted as new. A tracked one only has its edits saved.
        if (_db.Entry(category).State == EntityState.Detached)
            _db.Set<ExpenseCategory>().Add(category);

        await _db.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        // Marks DeletedAt in UTC instead of removing the row, and an unknown Id is ignored.
        var category = await _db.Set<ExpenseCategory>().FindAsync(new object[] { id }, ct);
        if (category is not null)
        {
            category.DeletedAt = DateTime.UtcNow;
            await _db.SaveChangesAsync(ct);
        }
    }
}
