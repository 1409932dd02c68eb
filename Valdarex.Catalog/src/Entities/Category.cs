/*
 * A syncable product category: a name and an active flag, on by default.
 */
using Valdarex.Sync;

namespace Valdarex.Catalog.Entities;

/// <summary>A product category.</summary>
public class Category : SyncableEntity
{
    public string Name { get; set; } = string.Empty;

    public bool Active { get; set; } = true;
}
