/*
 * Writes lot dates through the lot repository. SetDatesAsync validates the whole new pair first,
 * then loads the lot, and saves only when a value actually changes.
 * FillMissingDatesForProductAsync walks every lot of a product and lets LotDateRules.FillMissing
 * decide, per lot, whether a fill is possible and valid. Each changed lot is saved on its own.
 */
using Valdarex.Catalog.Entities;
using Valdarex.Inventory.Abstractions;
using Valdarex.Inventory.Entities;

namespace Valdarex.Inventory;

/// <summary>
/// Application service for capturing the missing dates on-demand.
/// Persists any change through <see cref="ILotRepository"/>. Null (unknown) is a
/// real, legal state; every captured pair must satisfy <see cref="LotDateRules.Check"/>.
/// </summary>
public class LotDateService(ILotRepository lots) : ILotDateService
{
    /// <summary>
    /// Sets both dates on one lot, validating the pair as a single fact
    /// (manufactured ≤ expires; manufacture not in the future).
    ///
    /// The pair is stored exactly as captured — it is never back-calculated.
    ///
    /// <b>Entered on</b> is written only when <paramref name="setEnteredOn"/> is set;
    /// otherwise the lot keeps its current entry date.
    ///
    /// Persists through <see cref="ILotRepository.SaveAsync"/>. Returns
    /// <see langword="false"/> when there is nothing to capture (lot unchanged) —
    /// callers must not spin the ledger on a no-op. Throws when the lot is unknown
    /// or the dates are invalid, including an <paramref name="enteredOn"/> in the
    /// future or before manufacture.
    /// </summary>
    public async Task<bool> SetDatesAsync(
        Guid lotId, DateOnly? manufacturedOn, DateOnly? expiresOn, DateOnly today,
        bool setEnteredOn = false, DateOnly? enteredOn = null,
        CancellationToken ct = default)
    {
        // Validation runs before the lot is loaded, so invalid dates throw without touching the
        // repository. The entry date takes part only when setEnteredOn is true.
        var check = LotDateRules.Check(manufacturedOn, expiresOn, today,
            setEnteredOn ? enteredOn : null);
        if (check != LotDateCheck.Ok)
            throw new ArgumentException($"Invalid lot dates: {check}.");

        // An unknown lot id throws here, after the dates have already passed validation.
        var lot = await lots.GetByIdAsync(lotId, ct)
                  ?? throw new InvalidOperationException($"Lot {lotId} not found.");

        // With setEnteredOn true and enteredOn null, the stored entry date is cleared rather than
        // kept.
        var entered = setEnteredOn ? enteredOn : lot.EnteredOn;

        // A no-op writes nothing.
        if (lot.ManufacturedOn == manufacturedOn
            && lot.ExpiresOn == expiresOn
            && lot.EnteredOn == entered)
            return false;

        // All three fields are assigned before the single SaveAsync, so the stored lot never holds
        // half of a new pair.
        lot.ManufacturedOn = manufacturedOn;
        lot.ExpiresOn = expiresOn;
        lot.EnteredOn = entered;
        await lots.SaveAsync(lot, ct);
        return true;
    }

    /// <summary>
    /// Fills the blank dates of every lot of a product from the given dates and
    /// reports how many lots moved. The entry date is left untouched.
    ///
    /// <paramref name="exceptLotId"/> excludes the lot the caller just saved
    /// independently, whose own blank fields the caller fills.
    /// A lot already carrying BOTH dates is never rewritten. A fill that would
    /// break the pair rule is skipped, not forced — an invalid date is worse than none.
    /// </summary>
    public async Task<int> FillMissingDatesForProductAsync(
        Guid organizationId, Guid productId, Guid? exceptLotId,
        DateOnly? manufacturedOn, DateOnly? expiresOn, DateOnly today,
        CancellationToken ct = default)
    {
        // This counts only lots that were actually saved, not the lots that were examined.
        var filled = 0;
        foreach (var lot in await lots.GetByProductAsync(organizationId, productId, ct))
        {
            // A null exceptLotId matches no lot, so every lot of the product is considered.
            if (lot.Id == exceptLotId) continue;
            var pair = LotDateRules.FillMissing(
                lot.ManufacturedOn, lot.ExpiresOn, manufacturedOn, expiresOn, today);
            // A null result means either nothing to fill or a fill that breaks the pair rule; in
            // both cases the lot is left unsaved.
            if (pair is null) continue;
            lot.ManufacturedOn = pair.Value.ManufacturedOn;
            lot.ExpiresOn = pair.Value.ExpiresOn;
            await lots.SaveAsync(lot, ct);
            filled++;
        }
        return filled;
    }
}
