/*
 * Checks lot dates and fills in missing ones. Check applies the pair rule and returns the first
 * failure it finds. FillMissing merges supplied dates into a lot's blank fields and keeps the
 * merged pair only if Check accepts it. DaysToExpiry turns a known expiry into a signed day count.
 */
namespace Valdarex.Inventory;

/// <summary>
/// The pair rule for lot dates. Null (unknown) is a legal state; a known pair must
/// satisfy manufactured ≤ expires, with neither the manufacture date nor the entry
/// date in the future, and the entry date not before manufacture.
/// </summary>
public static class LotDateRules
{
    /// <summary>
    /// The order of the tests decides which failure is reported when several apply. For example, a
    /// known entry date earlier than a future manufacture date yields EnteredBeforeManufacture, not
    /// ManufacturedInFuture.
    /// </summary>
    public static LotDateCheck Check(
        DateOnly? manufacturedOn, DateOnly? expiresOn, DateOnly today,
        DateOnly? enteredOn = null)
    {
        if (enteredOn is { } entered)
        {
            if (entered > today) return LotDateCheck.EnteredInFuture;
            // This is tested only when the manufacture date is known; an unknown manufacture date
            // never rejects an entry date.
            if (manufacturedOn is { } made && entered < made)
                return LotDateCheck.EnteredBeforeManufacture;
        }
        if (manufacturedOn is { } manufactured && manufactured > today)
            return LotDateCheck.ManufacturedInFuture;
        // Equal manufacture and expiry dates pass, and the test is skipped when either date is
        // unknown.
        if (manufacturedOn is { } m && expiresOn is { } e && m > e)
            return LotDateCheck.ManufacturedAfterExpiry;
        return LotDateCheck.Ok;
    }

    /// <summary>
    /// Fills only the blank dates of a lot from the given ones. Returns null when
    /// nothing would change or when the filled pair would break <see cref="Check"/>.
    /// </summary>
    public static (DateOnly? ManufacturedOn, DateOnly? ExpiresOn)? FillMissing(
        DateOnly? lotManufacturedOn, DateOnly? lotExpiresOn,
        DateOnly? manufacturedOn, DateOnly? expiresOn, DateOnly today)
    {
        // A date the lot already carries always wins, so a supplied value only reaches a blank
        // field.
        var filledManufactured = lotManufacturedOn ?? manufacturedOn;
        var filledExpires = lotExpiresOn ?? expiresOn;
        // This is true when the lot has both dates, or when every blank it has is matched by a
        // null supplied date.
        if (filledManufactured == lotManufacturedOn && filledExpires == lotExpiresOn)
            return null;
        // The entry date is not passed, so only the manufacture and expiry tests apply here. A
        // supplied expiry earlier than the lot's known manufacture date makes this return null.
        if (Check(filledManufactured, filledExpires, today) != LotDateCheck.Ok)
            return null;
        return (filledManufactured, filledExpires);
    }

    /// <summary>Days left until expiry (negative once expired); null when unknown.</summary>
    public static int? DaysToExpiry(DateOnly? expiresOn, DateOnly today) =>
        expiresOn is { } expires ? expires.DayNumber - today.DayNumber : null;
}
