/*
 * Reads and writes expense rows. Queries run by single Id, by shift, by organization over dates
 * (as instants or as calendar days), or over the series template rows alone. Bulk insertion skips
 * rows whose Id is already stored. Passing the same batch again therefore adds nothing, and its
 * count reports only new rows. GetExistingIdsAsync lets a caller check the same Ids beforehand.
 */
using Valdarex.POS.Entities;

namespace Valdarex.POS.Abstractions;

public interface IExpenseRepository
{
    /// <summary>
    /// Returns null when no expense row has this Id.
    /// </summary>
    Task<Expense?> GetByIdAsync(Guid id, CancellationToken ct = default);
    ///<summary>Lists expenses in a shift.</summary>
    Task<IReadOnlyList<Expense>> GetByShiftAsync(Guid shiftId, CancellationToken ct = default);
    ///<summary>Lists an organization's expenses between two instants, optionally filtered by their category, optionally sorted by a column.</summary>
    Task<IReadOnlyList<Expense>> GetByDateRangeAsync(Guid organizationId, DateTime fromDate, DateTime toDate, Guid? categoryId = null, string? sortBy = null, bool sortDescending = false, CancellationToken ct = default);
    /// <summary>Expenses applying to a date range (single day allowed).</summary>
    Task<IReadOnlyList<Expense>> GetApplyingAsync(Guid organizationId, DateOnly from, DateOnly to, CancellationToken ct = default);
    /// <summary>Of these Ids, returns the ones an expense row already exists with.</summary>
    Task<IReadOnlySet<Guid>> GetExistingIdsAsync(IReadOnlyCollection<Guid> ids, CancellationToken ct = default);
    /// <summary>Only a series' template rows.</summary>
    Task<IReadOnlyList<Expense>> GetSeriesRowsAsync(Guid organizationId, CancellationToken ct = default);
    /// <summary>
    /// Writes a single expense; AddMissingAsync is the path for a batch that may overlap stored
    /// rows.
    /// </summary>
    Task SaveAsync(Expense expense, CancellationToken ct = default);
    /// <summary>Inserts the expenses which aren't stored already. Returns how many were new.</summary>
    Task<int> AddMissingAsync(IReadOnlyList<Expense> expenses, CancellationToken ct = default);
    Task DeleteAsync(Guid id, CancellationToken ct = default);
}
