namespace Valdarex.Ui.Core.Formatting;

/// <summary>
/// Where one of this business's days begins and ends.
///
/// Timestamps are kept as UTC; calendar days are made of wall-clock minutes in the business's zone.
/// Every reading that groups by day goes through here, so all of them agree on what "today" is.
/// </summary>
public static class LocalDay
{
    /// <summary>The business's zone.</summary>
    public static TimeZoneInfo Zone { get; set; } = TimeZoneInfo.Local;

    /// <summary>
    /// The zone and clock in force in this async flow, if any — the test seam below, on top of
    /// <see cref="Zone"/>. Takes precedence while in force.
    /// </summary>
    private static readonly AsyncLocal<(TimeZoneInfo Zone, Func<DateTime> UtcNow)?> Override = new();

    private static TimeZoneInfo CurrentZone => Override.Value?.Zone ?? Zone;
    private static DateTime UtcNow => Override.Value?.UtcNow() ?? DateTime.UtcNow;

    /// <summary>
    /// Runs the enclosed code under a fixed zone and a frozen clock, without touching process
    /// state. Disposing it clears the override.
    /// </summary>
    public static IDisposable Use(TimeZoneInfo zone, DateTime utcNow)
    {
        Override.Value = (zone, () => utcNow);
        return new Restore();
    }

    /// <summary>Right now, in this business's zone. Unspecified kind, on purpose.</summary>
    public static DateTime Now =>
        DateTime.SpecifyKind(
            TimeZoneInfo.ConvertTimeFromUtc(UtcNow, CurrentZone),
            DateTimeKind.Unspecified);

    /// <summary>Today, in this business's zone — the date of <see cref="Now"/>, at midnight.</summary>
    public static DateTime Today => Now.Date;

    /// <summary>A UTC instant as this business reads it.</summary>
    public static DateTime ToLocal(DateTime utc) =>
        DateTime.SpecifyKind(
            TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), CurrentZone),
            DateTimeKind.Unspecified);

    /// <summary>
    /// Local wall-clock time as UTC, rounded up through any hour the clocks skip and taken at
    /// the later offset where a repeated hour makes it ambiguous.
    /// </summary>
    public static DateTime ToUtc(DateTime local)
    {
        var zone = CurrentZone;
        var wall = DateTime.SpecifyKind(local, DateTimeKind.Unspecified);

        for (var guard = 0; guard < 8 && zone.IsInvalidTime(wall); guard++) wall = wall.AddMinutes(30);

        return zone.IsAmbiguousTime(wall)
            ? DateTime.SpecifyKind(wall - zone.GetAmbiguousTimeOffsets(wall).Max(), DateTimeKind.Utc)
            : TimeZoneInfo.ConvertTimeToUtc(wall, zone);
    }

    /// <summary>
    /// A user's inclusive day range — from midnight on <paramref name="firstDay"/> to one tick
    /// short of midnight after <paramref name="lastDay"/> — as a UTC interval. One start and one end
    /// is what keeps the first and last day whole when a day has no 24-hour length.
    /// </summary>
    public static (DateTime From, DateTime ToExclusive) RangeUtc(DateTime firstDay, DateTime lastDay) =>
        (ToUtc(firstDay.Date), ToUtc(lastDay.Date.AddDays(1)).AddTicks(-1));

    /// <summary>
    /// The local day a picked date means: a pick at noon or later belongs to the following day.
    /// </summary>
    public static DateTime PickedDay(DateTimeOffset picked)
    {
        var local = picked.DateTime;
        return local.TimeOfDay >= TimeSpan.FromHours(12) ? local.Date.AddDays(1) : local.Date;
    }

    private sealed class Restore : IDisposable
    {
        public void Dispose() => Override.Value = null;
    }
}
