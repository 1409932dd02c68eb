/*
 * Stores expenses, fetches them by id, by shift or by organization and date range, and deletes
 * them by id.
 */
using Valdarex.POS.Entities;

namespace Valdarex.POS.Abstractions;

public interface IExpenseRepository
{
    Task<Expense?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task<IReadOnlyList<Expense>> GetByShiftAsync(Guid shiftId, CancellationToken ct = default);
    /// <summary>
    /// Category filter, sort field and direction are optional, defaulting to null category, null
    /// sortBy and ascending order.
    /// </summary>
    Task<IReadOnlyList<Expense>> GetByDateRangeAsync(Guid organizationId, DateTime fromDate, DateTime toDate,
        Guid? categoryId = null, string? sortBy = null, bool sortDescending = false, CancellationToken ct = default);
    Task SaveAsync(Expense expense, CancellationToken ct = default);
    Task DeleteAsync(Guid id, CancellationToken ct = default);
}
