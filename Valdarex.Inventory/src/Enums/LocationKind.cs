/*
 * Distinguishes the two kinds of location: store and warehouse.
 */
namespace Valdarex.Inventory.Enums;

public enum LocationKind
{
  Store = 0,
  Warehouse = 1,
}
