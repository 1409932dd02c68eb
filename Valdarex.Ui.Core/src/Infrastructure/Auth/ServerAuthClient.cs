using System.Net.Http.Json;
using System.Text.Json;

namespace Valdarex.Ui.Core.Infrastructure.Auth;

/// <summary>Protocol and reachability of the configured server.</summary>
/// <param name="Status">Status reported by the server.</param>
/// <param name="ProtocolVersion">Wire version the server speaks.</param>
public sealed record ServerHealth(string Status, string ProtocolVersion);

/// <summary>Result of linking this desktop to an organization.</summary>
public sealed record RegisteredOrganization(string OrganizationCode, string DeviceRefreshToken);

/// <summary>An organization this client has already linked, as listed by the server.</summary>
public sealed record JoinedOrganization(
    Guid OrganizationId,
    string OrganizationName,
    string OrganizationCode,
    string DeviceRefreshToken,
    string? License = null);

/// <summary>Short-lived access token for this device within an organization.</summary>
/// <param name="OrganizationLicenseIssuedByServer">True when <see cref="License" /> was issued by the server.</param>
/// <param name="OrganizationLicenseExpiresAt">The server's expiry for that license.</param>
public sealed record DeviceAccessToken(
    string AccessToken,
    DateTime ExpiresAt,
    Guid OrganizationId,
    Guid DeviceId,
    string? License = null,
    bool OrganizationLicenseIssuedByServer = false,
    DateOnly? OrganizationLicenseExpiresAt = null);
