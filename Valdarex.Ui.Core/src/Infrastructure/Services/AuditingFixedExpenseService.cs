/*
 * Decorates the core fixed-expense service for recurring monthly expenses. Where a series is
 * stopped, it captures the series description before the core call and writes the audit records
 * afterwards. Registering a month looks up the pending month to find the head expense of each
 * series being stopped, then logs one stopped event per series it found. Delete logs the deletion
 * and may add a stopped event. Stop-repeating logs a stopped event keyed by the series id. Pending
 * queries and the stop-choice check pass through.
 */
using System.Globalization;
using Valdarex.Audit;
using Valdarex.Audit.Abstractions;
using Valdarex.POS;
using Valdarex.POS.Abstractions;
using Valdarex.POS.Entities;
using Valdarex.Ui.Core.Localization;

namespace Valdarex.Ui.Core.Infrastructure.Services;

/// <summary>Wraps the core <see cref="FixedExpenseService"/> to add audit events for the fixed-expense form:
/// <list type="bullet">
///   <item><description><c>expense.deleted</c> — an expense of a series was deleted.</description></item>
///   <item><description><c>expense.fixed_stopped</c> — a series was explicitly stopped (via the delete modal,
///     via the stop-checkbox in the register-month flow or via stop-repeating).</description></item>
/// </list>
/// The write happens after the core method returns.</summary>
public class AuditingFixedExpenseService : IFixedExpenseService
{
    private readonly FixedExpenseService _inner;
    private readonly IExpenseRepository _expenseRepo;
    private readonly IAuditLogger _auditLogger;
    private readonly ILocalizationService _loc;

    public AuditingFixedExpenseService(FixedExpenseService inner, IExpenseRepository expenseRepo,
        IAuditLogger auditLogger, ILocalizationService loc)
    {
        _inner = inner;
        _expenseRepo = expenseRepo;
        _auditLogger = auditLogger;
        _loc = loc;
    }

    public Task<IReadOnlyList<PendingFixedMonth>> GetPendingAsync(Guid organizationId, DateOnly today, CancellationToken ct = default)
        => _inner.GetPendingAsync(organizationId, today, ct);

    public async Task<int> RegisterMonthAsync(Guid organizationId, DateOnly month, IReadOnlyList<FixedMonthLine> lines, DateOnly today, CancellationToken ct = default)
    {
        // Pre-capture the descriptions of the series that will be stopped so the audit record can cite
        // them, since they become inactive once this method returns.
        var stoppedDescriptions = new List<(Guid seriesId, string description)>();
        // The extra pending lookup runs only when at least one line asks to stop; otherwise the
        // list stays empty and no stopped events are written.
        if (lines.Any(l => l.StopRepeating))
        {
            // The month is normalized through FixedExpenses.FirstOf so that it can be compared
            // with the Month of each pending entry.
            var firstOf = FixedExpenses.FirstOf(month);
            var pending = await _inner.GetPendingAsync(organizationId, today, ct);
            var pm = pending.FirstOrDefault(p => p.Month == firstOf);
            foreach (var line in lines.Where(l => l.StopRepeating))
            {
                // A stopping line whose series is not among this month's pending lines, or a month
                // that is not pending at all, is skipped silently. For example, with two stopping
                // lines of which only one series is pending, one event is logged.
                var head = pm?.Lines.FirstOrDefault(l => l.Head.FixedSeriesId == line.SeriesId)?.Head;
                if (head is not null)
                    stoppedDescriptions.Add((line.SeriesId, head.Description));
            }
        }

        // If the core throws, none of the captured stops are logged. The count the core returns is
        // passed back unchanged.
        var registered = await _inner.RegisterMonthAsync(organizationId, month, lines, today, ct);

        // One event per stopped series, citing the original description.
        foreach (var (seriesId, description) in stoppedDescriptions)
        {
            // The entity id is the series id, not an expense id, though the entity type is
            // Expense.
            await _auditLogger.LogAsync(
                "expense.fixed_stopped",
                AuditCategory.Data,
                string.Format(CultureInfo.CurrentCulture,
                    _loc.Get("Str_Audit_ExpenseFixedStopped"), description),
                nameof(Expense), seriesId, ct: ct);
        }

        return registered;
    }

    public Task<bool> NeedsStopChoiceAsync(Guid expenseId, CancellationToken ct = default)
        => _inner.NeedsStopChoiceAsync(expenseId, ct);

    public async Task DeleteAsync(Guid expenseId, bool stopSeries, CancellationToken ct = default)
    {
        // IsFixed is copied into a bool before the core call, so wasFixed keeps the value from
        // before the delete.
        var expense = await _expenseRepo.GetByIdAsync(expenseId, ct);
        var wasFixed = expense?.IsFixed ?? false;

        await _inner.DeleteAsync(expenseId, stopSeries, ct);

        // For an unknown id, the core delete still runs, but nothing is logged.
        if (expense is null)
            return;

        await _auditLogger.LogAsync(
            "expense.deleted",
            AuditCategory.Data,
            string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_Audit_ExpenseDeleted"), expense.Description),
            nameof(Expense), expenseId, ct: ct);

        // If stopSeries was requested and the expense was fixed, also log the stop event.
        if (wasFixed && !expense.IsFixed && expense.FixedSeriesId is { } seriesId)
        {
            // This stop event fires only when the expense object read earlier was fixed before the
            // core call, reports IsFixed false after it, and has a FixedSeriesId. The stopSeries
            // argument is not checked directly.
            await _auditLogger.LogAsync(
                "expense.fixed_stopped",
                AuditCategory.Data,
                string.Format(CultureInfo.CurrentCulture,
                    _loc.Get("Str_Audit_ExpenseFixedStopped"), expense.Description),
                nameof(Expense), seriesId, ct: ct);
        }
    }

    public async Task StopRepeatingAsync(Guid expenseId, CancellationToken ct = default)
    {
        // Read before the core stops it, so the audit record can cite the original description.
        var expense = await _expenseRepo.GetByIdAsync(expenseId, ct);

        await _inner.StopRepeatingAsync(expenseId, ct);

        // The stop event is logged whenever the expense that was read has a FixedSeriesId, keyed
        // by that series id. A missing expense or one without a series produces no record.
        if (expense?.FixedSeriesId is { } seriesId)
        {
            await _auditLogger.LogAsync(
                "expense.fixed_stopped",
                AuditCategory.Data,
                string.Format(CultureInfo.CurrentCulture,
                    _loc.Get("Str_Audit_ExpenseFixedStopped"), expense.Description),
                nameof(Expense), seriesId, ct: ct);
        }
    }
}
