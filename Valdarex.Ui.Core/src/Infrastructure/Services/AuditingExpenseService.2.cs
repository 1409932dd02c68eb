/*
 * Wraps the core expense service so that deleting an expense writes an audit line. Creation and
 * category listing pass straight through to the core service. Delete first reads the expense
 * through the repository, then calls the core delete, and logs a localized message with the
 * expense's description only after that call returns.
 */
using Valdarex.Audit;
using Valdarex.Audit.Abstractions;
using Valdarex.POS;
using Valdarex.POS.Abstractions;
using Valdarex.POS.Entities;
using Valdarex.Ui.Core.Localization;

namespace Valdarex.Ui.Core.Infrastructure.Services;

public class AuditingExpenseService : IExpenseService
{
    private readonly ExpenseService _inner;
    private readonly IExpenseRepository _expenseRepo;
    private readonly IAuditLogger _auditLogger;
    private readonly ILocalizationService _loc;

    public AuditingExpenseService(
        ExpenseService inner,
        IExpenseRepository expenseRepo,
        IAuditLogger auditLogger,
        ILocalizationService loc)
    {
        _inner = inner;
        _expenseRepo = expenseRepo;
        _auditLogger = auditLogger;
        _loc = loc;
    }

    public Task<Expense> CreateAsync(Expense expense, CancellationToken ct = default)
        => _inner.CreateAsync(expense, ct);

    // Deleting an expense leaves an audit line; the expense is read first so its
    // description can still be quoted once it is gone.
    public async Task DeleteAsync(Guid expenseId, CancellationToken ct = default)
    {
        Expense? expense = await _expenseRepo.GetByIdAsync(expenseId, ct);
        await _inner.DeleteAsync(expenseId, ct);
        // If the id matched no expense, the core delete still runs but no audit line is written.
        if (expense is not null)
        {
            // Logging comes after the core delete has returned, so a delete that throws leaves no
            // audit line.
            await _auditLogger.LogAsync(
                "expense.deleted",
                AuditCategory.Data,
                string.Format(System.Globalization.CultureInfo.CurrentCulture,
                              _loc.Get("Str_Audit_ExpenseDeleted"),
                              expense.Description),
                entityType: "Expense",
                entityId: expenseId,
                ct: ct);
        }
    }

    public Task<IReadOnlyList<ExpenseCategory>> GetCategoriesAsync(
        Guid organizationId, CancellationToken ct = default)
        => _inner.GetCategoriesAsync(organizationId, ct);
}
