/*
 * Stores an organization's expense categories. They are fetched by Id, or listed with inactive
 * ones only when includeInactive is true.
 */
using Valdarex.POS.Entities;

namespace Valdarex.POS.Abstractions;

public interface IExpenseCategoryRepository
{
    /// <summary>
    /// Null when no category has this Id.
    /// </summary>
    Task<ExpenseCategory?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task<IReadOnlyList<ExpenseCategory>> GetAllAsync(Guid organizationId, bool includeInactive = false, CancellationToken ct = default);
    Task SaveAsync(ExpenseCategory category, CancellationToken ct = default);
    Task DeleteAsync(Guid id, CancellationToken ct = default);
}
