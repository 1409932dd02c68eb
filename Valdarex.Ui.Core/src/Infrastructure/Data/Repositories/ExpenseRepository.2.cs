/*
 * Stores and queries expenses for a shift or for an organization's date range. The date range
 * query also filters by category and sorts by a field the caller names. SaveAsync serves for
 * insert and update, and DeleteAsync soft deletes by stamping DeletedAt.
 */
using Valdarex.POS.Abstractions;
using Valdarex.POS.Entities;
using Microsoft.EntityFrameworkCore;

namespace Valdarex.Ui.Core.Infrastructure.Data.Repositories;

public class ExpenseRepository : IExpenseRepository
{
    private readonly ValdarexDbContext _db;

    public ExpenseRepository(ValdarexDbContext db) => _db = db;

    public async Task<Expense?> GetByIdAsync(Guid id, CancellationToken ct = default)
        => await _db.Set<Expense>().FindAsync([id], ct);

    /// <summary>
    /// Newest Date first.
    /// </summary>
    public async Task<IReadOnlyList<Expense>> GetByShiftAsync(Guid shiftId, CancellationToken ct = default)
        => await _db.Set<Expense>()
            .Where(e => e.ShiftId == shiftId)
            .OrderByDescending(e => e.Date)
            .ToListAsync(ct);

    public async Task<IReadOnlyList<Expense>> GetByDateRangeAsync(Guid organizationId, DateTime fromDate, DateTime toDate, Guid? categoryId = null, string? sortBy = null, bool sortDescending = false, CancellationToken ct = default)
    {
        // Only the calendar day of each bound is kept, so both ends are whole days and inclusive.
        // For example, a from value at 18:30 on day 10 and a to value at 09:00 on day 12 match
        // every expense dated day 10 through day 12.
        var firstDay = DateOnly.FromDateTime(fromDate);
        var lastDay = DateOnly.FromDateTime(toDate);
        // Category is loaded with each expense so callers can read it without another query.
        var query = _db.Set<Expense>()
            .Include(e => e.Category)
            .Where(e => e.OrganizationId == organizationId
                     && e.Date >= firstDay
                     && e.Date <= lastDay);

        if (categoryId.HasValue)
            query = query.Where(e => e.CategoryId == categoryId);

        // sortBy is matched case-insensitively. A null or unrecognised value falls back to the
        // newest Date first. sortDescending only affects the three named keys.
        query = (sortBy?.ToLowerInvariant()) switch
        {
            "createdat" => sortDescending ? query.OrderByDescending(e => e.CreatedAt) : query.OrderBy(e => e.CreatedAt),
            "amount"    => sortDescending ? query.OrderByDescending(e => (double)e.Amount) : query.OrderBy(e => (double)e.Amount),
            "description" => sortDescending ? query.OrderByDescending(e => e.Description) : query.OrderBy(e => e.Description),
            _ => query.OrderByDescending(e => e.Date) // default: fecha más reciente primero
        };

        return await query.ToListAsync(ct);
    }

    public async Task SaveAsync(Expense expense, CancellationToken ct = default)
    {
        if (_db.Entry(expense).State == Microsoft.EntityFrameworkCore.EntityState.Detached)
            _db.Set<Expense>().Add(expense);
        await _db.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        // A missing id is a silent no-op.
        var expense = await _db.Set<Expense>().FindAsync([id], ct);
        if (expense is not null)
        {
            expense.DeletedAt = DateTime.UtcNow;
            await _db.SaveChangesAsync(ct);
        }
    }
}
