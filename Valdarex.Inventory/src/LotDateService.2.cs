/*
 * Validates a lot's manufacture and expiry dates against today through LotDateRules, then loads
 * the lot and saves the new dates only when they differ from the stored ones.
 */
using Valdarex.Inventory.Abstractions;

namespace Valdarex.Inventory;

/// <summary>Sets or clears a lot's dates, keeping them coherent.</summary>
public class LotDateService : ILotDateService
{
    private readonly ILotRepository _lots;

    public LotDateService(ILotRepository lots)
    {
        _lots = lots;
    }

    public async Task<bool> SetDatesAsync(
        Guid lotId,
        DateOnly? manufacturedOn,
        DateOnly? expiresOn,
        DateOnly today,
        CancellationToken ct = default)
    {
        // Validation runs before the lookup, so bad dates throw ArgumentException even for an
        // unknown lot.
        var check = LotDateRules.Check(manufacturedOn, expiresOn, today);
        if (check != LotDateCheck.Ok)
            throw new ArgumentException($"Invalid lot dates: {check}.");

        var lot = await _lots.GetByIdAsync(lotId, ct)
                  ?? throw new InvalidOperationException($"Lot {lotId} not found.");

        // Nullable comparison: a null date matches only a null, so clearing a set date counts as a
        // change.
        var unchanged = lot.ManufacturedOn == manufacturedOn && lot.ExpiresOn == expiresOn;
        if (unchanged)
            return false;

        lot.ManufacturedOn = manufacturedOn;
        lot.ExpiresOn = expiresOn;
        // The true return tells callers a save happened; false means no write.
        await _lots.SaveAsync(lot, ct);
        return true;
    }
}
