/*
 * Links a user to a role; both navigations are left out of JSON, so only the two ids serialize.
 */
using System.Text.Json.Serialization;

namespace Valdarex.Auth.Entities;

/// <summary>
/// The link between users and roles.
/// </summary>
public class UserRole
{
    public Guid UserId { get; init; }

    public Guid RoleId { get; init; }

    [JsonIgnore]
    public User User { get; init; } = null!;

    [JsonIgnore]
    public Role Role { get; init; } = null!;
}
