/*
 * Keeps a UTC high-water mark that only moves forward, so turning the clock back cannot yield an
 * earlier trusted time. The mark is cached after its first read and persisted as ticks in the
 * instance's anchor file, and every public method takes the same lock around load and save.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using Valdarex.Ui.Core.Infrastructure.Instances;
using Valdarex.Licensing.Abstractions;

namespace Valdarex.Ui.Core.Infrastructure.Licensing;

/// <summary>
/// The high-water-mark anchor is part of the instance — it lives in the
/// instance's own profile folder.
/// </summary>
public class LocalTrustedTimeClock : ITrustedTimeClock
{
    private static string FilePath => InstanceLocation.TimeAnchorPath;
    private static readonly TimeSpan DefaultTolerance = TimeSpan.FromMinutes(15);

    private readonly Lock _lock = new();
    private DateTime? _cachedFloor;

    public DateTime GetTrustedNow()
    {
        using (_lock.EnterScope())
        {
            var floor = LoadFloor();
            var candidate = DateTime.UtcNow;
            // Takes the later of wall clock and floor: with the floor at 12:10 and the clock at
            // 12:00, 12:10 is returned and nothing is written.
            var now = candidate > floor ? candidate : floor;
            if (now != floor)
                SaveFloor(now);
            return now;
        }
    }

    public void UpdateWithServerTime(DateTime serverTime) => AdvanceFloor(serverTime);
    public void UpdateWithEventTime(DateTime eventTime) => AdvanceFloor(eventTime);

    public bool IsClockAnomaly(TimeSpan? tolerance = null)
    {
        using (_lock.EnterScope())
        {
            var floor = LoadFloor();
            // Only a backward jump larger than the tolerance counts: with the floor at 12:00 and
            // the default 15 minutes, 11:40 is an anomaly and 11:50 is not.
            return DateTime.UtcNow < floor - (tolerance ?? DefaultTolerance);
        }
    }

    private void AdvanceFloor(DateTime candidate)
    {
        using (_lock.EnterScope())
        {
            var floor = LoadFloor();
            // Converted first so the comparison and the stored ticks are both UTC.
            var candidateUtc = candidate.ToUniversalTime();
            if (candidateUtc > floor)
                SaveFloor(candidateUtc);
        }
    }

    private DateTime LoadFloor()
    {
        if (_cachedFloor.HasValue) return _cachedFloor.Value;

        if (File.Exists(FilePath) &&
            long.TryParse(File.ReadAllText(FilePath), out var ticks))
        {
            _cachedFloor = new DateTime(ticks, DateTimeKind.Utc);
        }
        else
        {
            // With no readable anchor the floor starts at the current time, and it reaches disk
            // only when a later value is saved.
            _cachedFloor = DateTime.UtcNow;
        }
        return _cachedFloor.Value;
    }

    private void SaveFloor(DateTime value)
    {
        _cachedFloor = value;
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, value.Ticks.ToString(CultureInfo.InvariantCulture));
    }
}
