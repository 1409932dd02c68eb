/*
 * Adds an audit record to lot date corrections made by the core lot date service. SetDatesAsync
 * reads the lot first to capture its manufactured and expiry dates, calls the core service, and
 * logs only when that call reports a change, citing the lot code and each date before and after.
 */
using Valdarex.Audit;
using Valdarex.Audit.Abstractions;
using Valdarex.Inventory;
using Valdarex.Inventory.Abstractions;
using Valdarex.Ui.Core.Localization;

namespace Valdarex.Ui.Core.Infrastructure.Services;

public class AuditingLotDateService : ILotDateService
{
    private readonly LotDateService _inner;
    private readonly ILotRepository _lots;
    private readonly IAuditLogger _audit;
    private readonly ILocalizationService _loc;

    public AuditingLotDateService(LotDateService inner, ILotRepository lots,
        IAuditLogger audit, ILocalizationService loc)
    {
        _inner = inner;
        _lots = lots;
        _audit = audit;
        _loc = loc;
    }

    public async Task<bool> SetDatesAsync(Guid lotId, DateOnly? manufacturedOn,
        DateOnly? expiresOn, DateOnly today, CancellationToken ct = default)
    {
        // A lot that is not found leaves both old dates null, and the message then cites the lot
        // id string instead of the code.
        var before = await _lots.GetByIdAsync(lotId, ct);
        DateOnly? oldE = before?.ExpiresOn;
        DateOnly? oldM = before?.ManufacturedOn;
        var changed = await _inner.SetDatesAsync(lotId, manufacturedOn, expiresOn, today, ct);
        // A false result writes no record and is returned as is.
        if (changed)
        {
            // The after dates are the arguments as passed, so a null argument shows as "-".
            await _audit.LogAsync("lot.dates_changed", AuditCategory.Data,
                string.Format(System.Globalization.CultureInfo.CurrentCulture,
                              _loc.Get("Str_Audit_LotDatesChanged"),
                              before?.Code ?? lotId.ToString(),
                              Show(oldM), Show(manufacturedOn),
                              Show(oldE), Show(expiresOn)),
                entityType: "Lot", entityId: lotId, ct: ct);
        }
        return changed;
    }

    private static string Show(DateOnly? d)
        => d?.ToString("d", System.Globalization.CultureInfo.CurrentCulture) ?? "-";
}
