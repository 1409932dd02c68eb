/*
 * Builds one organization with a store and a warehouse already registered in a shared
 * InventoryFakes. Tests then receive stock as new lots and read back a single lot's stock at one
 * location.
 */
using Valdarex.Inventory.Entities;
using Valdarex.Inventory.Enums;

namespace Valdarex.Tests.Inventory;

/// <summary>One organization with a store and a warehouse over the in-memory repositories.</summary>
internal sealed class InventoryWorld
{
    public Guid Org { get; } = Guid.NewGuid();
    public Guid User { get; } = Guid.NewGuid();
    public InventoryFakes Db { get; } = new();
    public Location Store { get; }
    public Location Warehouse { get; }

    public InventoryWorld()
    {
        Store = new Location { OrganizationId = Org, Name = "Tienda", Kind = LocationKind.Store };
        Warehouse = new Location { OrganizationId = Org, Name = "Almacén", Kind = LocationKind.Warehouse };
        Db.Locations.AddRange([Store, Warehouse]);
    }

    /// <summary>A lot of the product entered at a location with the given stock.</summary>
    public Lot Receive(Guid productId, Location at, decimal quantity, DateTime createdAt, decimal unitCost = 1m)
    {
        // The code comes from the current lot count, so lots added only through this helper get
        // distinct codes.
        var lot = new Lot
        {
            OrganizationId = Org, ProductId = productId, Code = "L" + Db.Lots.Count,
            FinalUnitCost = unitCost, AppliedRate = 1m, CreatedAt = createdAt,
        };
        Db.Lots.Add(lot);
        // Stock arrives only as an Entry movement; ResultingStock equals the quantity because the
        // lot is new.
        Db.Movements.Add(new LotMovement
        {
            LotId = lot.Id, LocationId = at.Id, Type = LotMovementType.Entry,
            Quantity = quantity, ResultingStock = quantity, UserId = User,
        });
        return lot;
    }

    /// <summary>
    /// Unlike StockOf, which covers every lot of a product, this reads one lot at one location.
    /// </summary>
    public decimal LotStock(Lot lot, Location at)
        => Db.Movements.Where(m => m.LotId == lot.Id && m.LocationId == at.Id).Sum(m => m.Quantity);
}
