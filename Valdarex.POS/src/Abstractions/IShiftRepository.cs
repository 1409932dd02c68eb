/*
 * Stores cash shifts. They are looked up by Id, as the open shift of one register in an
 * organization, or listed per organization, optionally by status.
 */
using Valdarex.POS.Entities;
using Valdarex.POS.Enums;

namespace Valdarex.POS.Abstractions;

public interface IShiftRepository
{
    Task<Shift?> GetByIdAsync(Guid id, CancellationToken ct = default);
    /// <summary>
    /// Null when the register has no open shift in that organization.
    /// </summary>
    Task<Shift?> GetOpenAsync(Guid organizationId, Guid cashRegisterId, CancellationToken ct = default);

    /// <summary>All shifts for an org. Filter by status, or pass null for everything.</summary>
    Task<IReadOnlyList<Shift>> GetAllAsync(Guid organizationId, ShiftStatus? status = null, CancellationToken ct = default);

    Task SaveAsync(Shift shift, CancellationToken ct = default);
}
