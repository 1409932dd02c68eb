/*
 * Works the monthly checklist of fixed costs: it finds months still pending, registers chosen
 * lines for a month, and deletes or stops repeating rows.
 */
namespace Valdarex.POS.Abstractions;

/// <summary>Business logic for attending to the fixed expenses of a month.</summary>
public interface IFixedExpenseService
{
    /// <summary>Monthly patterns pending attention.</summary>
    Task<IReadOnlyList<PendingFixedMonth>> GetPendingAsync(Guid organizationId, DateOnly today, CancellationToken ct = default);

    /// <summary>
    /// Returns a count; today is a parameter, so callers fix the date used.
    /// </summary>
    Task<int> RegisterMonthAsync(Guid organizationId, DateOnly month, IReadOnlyList<FixedMonthLine> lines, DateOnly today, CancellationToken ct = default);

    Task<bool> NeedsStopChoiceAsync(Guid expenseId, CancellationToken ct = default);

    /// <summary>
    /// NeedsStopChoiceAsync tells callers whether to ask for stopSeries first.
    /// </summary>
    Task DeleteAsync(Guid expenseId, bool stopSeries, CancellationToken ct = default);

    Task StopRepeatingAsync(Guid expenseId, CancellationToken ct = default);
}
