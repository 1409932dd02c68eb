/*
 * Reads and writes Expense rows through one shared ValdarexDbContext, so each save also commits
 * anything else that context tracks. Queries cover a shift, an organization's day range with an
 * optional category and sort, and the expenses that apply to a span. AddMissingAsync relies on
 * GetExistingIdsAsync, which also sees soft-deleted rows, so it inserts only Ids that were never
 * stored.
 */
using Valdarex.POS.Abstractions;
using Valdarex.POS.Entities;
using Valdarex.POS.Enums;
using Microsoft.EntityFrameworkCore;

namespace Valdarex.Ui.Core.Infrastructure.Data.Repositories;

public class ExpenseRepository : IExpenseRepository
{
    private readonly ValdarexDbContext _db;

    public ExpenseRepository(ValdarexDbContext db) => _db = db;

    public async Task<Expense?> GetByIdAsync(Guid id, CancellationToken ct = default)
        => await _db.Set<Expense>().FindAsync(new object[] { id }, ct);

    // ── Caja ──

    public async Task<IReadOnlyList<Expense>> GetByShiftAsync(Guid shiftId, CancellationToken ct = default)
        => await _db.Set<Expense>()
            .Where(e => e.ShiftId == shiftId)
            .OrderByDescending(e => e.Date)
            .ToListAsync(ct);

    // ── Consultas de gasto ──

    public async Task<IReadOnlyList<Expense>> GetByDateRangeAsync(Guid organizationId, DateTime fromDate, DateTime toDate, Guid? categoryId = null, string? sortBy = null, bool sortDescending = false, CancellationToken ct = default)
    {
        // Only the calendar day of each bound is kept and both ends are inclusive, so a toDate at
        // midnight still covers that whole last day.
        var firstDay = DateOnly.FromDateTime(fromDate);
        var lastDay = DateOnly.FromDateTime(toDate);

        var query = _db.Set<Expense>()
            .Include(e => e.Category)
            .Where(e => e.OrganizationId == organizationId
                        && e.Date >= firstDay && e.Date <= lastDay);

        if (categoryId.HasValue)
            query = query.Where(e => e.CategoryId == categoryId.Value);

        // El orden se aplica en la BD sobre todas las filas del rango.
        IOrderedQueryable<Expense> ordered = sortBy switch
        {
            "createdAt" => sortDescending ? query.OrderByDescending(e => e.CreatedAt) : query.OrderBy(e => e.CreatedAt),
            "amount" => sortDescending ? query.OrderByDescending(e => (double)e.Amount) : query.OrderBy(e => (double)e.Amount),
            "description" => sortDescending ? query.OrderByDescending(e => e.Description) : query.OrderBy(e => e.Description),
            _ => query.OrderByDescending(e => e.Date),
        };

        // The sort keys above must match exactly. Null or any other key falls back to Date, newest
        // first, and ignores sortDescending. Amount is cast to double so that SQLite, which lacks
        // a decimal type, can order it in SQL.
        return await ordered.ToListAsync(ct);
    }

    public async Task<IReadOnlyList<Expense>> GetApplyingAsync(Guid organizationId, DateOnly from, DateOnly to, CancellationToken ct = default)
    {
        // Monthly expenses count from the first of from's month. With from on day 15, a Month
        // expense dated day 3 of that month is included, but a Day expense on day 3 is not.
        var firstOfMonth = new DateOnly(from.Year, from.Month, 1);
        return await _db.Set<Expense>()
            .Include(e => e.Category)
            .Where(e => e.OrganizationId == organizationId
                && ((e.Period == ExpensePeriod.Day && e.Date >= from && e.Date <= to)
                 || (e.Period == ExpensePeriod.Month && e.Date >= firstOfMonth && e.Date <= to)))
            .OrderByDescending(e => e.Date)
            .ThenByDescending(e => e.CreatedAt)
            .ToListAsync(ct);
    }

    public async Task<IReadOnlySet<Guid>> GetExistingIdsAsync(IReadOnlyCollection<Guid> ids, CancellationToken ct = default)
    {
        if (ids.Count == 0)
            return new HashSet<Guid>();

        // Incluye filas borradas (IgnoreQueryFilters): el Id único no distingue activas de
        // borradas, así que para decidir si insertar hay que saber si el Id ya existe.
        return (await _db.Set<Expense>().IgnoreQueryFilters(["SoftDelete"])
            .Where(e => ids.Contains(e.Id))
            .Select(e => e.Id)
            .ToListAsync(ct))
            .ToHashSet();
    }

    public async Task<IReadOnlyList<Expense>> GetSeriesRowsAsync(Guid organizationId, CancellationToken ct = default)
        => await _db.Set<Expense>().IgnoreQueryFilters(["SoftDelete"])
            .Include(e => e.Category)
            .Where(e => e.OrganizationId == organizationId && e.FixedSeriesId != null)
            .ToListAsync(ct);

    /// <summary>
    /// A detached entity is always inserted as new. A tracked one only has its changes saved.
    /// </summary>
    public async Task SaveAsync(Expense expense, CancellationToken ct = default)
    {
        if (_db.Entry(expense).State == EntityState.Detached)
            _db.Set<Expense>().Add(expense);

        await _db.SaveChangesAsync(ct);
    }

    public async Task<int> AddMissingAsync(IReadOnlyList<Expense> expenses, CancellationToken ct = default)
    {
        // Returns how many rows were inserted. For example, a batch of five with two Ids already
        // stored, deleted or not, inserts three and returns 3. An empty batch returns 0 without
        // saving.
        var existing = await GetExistingIdsAsync(expenses.Select(e => e.Id).ToList(), ct);
        var fresh = expenses.Where(e => !existing.Contains(e.Id)).ToList();
        if (fresh.Count == 0)
            return 0;

        _db.Set<Expense>().AddRange(fresh);
        // Only exceptions that UniqueViolation.Is accepts are retried. Because SaveChangesAsync
        // runs in one transaction, the failed save stored none of the batch.
        try
        {
            await _db.SaveChangesAsync(ct);
            return fresh.Count;
        }
        catch (DbUpdateException ex) when (UniqueViolation.Is(ex))
        {
            // Otra escritura se adelantó entre la verificación y el guardado: reconcilia y
            // reintenta solo con las que siguen faltando.
            foreach (var e in fresh)
                _db.Entry(e).State = EntityState.Detached;

            // The rows were detached above so this recheck can re-add only the Ids still missing.
            // A second violation is not caught and propagates.
            var again = await GetExistingIdsAsync(fresh.Select(e => e.Id).ToList(), ct);
            var rest = fresh.Where(e => !again.Contains(e.Id)).ToList();
            if (rest.Count == 0)
                return 0;

            _db.Set<Expense>().AddRange(rest);
            await _db.SaveChangesAsync(ct);
            return rest.Count;
        }
    }

    /// <summary>
    /// Only stamps DeletedAt in UTC, and an unknown Id does nothing.
    /// </summary>
    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        var expense = await _db.Set<Expense>().FindAsync(new object[] { id }, ct);
        if (expense is not null)
        {
            expense.DeletedAt = DateTime.UtcNow;
            await _db.SaveChangesAsync(ct);
        }
    }
}
