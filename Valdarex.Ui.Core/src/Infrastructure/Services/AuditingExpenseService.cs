/*
 * Decorates the core expense service, adding audit records to update and delete while creation and
 * category listing pass through. Each audited method reads the expense through the repository
 * before calling the core, so the record can use values from before the change, and it logs only
 * after the core call returns.
 */
using System.Globalization;
using Valdarex.Audit;
using Valdarex.Audit.Abstractions;
using Valdarex.POS;
using Valdarex.POS.Abstractions;
using Valdarex.POS.Entities;
using Valdarex.Ui.Core.Localization;

namespace Valdarex.Ui.Core.Infrastructure.Services;

/// <summary>Wraps the core <see cref="ExpenseService"/> to add audit trail on update and delete.
/// Creation and reads delegate directly to the core service.</summary>
public class AuditingExpenseService : IExpenseService
{
    private readonly ExpenseService _inner;
    private readonly IExpenseRepository _expenseRepo;
    private readonly IAuditLogger _auditLogger;
    private readonly ILocalizationService _loc;

    public AuditingExpenseService(ExpenseService inner, IExpenseRepository expenseRepo,
        IAuditLogger auditLogger, ILocalizationService loc)
    {
        _inner = inner;
        _expenseRepo = expenseRepo;
        _auditLogger = auditLogger;
        _loc = loc;
    }

    public Task<Expense> CreateAsync(Expense expense, CancellationToken ct = default)
        => _inner.CreateAsync(expense, ct);

    public async Task<Expense> UpdateAsync(Guid expenseId, string description, Guid categoryId, decimal amount, CancellationToken ct = default)
    {
        // A missing expense is not an error here: previous is null and previousAmount stays null,
        // and the core call below decides what happens.
        var previous = await _expenseRepo.GetByIdAsync(expenseId, ct);
        var previousAmount = previous?.Amount;

        // When no prior row was found, the before amount in the record falls back to saved.Amount,
        // so an update to 50 reads as 50 to 50 rather than leaving the value empty.
        var saved = await _inner.UpdateAsync(expenseId, description, categoryId, amount, ct);

        // Audit: before/after amount
        await _auditLogger.LogAsync(
            "expense.updated",
            AuditCategory.Data,
            string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_Audit_ExpenseUpdated"),
                saved.Description, previousAmount ?? saved.Amount, saved.Amount),
            nameof(Expense), expenseId, ct: ct);

        return saved;
    }

    public async Task DeleteAsync(Guid expenseId, CancellationToken ct = default)
    {
        // The read has to come before the core delete because the description is gone afterwards.
        var expense = await _expenseRepo.GetByIdAsync(expenseId, ct);

        await _inner.DeleteAsync(expenseId, ct);

        // When the id matched nothing, the core delete still runs, but no audit record is written.
        if (expense is not null)
        {
            await _auditLogger.LogAsync(
                "expense.deleted",
                AuditCategory.Data,
                string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_Audit_ExpenseDeleted"), expense.Description),
                nameof(Expense), expenseId, ct: ct);
        }
    }

    public Task<IReadOnlyList<ExpenseCategory>> GetCategoriesAsync(Guid organizationId, CancellationToken ct = default)
        => _inner.GetCategoriesAsync(organizationId, ct);
}
