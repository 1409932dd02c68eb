/*
 * Loads and saves shifts; the open shift is found per organization and cash register, null when
 * none is open, and listing can be narrowed by status or left unfiltered with null.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Valdarex.POS.Entities;
using Valdarex.POS.Enums;

namespace Valdarex.POS.Abstractions;

public interface IShiftRepository
{
    Task<Shift?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task<Shift?> GetOpenAsync(Guid organizationId, Guid cashRegisterId, CancellationToken ct = default);
    Task<IReadOnlyList<Shift>> GetAllAsync(Guid organizationId, ShiftStatus? status = null, CancellationToken ct = default);
    Task SaveAsync(Shift shift, CancellationToken ct = default);
}
