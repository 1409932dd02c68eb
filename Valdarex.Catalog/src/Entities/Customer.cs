/*
 * A syncable customer record: a name, optional phone, email and notes, and an active flag that
 * starts true.
 */
using Valdarex.Sync;

namespace Valdarex.Catalog.Entities;

/// <summary>A customer of the organization.</summary>
public class Customer : SyncableEntity
{
    public string Name { get; set; } = string.Empty;

    public string? Phone { get; set; }

    public string? Email { get; set; }

    public string? Notes { get; set; }

    public bool Active { get; set; } = true;
}
