using System.Text.Json.Serialization;
using Valdarex.Sync;

namespace Valdarex.Auth.Entities;

/// <summary>
/// A user of the organization. Deletion is soft (DeletedAt); the roles come through
/// <see cref="UserRoles"/>.
/// </summary>
public class User : SyncableEntity
{
    public string Name { get; set; } = string.Empty;

    /// <summary>The sign-in address, unique within an organization.</summary>
    public string Email { get; set; } = string.Empty;

    public string PasswordHash { get; set; } = string.Empty;

    /// <summary>Hash of the quick-access PIN; empty when the user has none.</summary>
    public string? PinHash { get; set; }

    /// <summary>Digits of the PIN, so the keypad knows when it is complete.</summary>
    public int? PinLength { get; set; }

    /// <summary>The next sign-in asks for a new password.</summary>
    public bool MustChangePassword { get; set; }

    public DateTime? EmailVerifiedAt { get; set; }

    /// <summary>Culture name of the user's interface language; empty follows the device.</summary>
    public string? PreferredLanguage { get; set; }

    public string? JobTitle { get; set; }

    [JsonIgnore]
    public ICollection<UserRole> UserRoles { get; init; } = new List<UserRole>();
}
