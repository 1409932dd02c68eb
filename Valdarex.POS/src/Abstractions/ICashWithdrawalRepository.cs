/*
 * Stores cash withdrawals and deposits, and fetches them by id or by the shift they belong to.
 */
using System.Threading;
using System.Threading.Tasks;
using Valdarex.POS.Entities;

namespace Valdarex.POS.Abstractions;

public interface ICashWithdrawalRepository
{
    Task<CashWithdrawal?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task<IReadOnlyList<CashWithdrawal>> GetByShiftAsync(Guid shiftId, CancellationToken ct = default);
    Task SaveAsync(CashWithdrawal withdrawal, CancellationToken ct = default);
}
