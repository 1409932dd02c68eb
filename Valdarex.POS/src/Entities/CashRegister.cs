/*
 * A syncable cash register entity: the location it belongs to, a display name and an active flag.
 */
using Valdarex.Sync;

namespace Valdarex.POS.Entities;

/// <summary>
/// The cash register (box) where the cashier operates.
/// A shift is always tied to a cash register.
/// </summary>
public class CashRegister : SyncableEntity
{
    /// <summary>The location (warehouse) the cash register belongs to. In Valdarex the pair came open in 1.</summary>
    public Guid LocationId { get; set; }

    /// <summary>
    /// The name defaults to an empty string, and a new register starts active.
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>The ones sold without a register remain: deactivating them would break their history.</summary>
    public bool Active { get; set; } = true;
}
