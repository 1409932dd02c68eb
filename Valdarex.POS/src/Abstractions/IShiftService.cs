/*
 * Opens a register's shift with its starting cash counts and closes a shift with the cash actually
 * counted. GetCurrentAsync returns the register's shift still in progress, or null.
 */
using Valdarex.POS.Entities;

namespace Valdarex.POS.Abstractions;

public interface IShiftService
{
    Task<Shift> OpenAsync(Guid organizationId, Guid cashRegisterId, Guid userId, IEnumerable<ShiftCashCount> initialCounts, CancellationToken ct = default);
    Task<Shift> CloseAsync(Guid shiftId, IEnumerable<ShiftCashCount> actualCounts, CancellationToken ct = default);
    Task<Shift?> GetCurrentAsync(Guid organizationId, Guid cashRegisterId, CancellationToken ct = default);
}
