/*
 * Stores, edits and deletes expenses through the expense and category repositories. What is
 * created or edited passes ExpenseRules first, against the day the clock gives; no organization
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
    private readonly Func<DateOnly> today;

    public ExpenseService(IExpenseRepository expenses, IExpenseCategoryRepository categories, Func<DateOnly> today)
    {
        this.expenses = expenses;
        this.categories = categories;
        this.today = today;
    }

    public async Task<Expense> CreateAsync(Expense expense, CancellationToken ct = default)
    {
        ExpenseRules.ValidateExpense(expense.Description, expense.Amount, expense.CategoryId, expense.Period, expense.Date, today());
        // The caller gets back the same instance it passed in, not a fresh read from the
        // repository.
        await expenses.SaveAsync(expense, ct);
        return expense;
    }

    /// <summary>
    /// Edits description, category and amount in place; the date, currency, rate and recurrence
    /// stay as they were.
    /// </summary>
    public async Task<Expense> UpdateAsync(Guid expenseId, string description, Guid categoryId, decimal amount, CancellationToken ct = default)
    {
        var expense = await expenses.GetByIdAsync(expenseId, ct)
            ?? throw new InvalidOperationException($"Expense {expenseId} not found.");
        ExpenseRules.ValidateExpense(description, amount, categoryId, expense.Period, expense.Date, today());

        expense.Description = description;
        expense.CategoryId = categoryId;
        expense.Amount = amount;
        expense.UpdatedAt = DateTime.UtcNow;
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
