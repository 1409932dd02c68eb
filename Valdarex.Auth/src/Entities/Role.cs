/*
 * Describes a syncable role whose permission links are left out of JSON, so serializing a role
 * never pulls its links along.
 */
using System.Text.Json.Serialization;
using Valdarex.Sync;

namespace Valdarex.Auth.Entities;

/// <summary>
/// A role and its permissions.
/// </summary>
public class Role : SyncableEntity
{
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// True for a built-in system role.
    /// </summary>
    public bool IsSystem { get; init; }

    [JsonIgnore]
    public ICollection<RolePermission> RolePermissions { get; init; } = new List<RolePermission>();
}
