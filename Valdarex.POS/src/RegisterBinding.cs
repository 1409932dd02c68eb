/*
 * Checks that a register is credited to a place stock can be sold from. It looks the location up,
 * and only a location whose kind is Warehouse is refused with LocationDoesNotSellException. Any
 * other kind, or a location that is not found, returns without effect.
 */
using Valdarex.Inventory;
using Valdarex.Inventory.Abstractions;
using Valdarex.Inventory.Enums;

namespace Valdarex.POS;

/// <summary>
/// A register is credited to a stock location, and the place it credits must be a place
/// a product can be sold from.
///
/// Inventory keeps stock in warehouses too, so the location book admits them. This layer
/// does not: a sale is drawn from a store, never from a warehouse.
/// </summary>
public sealed class LocationDoesNotSellException : InvalidOperationException
{
    public LocationDoesNotSellException(Guid locationId)
        : base($"Location {locationId} is not a place stock is sold from.") => LocationId = locationId;

    /// <summary>
    /// EnsureSellsAsync passes the id of the refused location to the constructor.
    /// </summary>
    public Guid LocationId { get; }
}

public static class RegisterBinding
{
    /// <summary>
    /// Refuses a location that could not have been bound to a register.
    ///
    /// Silent when the place is unknown: that is the shape of "no binding", and a
    /// caller reaching this without one is the normal case.
    /// </summary>
    public static async Task EnsureSellsAsync(ILocationRepository places, Guid locationId, CancellationToken ct = default)
    {
        var location = await places.GetByIdAsync(locationId, ct);

        // Only Warehouse is refused, so every other LocationKind passes, including any kind added
        // later.
        if (location is not null && location.Kind == LocationKind.Warehouse)
        {
            throw new LocationDoesNotSellException(locationId);
        }
    }
}
