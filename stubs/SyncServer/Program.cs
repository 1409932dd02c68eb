/*
 * STAND-IN, not part of the product: a small replacement for the company sync server the devices
 * talk to (default http://localhost:5000, the client's fallback; another address with --urls or the
 * ASPNETCORE_URLS/urls setting). Start it with `dotnet run --project stubs/SyncServer`.
 *
 * Its sync endpoints (api/v1/sync/...) do the real work, in memory: they keep what each device of an
 * organization pushes, give it to the other devices on pull and in the snapshot, answer verify
 * from what they hold, and refuse a revoked device. Enrollment and the device token (sign-in) are
 * a plain stand-in: joining needs an e-mail of a user the organization has synced and the device's
 * own licence (a device that brings none is answered license_required), the password is not
 * checked, and neither the join nor the device-token answer ever carries a licence. The vendor operator endpoints
 * answer in their error shape only: no operator signs in, and every licence request is refused.
 * No licence is checked here: the devices keep their own licence check.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Valdarex.Sync;
using Valdarex.Sync.Protocol;

namespace Valdarex.Stubs.SyncServer;

public static class Program
{
    public const string DefaultUrl = "http://localhost:5000";

    public static void Main(string[] args) => Build(args).Run();

    /// <summary>
    /// Builds the server without starting it. <paramref name="configure"/> may change the builder
    /// before it is built (a test host, another setting).
    /// </summary>
    public static WebApplication Build(string[] args, Action<WebApplicationBuilder>? configure = null)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"]))
            builder.WebHost.UseUrls(DefaultUrl);
        builder.Services.AddSingleton<SyncStore>();
        configure?.Invoke(builder);

        var app = builder.Build();
        // Read per request, so a server "upgraded" while devices hold tokens is seen at once.
        string protocol() => app.Configuration["ProtocolVersion"] ?? SyncConstants.ProtocolVersion;

        // A device speaking another protocol is told which one this server needs.
        app.Use(async (http, next) =>
        {
            var path = http.Request.Path;
            if (path.StartsWithSegments("/api/v1") && !path.StartsWithSegments("/api/v1/health")
                && http.Request.Headers.TryGetValue("X-Protocol-Version", out var sent)
                && !SameProtocol(sent.ToString(), protocol()))
            {
                http.Response.Headers["X-Required-Protocol-Version"] = protocol();
                await Error(StatusCodes.Status426UpgradeRequired, "protocol_version_mismatch", new { required = protocol() })
                    .ExecuteAsync(http);
                return;
            }
            await next(http);
        });

        MapEnrollment(app, protocol);
        MapSync(app);
        MapOperator(app);
        return app;
    }

    // A. Enrollment and device token (sign-in stand-in) ---------------------------------------

    private static void MapEnrollment(WebApplication app, Func<string> protocol)
    {
        app.MapGet("/api/v1/health", () => Results.Json(new { status = "ok", protocolVersion = protocol(), version = "stand-in" }));

        app.MapPost("/api/v1/organizations/register", (RegisterBody body, SyncStore store) =>
        {
            if (body.OrganizationId == Guid.Empty || body.DeviceId == Guid.Empty)
                return Error(StatusCodes.Status400BadRequest, "invalid_input");
            var device = store.Read(s => s.Device(body.DeviceId));
            if (device is not null && device.OrganizationId != body.OrganizationId)
                return Error(StatusCodes.Status409Conflict, "device_belongs_to_another_organization");

            var organization = store.Read(s => s.Organization(body.OrganizationId));
            if (organization is not null)
            {
                // Registering again is for a device of the organization that proves its credential.
                if (device is null || string.IsNullOrEmpty(body.CurrentCredential))
                    return Error(StatusCodes.Status409Conflict, "organization_already_registered");
                if (device.RefreshToken != body.CurrentCredential)
                    return Error(StatusCodes.Status401Unauthorized, "invalid_device_credential");
            }
            organization ??= store.CreateOrganization(body.OrganizationId, body.OrganizationName ?? string.Empty);
            var token = store.Enroll(organization.Id, body.DeviceId, body.DeviceName ?? string.Empty);
            return Results.Json(new { organizationCode = organization.Code, deviceRefreshToken = token });
        });

        app.MapPost("/api/v1/organizations/join", (JoinBody body, SyncStore store) =>
        {
            if (body.DeviceId == Guid.Empty || string.IsNullOrWhiteSpace(body.Email) || string.IsNullOrEmpty(body.Password))
                return Error(StatusCodes.Status401Unauthorized, "invalid_credentials");

            ServerOrganization? organization;
            if (string.IsNullOrWhiteSpace(body.OrganizationCode))
            {
                var all = store.Read(s => s.Organizations);
                if (all.Count != 1)
                    return Error(StatusCodes.Status409Conflict, "organization_required",
                        new { organizations = all.Select(o => new { code = o.Code, name = o.Name }) });
                organization = all[0];
            }
            else
            {
                organization = store.Read(s => s.OrganizationByCode(body.OrganizationCode));
                if (organization is null) return Error(StatusCodes.Status401Unauthorized, "invalid_credentials");
            }

            var device = store.Read(s => s.Device(body.DeviceId));
            if (device is not null && device.OrganizationId != organization.Id)
                return Error(StatusCodes.Status409Conflict, "device_belongs_to_another_organization");
            if (device?.RevokedAt is not null)
                return Error(StatusCodes.Status403Forbidden, "device_revoked");

            // The person must be one of the organization's synced users; the password is not checked.
            var known = store.LivePayloads(organization.Id, "User").Any(u =>
                u.EnumerateObject().Any(p => string.Equals(p.Name, "Email", StringComparison.OrdinalIgnoreCase)
                    && p.Value.ValueKind == JsonValueKind.String
                    && string.Equals(p.Value.GetString(), body.Email.Trim(), StringComparison.OrdinalIgnoreCase)));
            if (!known) return Error(StatusCodes.Status401Unauthorized, "invalid_credentials");

            // No licence can be issued here: a device that brings none is asked for one.
            if (string.IsNullOrWhiteSpace(body.LicenseToken))
                return Error(StatusCodes.Status403Forbidden, "license_required",
                    new { organizationId = organization.Id, organizationName = organization.Name });

            var token = store.Enroll(organization.Id, body.DeviceId, body.DeviceName ?? string.Empty);
            return Results.Json(new
            {
                organizationId = organization.Id,
                organizationName = organization.Name,
                organizationCode = organization.Code,
                deviceRefreshToken = token,
                license = (string?)null,
            });
        });

        app.MapPost("/api/v1/auth/device-token", (DeviceTokenBody body, SyncStore store) =>
        {
            var device = store.Read(s => s.Device(body.DeviceId));
            if (device is null || string.IsNullOrEmpty(body.DeviceRefreshToken) || device.RefreshToken != body.DeviceRefreshToken)
                return Error(StatusCodes.Status401Unauthorized, "invalid_device_credential");
            if (device.RevokedAt is not null)
                return Error(StatusCodes.Status403Forbidden, "device_revoked");

            var grant = store.IssueToken(device, out var accessToken);
            return Results.Json(new
            {
                accessToken,
                expiresAt = grant.ExpiresAt,
                organizationId = grant.OrganizationId,
                deviceId = grant.DeviceId,
                // No licence ever comes from this stand-in.
                license = (string?)null,
                organizationLicenseIssuedByServer = false,
                organizationLicenseExpiresAt = (DateOnly?)null,
            });
        });
    }

    // B. Sync ------------------------------------------------------------------------------

    private static void MapSync(WebApplication app)
    {
        var sync = app.MapGroup("/api/v1/sync");

        sync.MapPost("/push", (HttpContext http, SyncPushRequest body, SyncStore store) =>
            Authorized(http, store, grant => Results.Json(store.Push(grant.OrganizationId, body.Events))));

        sync.MapGet("/pull", (HttpContext http, long? after, SyncStore store) =>
            Authorized(http, store, grant =>
                Results.Json(store.Pull(grant.OrganizationId, after ?? 0, SyncConstants.DefaultPullLimit))));

        sync.MapGet("/snapshot", async (HttpContext http, long? asOf, string? afterType, long? afterSequence, SyncStore store) =>
        {
            var refusal = Authorized(http, store, _ => null);
            if (refusal is not null)
            {
                await refusal.ExecuteAsync(http);
                return;
            }
            var grant = Grant(http, store)!;
            var last = store.LastSequence(grant.OrganizationId);
            if (last == 0)
            {
                // Nothing pushed yet: there is no snapshot to offer, the ordinary pull follows.
                await Error(StatusCodes.Status404NotFound, "snapshot_not_available").ExecuteAsync(http);
                return;
            }

            // The snapshot as of the sequence the device started from, so a download resumes over
            // the same content; a new one when none was named.
            var at = asOf is { } a && a > 0 && a <= last ? a : last;
            var state = store.StateAsOf(grant.OrganizationId, at);
            var photos = state.Where(t => t.Type == PhotoType).SelectMany(t => t.Events).Count();
            var tables = state.Where(t => t.Type != PhotoType).ToList();

            http.Response.ContentType = "application/x-ndjson";
            await WriteLineAsync(http, new SnapshotLine
            {
                Kind = SnapshotLine.HeaderKind,
                AsOfSequence = at,
                Photos = photos,
                Tables = tables.Select(t => new SnapshotTable(t.Type, t.Events.Count)).ToList(),
            });

            var resumeAt = afterType is null ? -1 : tables.FindIndex(t => t.Type == afterType);
            for (var i = Math.Max(resumeAt, 0); i < tables.Count; i++)
            {
                var events = tables[i].Events.AsEnumerable();
                if (i == resumeAt) events = events.Where(e => e.ServerSequence > (afterSequence ?? 0));
                foreach (var page in events.Chunk(SyncConstants.DefaultPullLimit))
                {
                    await WriteLineAsync(http, new SnapshotLine
                    {
                        Kind = SnapshotLine.EventsKind,
                        Type = tables[i].Type,
                        Events = page.Select(FromSnapshot).ToList(),
                        LastSequence = page[^1].ServerSequence!.Value,
                    });
                }
            }
            await WriteLineAsync(http, new SnapshotLine { Kind = SnapshotLine.EndKind, LastSequence = at });
        });

        sync.MapGet("/snapshot/photos", (HttpContext http, long asOf, long? after, SyncStore store) =>
            Authorized(http, store, grant =>
            {
                var photos = store.StateAsOf(grant.OrganizationId, asOf)
                    .Where(t => t.Type == PhotoType).SelectMany(t => t.Events)
                    .Where(e => e.ServerSequence > (after ?? 0))
                    .ToList();
                var page = photos.Take(PhotosPage).ToList();
                return Results.Json(new SnapshotPhotosResponse
                {
                    Events = page.Select(FromSnapshot).ToList(),
                    AsOfSequence = asOf,
                    LastSequence = page.Count > 0 ? page[^1].ServerSequence!.Value : after ?? 0,
                    HasMore = photos.Count > page.Count,
                });
            }));

        sync.MapGet("/verify", (HttpContext http, SyncStore store) =>
            Authorized(http, store, grant => Results.Json(TableFingerprints.Verify(store, grant.OrganizationId))));

        sync.MapGet("/verify/{entityType}", (HttpContext http, string entityType, SyncStore store) =>
            Authorized(http, store, grant => Results.Json(TableFingerprints.Rows(store, grant.OrganizationId, entityType))));

        // The device roster and revoke (sign-in side, but answered for the sync devices held here).
        sync.MapGet("/devices", (HttpContext http, SyncStore store) =>
            Authorized(http, store, grant =>
            {
                var devices = store.Read(s => s.DevicesOf(grant.OrganizationId));
                return Results.Json(new
                {
                    active = devices.Count(d => d.RevokedAt is null),
                    licenseExpiresAt = (DateOnly?)null,
                    devices = devices.Select(d => new
                    {
                        id = d.Id,
                        name = d.Name,
                        joinedAt = d.JoinedAt,
                        lastSeenAt = d.LastSeenAt,
                        licenseExpiresAt = (DateOnly?)null,
                        revokedAt = d.RevokedAt,
                        isThisDevice = d.Id == grant.DeviceId,
                    }),
                });
            }));

        sync.MapPost("/devices/{deviceId:guid}/revoke", (HttpContext http, Guid deviceId, SyncStore store) =>
            Authorized(http, store, grant => store.Revoke(grant.OrganizationId, deviceId)
                ? Results.NoContent()
                : Error(StatusCodes.Status404NotFound, "device_not_found")));
    }

    private const string PhotoType = "ProductImage";
    private const int PhotosPage = 20;

    /// <summary>A held event as the snapshot hands it out: marked as materialized from the snapshot.</summary>
    private static ChangeLog FromSnapshot(ChangeLog evt) => new()
    {
        Id = evt.Id,
        OrganizationId = evt.OrganizationId,
        EntityType = evt.EntityType,
        EntityId = evt.EntityId,
        Operation = evt.Operation,
        Payload = evt.Payload,
        FieldChanges = SnapshotJson.SnapshotMarker,
        DeviceId = evt.DeviceId,
        UserId = evt.UserId,
        ProtocolVersion = evt.ProtocolVersion,
        CreatedAt = evt.CreatedAt,
        SyncedAt = evt.SyncedAt,
        ServerAppliedAt = evt.ServerAppliedAt,
        ServerSequence = evt.ServerSequence,
    };

    private static async Task WriteLineAsync(HttpContext http, SnapshotLine line)
    {
        await http.Response.WriteAsync(JsonSerializer.Serialize(line, SnapshotJson.Options) + "\n", http.RequestAborted);
    }

    private static AccessGrant? Grant(HttpContext http, SyncStore store)
    {
        var header = http.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
            ? store.Grant(header["Bearer ".Length..].Trim())
            : null;
    }

    /// <summary>
    /// Runs <paramref name="answer"/> for a device holding a live access token; an unknown or
    /// expired token gets a bare 401, a revoked device a 403 device_revoked.
    /// </summary>
    private static IResult? Authorized(HttpContext http, SyncStore store, Func<AccessGrant, IResult?> answer)
    {
        var grant = Grant(http, store);
        if (grant is null) return Results.Unauthorized();
        if (store.Read(s => s.Device(grant.DeviceId))?.RevokedAt is not null)
            return Error(StatusCodes.Status403Forbidden, "device_revoked");
        return answer(grant);
    }

    // C. Vendor operator console (stand-in: no operator signs in, no licence is issued) --------

    private static void MapOperator(WebApplication app)
    {
        var operatorApi = app.MapGroup("/api/v1/operator");
        operatorApi.MapGet("/licenses/status", () => Results.Json(new
        {
            state = "not_configured",
            keyId = (string?)null,
            keyValidUntil = (DateOnly?)null,
            message = "This stand-in server issues no licences.",
        }));
        operatorApi.MapPost("/licenses/local", () => Error(StatusCodes.Status503ServiceUnavailable, "server_key_not_configured"));
        operatorApi.MapPost("/organizations/{id}/licenses", () => Error(StatusCodes.Status503ServiceUnavailable, "server_key_not_configured"));
        operatorApi.MapPost("/auth/login", () => Error(StatusCodes.Status401Unauthorized, "invalid_credentials"));
        operatorApi.MapFallback(() => Error(StatusCodes.Status401Unauthorized, "invalid_credentials"));
    }

    // Shared ---------------------------------------------------------------------------------

    /// <summary>The error body the clients read: { error, ... }.</summary>
    private static IResult Error(int status, string code, object? extra = null)
    {
        var body = new Dictionary<string, object?> { ["error"] = code };
        if (extra is not null)
            foreach (var property in JsonSerializer.SerializeToElement(extra, SnapshotJson.Options).EnumerateObject())
                body[property.Name] = property.Value;
        return Results.Json(body, statusCode: status);
    }

    /// <summary>Whether two protocol versions agree on major and minor.</summary>
    private static bool SameProtocol(string sent, string own)
    {
        static (int, int)? Read(string text)
        {
            var parts = text.Trim().TrimStart('v', 'V').Split('.');
            if (!int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var major)) return null;
            var minor = 0;
            if (parts.Length > 1 && !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out minor)) return null;
            return (major, minor);
        }
        return Read(sent) is { } a && Read(own) is { } b && a == b;
    }

    private sealed record RegisterBody(
        Guid OrganizationId, string? OrganizationName, Guid DeviceId, string? DeviceName,
        string? LicenseToken, string? CurrentCredential);

    private sealed record JoinBody(
        string? OrganizationCode, string? Email, string? Password, Guid DeviceId, string? DeviceName,
        string? LicenseToken, Dictionary<string, string>? FingerprintComponents);

    private sealed record DeviceTokenBody(
        Guid DeviceId, string? DeviceRefreshToken, string? LicenseToken, Dictionary<string, string>? FingerprintComponents);
}
