using System;
using System.Text.Json.Serialization;

namespace Valdarex.Ui.Core.Infrastructure.Auth;

/// <summary>Respuesta de GET /api/health.</summary>
public sealed record ServerHealth(
    string Status,
    string ProtocolVersion,
    string? Version = null);

/// <summary>Organización registrada: código de la orga y refresh token del device.</summary>
public sealed record RegisteredOrganization(
    string OrganizationCode,
    string DeviceRefreshToken);

/// <summary>
/// Organización a la que el device se ha unido, con su refresh token y,
/// opcionalmente, la licencia de la orga.
/// </summary>
public sealed record JoinedOrganization(
    Guid OrganizationId,
    string OrganizationName,
    string OrganizationCode,
    string DeviceRefreshToken,
    string? License = null);

/// <summary>
/// Access token de device devuelto por el server.
/// El cliente lo guarda junto con su refresh token para regeneración automática.
/// </summary>
/// <param name="License">Licencia de la orga del device devuelta por el server.</param>
/// <param name="OrganizationLicenseIssuedByServer">
/// True cuando <paramref name="License"/> es la que el server sirvió para esta orga.
/// </param>
/// <param name="OrganizationLicenseExpiresAt">
/// Vencimiento de la licencia activa de la orga. Null cuando no hay vencimiento.
/// </param>
public sealed record DeviceAccessToken(
    string AccessToken,
    DateTime ExpiresAt,
    Guid OrganizationId,
    Guid DeviceId,
    string? License = null,
    bool OrganizationLicenseIssuedByServer = false,
    DateOnly? OrganizationLicenseExpiresAt = null);
