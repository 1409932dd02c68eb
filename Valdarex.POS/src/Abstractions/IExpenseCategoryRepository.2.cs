using Valdarex.POS.Entities;

namespace Valdarex.POS.Abstractions;

public interface IExpenseCategoryRepository
{
    Task<ExpenseCategory?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task<IReadOnlyList<ExpenseCategory>> GetAllAsync(Guid organizationId, bool includeInactive = false, CancellationToken ct = default);
    Task SaveAsync(ExpenseCategory category, CancellationToken ct = default);
    Task DeleteAsync(Guid id, CancellationToken ct = default);
}
