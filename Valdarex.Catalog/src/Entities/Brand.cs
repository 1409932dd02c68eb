/*
 * A syncable brand: a name, empty by default, and an active flag that starts true.
 */
using Valdarex.Sync;

namespace Valdarex.Catalog.Entities;

public class Brand : SyncableEntity
{
    public string Name { get; set; } = string.Empty;

    public bool Active { get; set; } = true;
}
