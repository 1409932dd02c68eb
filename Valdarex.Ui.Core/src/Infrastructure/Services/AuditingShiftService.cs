/*
 * Wraps the concrete shift service, writing each audit entry only after the inner open or close
 * has succeeded, so a throwing inner call logs nothing. Current-shift lookups pass through
 * unaudited.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Valdarex.Audit;
using Valdarex.Audit.Abstractions;
using Valdarex.Ui.Core.Localization;
using Valdarex.POS;
using Valdarex.POS.Abstractions;
using Valdarex.POS.Services;
using Valdarex.POS.Entities;

namespace Valdarex.Ui.Core.Infrastructure.Services;

/// <summary>
/// Writes an audit entry for every shift open/close the UI drives; on close
/// it records each currency's cash difference. Same role for shifts as
/// AuditingSaleService plays for sales.
/// </summary>
public class AuditingShiftService(ShiftService inner, IAuditLogger auditLogger, ILocalizationService loc) : IShiftService
{
    public async Task<Shift> OpenAsync(
        Guid organizationId, Guid cashRegisterId, Guid userId,
        IEnumerable<ShiftCashCount> initialCounts, CancellationToken ct = default)
    {
        var shift = await inner.OpenAsync(organizationId, cashRegisterId, userId, initialCounts, ct);

        // Logged against the id of the shift the inner service just created.
        await auditLogger.LogAsync("shift.opened", AuditCategory.Data,
            loc.Get("Str_Audit_ShiftOpened"),
            "Shift", shift.Id, ct: ct);

        return shift;
    }

    public async Task<Shift> CloseAsync(Guid shiftId, IEnumerable<ShiftCashCount> actualCounts, CancellationToken ct = default)
    {
        var shift = await inner.CloseAsync(shiftId, actualCounts, ct);

        // Projects each cash count to its currency id and difference; the projection is lazy, so
        // nothing is computed until the logger enumerates it.
        var differences = shift.CashCounts.Select(c => new
        {
            currencyId = c.CurrencyId,
            difference = c.Difference
        });
        await auditLogger.LogAsync("shift.closed", AuditCategory.Data,
            loc.Get("Str_Audit_ShiftClosed"),
            "Shift", shift.Id, differences, ct);

        return shift;
    }

    /// <summary>
    /// Lookups write no audit entry.
    /// </summary>
    public Task<Shift?> GetCurrentAsync(Guid organizationId, Guid cashRegisterId, CancellationToken ct = default) =>
        inner.GetCurrentAsync(organizationId, cashRegisterId, ct);
}
