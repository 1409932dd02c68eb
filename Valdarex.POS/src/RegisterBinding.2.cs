/*
 * Checks that a location may sell by loading it and throwing LocationDoesNotSellException when its
 * kind is Warehouse; callers await this before binding to the location.
 */
using Valdarex.Inventory.Abstractions;
using Valdarex.Inventory.Enums;

namespace Valdarex.POS;

public sealed partial class LocationDoesNotSellException : InvalidOperationException
{
	public Guid LocationId { get; }
}

public static class RegisterBinding
{
	public static async Task EnsureSellsAsync( ILocationRepository places, Guid locationId, CancellationToken ct = default )
	{
		var place = await places.GetByIdAsync( locationId, ct );

		// A location that is not found (null) passes, as does every kind other than Warehouse.
		if ( place is { Kind: LocationKind.Warehouse } )
			throw new LocationDoesNotSellException( locationId );
	}
}
