/*
 * Kinds of lot movement, each recording a change to stock.
 */
namespace Valdarex.Inventory.Enums;

public enum LotMovementType
{
  Entry = 0,
  Sale = 1,
  Cancellation = 2,
  Correction = 3,
  Transfer = 4,
  WriteOff = 5,
}
