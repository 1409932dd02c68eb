namespace Valdarex.Ui.Core.Infrastructure.Auth;

/// <summary>
/// The long-lived token that stands this machine in for a user after enrollment.
/// It is never a session, so it carries no user id.
/// </summary>
public sealed record DeviceCredential(string OrganizationCode, string RefreshToken);
