namespace Valdarex.Inventory.Enums;

/// <summary>
/// Direction/semantics of a movement. Positive QtyDelta = stock added to the lot at the
/// movement's location; negative = stock removed.
/// </summary>
public enum LotMovementType
{
    /// <summary>Initial stock entry creating or increasing lots.</summary>
    Entry = 0,
    /// <summary>Stock consumed by a sale. Negative delta.</summary>
    Sale = 1,
    /// <summary>Reversal of a sale. Positive delta.</summary>
    Cancellation = 2,
    /// <summary>Administrative adjustment. Either sign.</summary>
    Correction = 3,
    /// <summary>Inter-location transfer pair (StockTransfer). Source −, destination +.</summary>
    Transfer = 4,
    /// <summary>Shrinkage off the books.</summary>
    WriteOff = 5,
}
