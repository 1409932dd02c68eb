/*
 * Links a role to a permission by their ids; JSON omits the Role back-reference but keeps the
 * Permission.
 */
using System.Text.Json.Serialization;

namespace Valdarex.Auth.Entities;

/// <summary>
/// The link between roles and permissions.
/// </summary>
public class RolePermission
{
    public Guid RoleId { get; init; }

    public Guid PermissionId { get; init; }

    [JsonIgnore]
    public Role Role { get; init; } = null!;

    public Permission Permission { get; init; } = null!;
}
