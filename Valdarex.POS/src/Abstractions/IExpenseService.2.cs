using Valdarex.POS.Entities;

namespace Valdarex.POS.Abstractions;

public interface IExpenseService
{
    Task<Expense> CreateAsync(Expense expense, CancellationToken ct = default);
    Task DeleteAsync(Guid expenseId, CancellationToken ct = default);
    Task<IReadOnlyList<ExpenseCategory>> GetCategoriesAsync(Guid organizationId, CancellationToken ct = default);
}
