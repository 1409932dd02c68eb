/*
 * Validates a lot's dates and counts days to expiry as a DayNumber difference, so a lot expiring
 * on the 10th, read on the 7th, gives 3.
 */
namespace Valdarex.Inventory;

/// <summary>
/// Date sanity for a single lot: manufacture never lies in the future and
/// never follows expiry.
/// </summary>
public static class LotDateRules
{
    /// <summary>
    /// The future-manufacture check runs first, so it wins when both rules fail.
    /// </summary>
    public static LotDateCheck Check(DateOnly? manufacturedOn, DateOnly? expiresOn, DateOnly today)
        => manufacturedOn is { } m && m > today ? LotDateCheck.ManufacturedInFuture
         : manufacturedOn is { } mm && expiresOn is { } e && mm > e ? LotDateCheck.ManufacturedAfterExpiry
         : LotDateCheck.Ok;

    /// <summary>Whole days to expiry at <paramref name="today"/>; negative = expired. Null when undated.</summary>
    public static int? DaysToExpiry(DateOnly? expiresOn, DateOnly today)
        => expiresOn is { } e ? e.DayNumber - today.DayNumber : null;
}
