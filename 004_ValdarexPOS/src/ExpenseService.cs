/*
 * Passes straight through to the expense and category repositories. No validation or organization
 * check happens here.
 */
using Valdarex.POS.Abstractions;
using Valdarex.POS.Entities;

namespace Valdarex.POS;

/// <summary>
/// Implementation of <see cref="IExpenseService"/>: persist and delete expenses, resolve the
/// organization's expense categories for the picker.
/// </summary>
public class ExpenseService : IExpenseService
{
    private readonly IExpenseRepository expenses;
    private readonly IExpenseCategoryRepository categories;

    public ExpenseService(IExpenseRepository expenses, IExpenseCategoryRepository categories)
    {
        this.expenses = expenses;
        this.categories = categories;
    }

    public async Task<Expense> CreateAsync(Expense expense, CancellationToken ct = default)
    {
        // The caller gets back the same instance it passed in, not a fresh read from the
        // repository.
        await expenses.SaveAsync(expense, ct);
        return expense;
    }

    public Task DeleteAsync(Guid expenseId, CancellationToken ct = default) => expenses.DeleteAsync(expenseId, ct);

    /// <summary>
    /// Uses the same false argument that CurrentRegister passes when it lists registers. The await
    /// only unwraps the list.
    /// </summary>
    public async Task<IReadOnlyList<ExpenseCategory>> GetCategoriesAsync(Guid organizationId, CancellationToken ct = default)
        => await categories.GetAllAsync(organizationId, false, ct);
}
