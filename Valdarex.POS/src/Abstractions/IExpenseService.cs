/*
 * Records and deletes expenses, and edits description, category and amount of an existing one in
 * place. It also lists the organization's categories an expense can use.
 */
using Valdarex.POS.Entities;

namespace Valdarex.POS.Abstractions;

///<summary>Business logic for recording expenses.</summary>
public interface IExpenseService
{
    Task<Expense> CreateAsync(Expense expense, CancellationToken ct = default);

    Task DeleteAsync(Guid expenseId, CancellationToken ct = default);

    /// <summary>
    /// Supplies the categories that CreateAsync and UpdateAsync take by Id.
    /// </summary>
    Task<IReadOnlyList<ExpenseCategory>> GetCategoriesAsync(Guid organizationId, CancellationToken ct = default);

    ///<summary>Editar un gasto existente en vez de borrar y crear.</summary>
    Task<Expense> UpdateAsync(Guid expenseId, string description, Guid categoryId, decimal amount, CancellationToken ct = default);
}
