namespace Valdarex.Inventory.Enums;

/// <summary>Points of sale vs. warehouses.</summary>
public enum LocationKind
{
    Store,
    Warehouse,
}
