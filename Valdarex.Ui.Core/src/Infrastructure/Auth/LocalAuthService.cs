namespace Valdarex.Ui.Core.Infrastructure.Auth;

/// <summary>
/// Result of a successful local authentication.
/// Contains everything needed to populate UserSession.
/// </summary>
public record LocalAuthResult(
    Guid UserId,
    Guid OrganizationId,
    Guid DeviceId,
    string UserName,
    string UserEmail,
    IReadOnlyList<string> PermissionKeys,
    bool MustChangePassword = false);

/// <summary>
/// Lightweight user record for the kiosk PIN grid.
/// No permission data — just what's needed to display and identify.
/// </summary>
public record LocalUserSummary(
    Guid Id,
    string Name,
    string Email,
    string RoleLabel,
    bool RoleIsSystem = false,
    bool HasPin = false,
    int PinLength = 0);
