using Valdarex.Inventory.Enums;
using Valdarex.Sync;

namespace Valdarex.Inventory.Entities;

/// <summary>A store or a warehouse that holds stock. The licence caps the active ones per kind.</summary>
public class Location : SyncableEntity
{
    public string Name { get; set; } = string.Empty;

    public LocationKind Kind { get; init; }

    public bool Active { get; set; } = true;
}
