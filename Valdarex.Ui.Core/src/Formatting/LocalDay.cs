// The day a date means to the operator, as one place instead of several.

namespace Valdarex.Ui.Core.Formatting;

public static class LocalDay
{
    // An override of the zone and the clock for the current asynchronous flow. `AsyncLocal`
    // rather than a plain static, so a surface that computes under a tenant's zone does not
    // change what every other flow reads.
    private static readonly System.Threading.AsyncLocal<(System.TimeZoneInfo Zone, System.Func<System.DateTime> UtcNow)?> Override = new();

    public static System.TimeZoneInfo Zone { get; set; } = System.TimeZoneInfo.Local;


    // Every method below reads the zone through one accessor, so they cannot diverge.

    public static System.TimeZoneInfo ActiveZone => CurrentZone;

    private static System.TimeZoneInfo CurrentZone => Override.Value?.Zone ?? Zone;

    // The clock every accessor reads from. Under an override it comes from the override too,
    // so the zone and the moment in time always come from the same source.
    private static System.DateTime UtcNow => Override.Value?.UtcNow() ?? System.DateTime.UtcNow;

    public static System.IDisposable Use(System.TimeZoneInfo zone, System.DateTime utcNow)
    {
        Override.Value = (zone, () => utcNow);
        return new Restore();
    }

    private sealed class Restore : System.IDisposable
    {
        public void Dispose() => Override.Value = null;
    }

    // The wall-clock time in the current zone, with `Kind = Unspecified` so that no consumer
    // converts it a second time as though it were local or UTC.
    public static System.DateTime Now =>
        System.DateTime.SpecifyKind(
            System.TimeZoneInfo.ConvertTimeFromUtc(UtcNow, CurrentZone),
            System.DateTimeKind.Unspecified);

    public static System.DateTime Today => Now.Date;

    public static System.DateTime ToLocal(this System.DateTime utc) =>
        System.DateTime.SpecifyKind(
            System.TimeZoneInfo.ConvertTimeFromUtc(System.DateTime.SpecifyKind(utc, System.DateTimeKind.Utc), CurrentZone),
            System.DateTimeKind.Unspecified);

    // The calendar day a date picker's value stands for. A date-only picker hands back midnight,
    // but on a day the clock springs forward that midnight can come back an hour early, as 23:00
    // of the day before - so a time at or after 23:00 is read as the next day.
    public static System.DateTime PickedDay(System.DateTimeOffset picked)
    {
        var at = picked.DateTime;

        return at.TimeOfDay >= System.TimeSpan.FromHours(23) ? at.Date.AddDays(1) : at.Date;
    }

    // First day through last day, both ends INCLUSIVE, as UTC instants: the end is the last
    // tick before the local midnight that follows the last day.
    public static System.ValueTuple<System.DateTime, System.DateTime> RangeUtc(System.DateTime firstDay, System.DateTime lastDay)
    {
        var startUtc = ToUtc(firstDay.Date);
        var end = lastDay.Date; end = ToUtc(end.AddDays(1)); // inclusive: the whole last day, in local time
        return (startUtc, end.AddTicks(-1));
    }

    // Converts a wall-clock time in the current zone to UTC. A time the clock skips over is
    // moved forward in half-hour steps until it exists.
    public static System.DateTime ToUtc(System.DateTime local)
    {
        var zone = CurrentZone;
        var unspecified = System.DateTime.SpecifyKind(local, System.DateTimeKind.Unspecified);

        for (var step = 0; step < 8 && zone.IsInvalidTime(unspecified); step++, unspecified = unspecified.AddMinutes(30))
        {
        }

        // On the night that ends DST the wall clock is lived twice; the first of the two
        // readings is taken.
        return zone.IsAmbiguousTime(unspecified)
            ? System.DateTime.SpecifyKind(unspecified - zone.GetAmbiguousTimeOffsets(unspecified).Max(), System.DateTimeKind.Utc)
            : System.TimeZoneInfo.ConvertTimeToUtc(unspecified, zone);
    }
}
