namespace Valdarex.Ui.Core.Services;

/// <summary>One place a screen can report for: a location, or `null` = everywhere.</summary>
/// <param name="LocationId">`null` for the all-locations entry.</param>
public sealed record LocationFilterOption(Guid? LocationId, string Label);

/// <summary>
/// One chain's view of itself, read in a scope of its own.
/// </summary>
/// <param name="Places">Every active place of this chain.</param>
/// <param name="OwnLocation">Where this device is, or `null` if it has no cash register.</param>
/// <param name="Saved">This user's remembered place on this device.</param>
/// <param name="HasSaved">Whether the remembered place was found, including `null` for
/// "everywhere".</param>
public sealed record ViewingPlaces(
    IReadOnlyList<Valdarex.Inventory.Entities.Location> Places,
    Guid? OwnLocation,
    Guid? Saved,
    bool HasSaved);

/// <summary>
/// Where a chain's data comes from and goes to: one read for the whole answer, and one
/// write of the remembered place.
/// </summary>
public interface IViewingLocationSource
{
    /// <summary>The chain's places, its own place and the remembered one.</summary>
    Task<ViewingPlaces> ReadAsync(CancellationToken ct = default);

    /// <summary>What this user saw last. `null` = everywhere; <paramref name="locationId"/>
    /// is remembered per USER on the device.</summary>
    Task SaveAsync(Guid? locationId, CancellationToken ct = default);
}
