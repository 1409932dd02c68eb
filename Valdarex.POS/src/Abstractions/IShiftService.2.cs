/*
 * Opens a shift on a register with the user's starting cash counts, closes one by id with the
 * actual counts, and returns the current shift or null.
 */
using System.Collections.Generic;
using Valdarex.POS.Entities;

namespace Valdarex.POS.Abstractions;

public interface IShiftService
{
    Task<Shift> OpenAsync(Guid organizationId, Guid cashRegisterId, Guid userId, IEnumerable<ShiftCashCount> initialCounts,
        CancellationToken ct = default);
    Task<Shift> CloseAsync(Guid shiftId, IEnumerable<ShiftCashCount> actualCounts, CancellationToken ct = default);
    Task<Shift?> GetCurrentAsync(Guid organizationId, Guid cashRegisterId, CancellationToken ct = default);
}
