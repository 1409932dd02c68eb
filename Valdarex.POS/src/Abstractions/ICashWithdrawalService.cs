/*
 * Registers, cancels and lists a shift's cash withdrawals and deposits, and reports the cash
 * available in one currency.
 */
using System.Threading;
using System.Threading.Tasks;
using Valdarex.POS.Entities;

namespace Valdarex.POS.Abstractions;

public interface ICashWithdrawalService
{
    /// <summary>
    /// Because deposit defaults to false, a call that leaves it out records a withdrawal.
    /// </summary>
    Task<CashWithdrawal> RegisterAsync(
        Guid shiftId, Guid currencyId, decimal amount,
        decimal appliedRate, string reason, Guid userId, bool deposit = false,
        CancellationToken ct = default);

    Task CancelAsync(Guid withdrawalId, CancellationToken ct = default);

    Task<IReadOnlyList<CashWithdrawal>> GetByShiftAsync(
        Guid shiftId, CancellationToken ct = default);

    Task<decimal> AvailableAsync(
        Guid shiftId, Guid currencyId, CancellationToken ct = default);
}
