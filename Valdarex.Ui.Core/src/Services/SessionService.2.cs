namespace Valdarex.Ui.Core.Services;

/// <summary>
/// Abstracts session state management.
/// </summary>
public class SessionService : ISessionService, ISessionStartedSource
{
    /// <summary>
    /// Fired once per real session start: <see cref="SetSession"/> with a
    /// non-empty user id — the signed-out session's <see cref="Guid.Empty"/>
    /// is the one overwrite that does not start a session.
    /// </summary>
    public event Action? SessionStarted;

    /// <summary>
    /// Fires on every <see cref="ClearSession"/>, including repeats.
    /// </summary>
    public event Action? SessionEnded;

    /// <summary>
    /// Gets a value indicating whether there is an active authenticated session.
    /// </summary>
    public bool IsAuthenticated { get; private set; }

    /// <summary>
    /// Gets the active user identifier.
    /// </summary>
    public Guid UserId { get; private set; }
    /// <summary>
    /// Gets the active organization identifier.
    /// </summary>
    public Guid OrganizationId { get; private set; }
    /// <summary>
    /// Gets the active device identifier.
    /// </summary>
    public Guid DeviceId { get; private set; }

    /// <summary>
    /// Gets the signed-in user's name, or an empty string when not logged in.
    /// </summary>
    public string UserName { get; private set; } = string.Empty;
    /// <summary>
    /// Gets the signed-in user's e-mail address, or an empty string when not logged in.
    /// </summary>
    public string UserEmail { get; private set; } = string.Empty;
    /// <summary>
    /// Gets the permission keys granted to this user, or an empty list when not logged in.
    /// </summary>
    public IReadOnlyList<string> PermissionKeys { get; private set; } = Array.Empty<string>();

    /// <summary>
    /// The bearer token for server calls, held in memory only.
    /// </summary>
    public string AccessToken { get; private set; } = string.Empty;

    /// <summary>
    /// The refresh token, kept so the same session can be re-presented
    /// to the server without signing in again.
    /// </summary>
    public string RefreshToken { get; private set; } = string.Empty;

    /// <summary>
    /// Activates a new session.
    /// </summary>
    public void SetSession(Guid userId, Guid organizationId, Guid deviceId, string name, string email,
        IReadOnlyList<string> permissions, string accessToken, string refreshToken)
    {
        UserId         = userId;
        OrganizationId = organizationId;
        DeviceId       = deviceId;
        UserName       = name;
        UserEmail      = email;
        PermissionKeys = permissions;
        AccessToken    = accessToken;
        RefreshToken   = refreshToken;
        IsAuthenticated = true;

        // The signed-out session is SetSession(Empty, Empty …) — not a
        // start, and it fires nothing.
        if (userId != Guid.Empty) SessionStarted?.Invoke();
    }

    /// <summary>
    /// Swaps the cached grants in place for the existing session. No-op
    /// without a session, and not a start.
    /// </summary>
    public void SetPermissions(IReadOnlyList<string> permissions)
    {
        if (IsAuthenticated && UserId != Guid.Empty)
            PermissionKeys = permissions;
    }

    /// <summary>
    /// Ends the active session and clears permissions.
    /// </summary>
    public void ClearSession()
    {
        IsAuthenticated = false;
        UserId         = Guid.Empty;
        OrganizationId = Guid.Empty;
        DeviceId       = Guid.Empty;
        UserName       = string.Empty;
        UserEmail      = string.Empty;
        PermissionKeys = Array.Empty<string>();
        AccessToken    = string.Empty;
        RefreshToken   = string.Empty;

        SessionEnded?.Invoke();
    }

    /// <summary>
    /// Checks if the user has a specific permission.
    /// </summary>
    public bool Can(string permissionKey)
        => IsAuthenticated && PermissionKeys.Contains(permissionKey);
}
