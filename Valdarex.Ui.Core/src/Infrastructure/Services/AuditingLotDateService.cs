/*
 * Decorates the core lot date service with audit records for date corrections on inventory lots.
 * SetDatesAsync snapshots the lot's three dates before the core call and logs only when the core
 * reports a change, citing the lot code and each date before and after. The batch fill for a
 * product's lots logs once per run with the number of lots filled. Show formats each optional date
 * for the localized messages.
 */
using System.Globalization;
using Valdarex.Audit;
using Valdarex.Audit.Abstractions;
using Valdarex.Inventory;
using Valdarex.Inventory.Abstractions;
using Valdarex.Inventory.Entities;
using Valdarex.Ui.Core.Localization;

namespace Valdarex.Ui.Core.Infrastructure.Services;

/// <summary>Wraps the core <see cref="LotDateService"/> to add audit trail on each applied correction: logs
/// when one or more dates actually change and when the batch that fills missing dates for a product's lots
/// runs. The entity type is <see cref="Lot"/> in both cases.</summary>
public class AuditingLotDateService : ILotDateService
{
    private readonly LotDateService _inner;
    private readonly ILotRepository _lots;
    private readonly IAuditLogger _audit;
    private readonly ILocalizationService _loc;

    public AuditingLotDateService(LotDateService inner, ILotRepository lots, IAuditLogger audit, ILocalizationService loc)
    {
        _inner = inner;
        _lots = lots;
        _audit = audit;
        _loc = loc;
    }

    public async Task<bool> SetDatesAsync(Guid lotId, DateOnly? manufacturedOn, DateOnly? expiresOn, DateOnly today,
        bool setEnteredOn = false, DateOnly? enteredOn = null, CancellationToken ct = default)
    {
        // If the lot is not found, the old dates are all null, and the message uses the lot id
        // string in place of the code.
        var before = await _lots.GetByIdAsync(lotId, ct);
        // The tuple copies the three DateOnly? values into locals, so the before values stay fixed
        // whatever happens to the before object during the core call.
        var (oldM, oldE, oldN) = (before?.ManufacturedOn, before?.ExpiresOn, before?.EnteredOn);

        var changed = await _inner.SetDatesAsync(lotId, manufacturedOn, expiresOn, today, setEnteredOn, enteredOn, ct);
        // When the core returns false, nothing is logged and false is returned.
        if (changed)
        {
            // The after values for manufactured and expiry dates are the arguments as passed, so a
            // null argument shows as "-". The entered-on after value is enteredOn only when
            // setEnteredOn is true; otherwise it repeats the old value.
            await _audit.LogAsync(
                "lot.dates_changed", AuditCategory.Data,
                string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_Audit_LotDatesChanged"),
                    before?.Code ?? lotId.ToString(), Show(oldM), Show(manufacturedOn), Show(oldE), Show(expiresOn),
                    Show(oldN), Show(setEnteredOn ? enteredOn : oldN)),
                nameof(Lot), lotId, ct: ct);
        }
        return changed;
    }

    public async Task<int> FillMissingDatesForProductAsync(Guid organizationId, Guid productId, Guid? exceptLotId,
        DateOnly? manufacturedOn, DateOnly? expiresOn, DateOnly today, CancellationToken ct = default)
    {
        var count = await _inner.FillMissingDatesForProductAsync(organizationId, productId, exceptLotId,
            manufacturedOn, expiresOn, today, ct);
        // A count of zero writes no record.
        if (count > 0)
        {
            // One record covers the whole batch, whatever the count. The entity id is productId
            // while the entity type is Lot, and exceptLotId does not appear in the text.
            await _audit.LogAsync(
                "lot.dates_filled", AuditCategory.Data,
                string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_Audit_LotDatesFilled"),
                    count, Show(manufacturedOn), Show(expiresOn)),
                nameof(Lot), productId, ct: ct);
        }
        return count;
    }

    /// <summary>
    /// A null date becomes "-"; any other date uses the current culture's short date pattern ("d").
    /// </summary>
    private static string Show(DateOnly? d) => d?.ToString("d", CultureInfo.CurrentCulture) ?? "-";
}
