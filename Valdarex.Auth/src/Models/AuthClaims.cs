namespace Valdarex.Auth.Models;

/// <summary>
/// The claims of a sign-in: who acted under which organization, as which registered device.
/// </summary>
public class AuthClaims
{
    /// <summary>The acting user.</summary>
    public Guid UserId { get; init; }

    /// <summary>The organization the user acts under.</summary>
    public Guid OrganizationId { get; init; }

    /// <summary>The registered device.</summary>
    public Guid DeviceId { get; init; }

    /// <summary>The signed-in email.</summary>
    public string Email { get; init; } = string.Empty;

    /// <summary>The signed-in name.</summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>Permission keys this sign-in carries.</summary>
    public IReadOnlyList<string> PermissionKeys { get; init; } = Array.Empty<string>();
}
