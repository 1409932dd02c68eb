/*
 * Creates, renames and toggles an organization's locations while keeping each kind's active count
 * under the plan's limit. Every check reloads the organization's locations through ActiveAsync and
 * passes the active ones to Fits, along with plan.LimitOf for the kind; a null limit means no cap.
 * Inactive locations are kept but never counted, so deactivating frees a slot and reactivating
 * must pass the check again.
 */
using Valdarex.Inventory.Abstractions;
using Valdarex.Inventory.Entities;
using Valdarex.Inventory.Enums;

namespace Valdarex.Inventory;

/// <summary>
/// Thrown when a kind's cap is spent.
/// </summary>
public sealed class LocationLimitException : InvalidOperationException
{
    public LocationLimitException(string message) : base(message) { }
}

public class LocationService
{
    private readonly ILocationRepository locations;
    private readonly ILocationPlan plan;

    public LocationService(ILocationRepository locations, ILocationPlan plan)
    {
        this.locations = locations;
        this.plan = plan;
    }

    /// <summary>
    /// Pure cap rule: a warehouse limit never spends a store slot, and an unset
    /// limit is unlimited.
    /// </summary>
    public static bool Fits(IReadOnlyList<Location> active, LocationKind kind, int? limit)
        => limit is null || active.Count(l => l.Kind == kind) < limit.Value;

    /// <summary>Lets the UI gate a form before submit.</summary>
    public async Task<bool> CanCreateAsync(Guid organizationId, LocationKind kind, CancellationToken ct = default)
        => Fits(await this.ActiveAsync(organizationId, ct), kind, this.plan.LimitOf(kind));

    public async Task<Location> CreateAsync(Guid organizationId, string name, LocationKind kind, CancellationToken ct = default)
    {
        name = RequireName(name);

        // Only active locations of the same kind count: with a store limit of 2 and two active
        // stores, 2 < 2 fails and this throws, however many warehouses exist.
        if (!Fits(await this.ActiveAsync(organizationId, ct), kind, this.plan.LimitOf(kind)))
            throw new LocationLimitException($"The license allows {this.plan.LimitOf(kind)} {kind}.");

        var location = new Location
        {
            OrganizationId = organizationId,
            Name = name,
            Kind = kind
        };
        await this.locations.SaveAsync(location, ct);
        return location;
    }

    public async Task RenameAsync(Guid locationId, string name, CancellationToken ct = default)
    {
        var location = await this.locations.GetByIdAsync(locationId, ct) ?? throw new InvalidOperationException("Location not found.");
        // The name is validated and trimmed before saving, so a blank name throws and nothing is
        // written.
        location.Name = RequireName(name);
        await this.locations.SaveAsync(location, ct);
    }

    /// <summary>
    /// Deactivating frees a slot; the location itself stays.
    /// The last active store is never deactivatable.
    /// </summary>
    public async Task DeactivateAsync(Guid locationId, CancellationToken ct = default)
    {
        var location = await this.locations.GetByIdAsync(locationId, ct) ?? throw new InvalidOperationException("Location not found.");
        // Returning early on an inactive location keeps repeat calls harmless and skips the
        // last-store check.
        if (!location.Active) return;

        var active = await this.ActiveAsync(location.OrganizationId, ct);
        // The location is still active here, so it is in the count: two active stores allow this,
        // and one throws. Warehouses have no such floor.
        if (location.Kind == LocationKind.Store && active.Count(l => l.Kind == LocationKind.Store) <= 1)
            throw new InvalidOperationException("The last active store cannot be deactivated.");

        location.Active = false;
        await this.locations.SaveAsync(location, ct);
    }

    public async Task ActivateAsync(Guid locationId, CancellationToken ct = default)
    {
        var location = await this.locations.GetByIdAsync(locationId, ct) ?? throw new InvalidOperationException("Location not found.");
        // Returning early matters, because an active location would otherwise be counted against
        // its own kind's limit by the check below.
        if (location.Active) return;

        var active = await this.ActiveAsync(location.OrganizationId, ct);
        if (!Fits(active, location.Kind, this.plan.LimitOf(location.Kind)))
            throw new LocationLimitException("The plan does not allow another active location of that kind.");

        location.Active = true;
        await this.locations.SaveAsync(location, ct);
    }

    private async Task<IReadOnlyList<Location>> ActiveAsync(Guid organizationId, CancellationToken ct)
        => [.. (await this.locations.GetAllAsync(organizationId, ct)).Where(l => l.Active)];

    /// <summary>
    /// Null, empty or whitespace-only names throw ArgumentException; others are trimmed, so "
    /// Depot " is stored as "Depot".
    /// </summary>
    private static string RequireName(string? name)
        => string.IsNullOrWhiteSpace(name) ? throw new ArgumentException("A location needs a name.", nameof(name)) : name.Trim();
}
