/*
 * Talks to an enrollment server whose address is supplied per call. Health, registration, join and
 * device-token redemption all go through one private sender. It builds the URL, posts an optional
 * JSON body and wraps the outcome in a ServerResult. Non-success responses are parsed into a
 * ServerError plus optional detail, with statuses and server codes mapped in a fixed precedence.
 * Transport failures and timeouts become Unreachable instead of exceptions, and a separate table
 * maps each error to a localized message key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Valdarex.Ui.Core.Infrastructure.Auth;

/// <summary>
/// Cliente HTTP del flujo de enrolamiento del servidor (contrato de
/// docs/protocol-api.md): salud, registro, ingreso, canje y diagnóstico. Usa
/// un cliente nombrado; el origen varía por llamada (la URL capturada).
/// </summary>
public class ServerEnrollmentClient
{
    private readonly IHttpClientFactory _httpFactory;
    /// <summary>
    /// A fresh client is created under this name on every send, so whatever the factory configures
    /// for it applies to all calls; each request carries a full URL, so no base address is relied
    /// on.
    /// </summary>
    public const string ClientName = "api";

    public ServerEnrollmentClient(IHttpClientFactory httpFactory)
    {
        _httpFactory = httpFactory;
    }

    // health --------------------------------------------------------------

    public async Task<ServerResult<ServerHealth>> HealthAsync(
        string serverUrl, CancellationToken ct = default)
    {
        // Health is a GET with no body. A missing status or protocol version becomes an empty
        // string while Version stays nullable, and on failure only the error is kept and any
        // detail is dropped.
        var r = await SendAsync<HealthBody>(HttpMethod.Get, serverUrl, "/api/v1/health", null, ct);
        return r.Succeeded
            ? ServerResult.Ok(
                new ServerHealth(r.Value!.Status ?? string.Empty,
                    r.Value.ProtocolVersion ?? string.Empty, r.Value.Version))
            : ServerResult.Fail<ServerHealth>(r.Error, null);
    }

    // registro (Administrador) --------------------------------------------

    public Task<ServerResult<RegisteredOrganization>> RegisterAsync(
        string serverUrl, Guid organizationId, string organizationName,
        Guid deviceId, string deviceName, string licenseToken,
        string? currentCredential = null, CancellationToken ct = default)
        => SendAsync<RegisteredOrganization>(
            HttpMethod.Post, serverUrl, "/api/v1/organizations/register",
            new
            {
                organizationId,
                organizationName,
                deviceId,
                deviceName,
                licenseToken,
                currentCredential
            }, ct);

    // ingreso de cajero ----------------------------------------------------

    public Task<ServerResult<JoinedOrganization>> JoinAsync(
        string serverUrl, string organizationCode, string email,
        string password, Guid deviceId, string deviceName,
        string licenseToken, CancellationToken ct = default,
        IReadOnlyDictionary<string, string>? fingerprintComponents = null)
        => SendAsync<JoinedOrganization>(
            HttpMethod.Post, serverUrl, "/api/v1/organizations/join",
            new
            {
                organizationCode, email, password,
                deviceId, deviceName, licenseToken, fingerprintComponents
            }, ct);

    // canje ----------------------------------------------------------------

    public Task<ServerResult<DeviceAccessToken>> RedeemAsync(
        string serverUrl, Guid deviceId, string deviceRefreshToken,
        string licenseToken, CancellationToken ct = default,
        IReadOnlyDictionary<string, string>? fingerprintComponents = null)
        => SendAsync<DeviceAccessToken>(
            HttpMethod.Post, serverUrl, "/api/v1/auth/device-token",
            new { deviceId, deviceRefreshToken, licenseToken, fingerprintComponents }, ct);

    // nucleo ---------------------------------------------------------------

    private async Task<ServerResult<T>> SendAsync<T>(
        HttpMethod method, string serverUrl, string path, object? body,
        CancellationToken ct) where T : class
    {
        try
        {
            // The server address is normalized on every call because it varies per request; the
            // fixed path, which begins with a slash, is concatenated directly after it.
            var url = $"{ServerAddress.Normalize(serverUrl)}{path}";
            using var request = new HttpRequestMessage(method, url);
            if (body is not null) request.Content = JsonContent.Create(body);
            using var response = await _httpFactory.CreateClient(ClientName)
                .SendAsync(request, ct);

            if (response.IsSuccessStatusCode)
            {
                // A success body that deserializes to null, such as a literal JSON null, is
                // reported as Unexpected rather than as a success with no value.
                var value = await response.Content.ReadFromJsonAsync<T>(ct);
                return value is null
                    ? ServerResult.Fail<T>(ServerError.Unexpected, null)
                    : ServerResult.Ok(value);
            }

            // Every non-success status goes through the shared error reader, so all four calls map
            // server errors the same way.
            var (error, detail) = await ReadErrorDetailAsync(response, ct);
            return ServerResult.Fail<T>(error, detail);
        }
        catch (HttpRequestException)
        {
            return ServerResult.Fail<T>(ServerError.Unreachable, null);
        }
        catch (System.Text.Json.JsonException)
        {
            // A success status whose body is not valid JSON is reported as Unexpected.
            return ServerResult.Fail<T>(ServerError.Unexpected, null);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // A cancellation the caller did not request is the client timeout and is also reported
            // as Unreachable; when the caller's own token is cancelled the filter fails and the
            // exception propagates.
            return ServerResult.Fail<T>(ServerError.Unreachable, null);
        }
    }

    internal static async Task<ServerError> ReadErrorAsync(
        HttpResponseMessage response, CancellationToken ct)
        => (await ReadErrorDetailAsync(response, ct)).Error;

    internal static async Task<(ServerError Error, ServerErrorDetail? Detail)>
        ReadErrorDetailAsync(HttpResponseMessage response, CancellationToken ct)
    {
        // cuerpo estándar ProblemDetails del protocolo: data.code. Cuerpo
        // ajeno o vacío no rompe el diagnóstico (se usa solo el estado).
        ErrorBody? body = null;
        // JsonException covers malformed bodies and NotSupportedException covers an unsupported
        // content type; any other exception, cancellation included, still propagates.
        try
        {
            body = await response.Content.ReadFromJsonAsync<ErrorBody>(ct);
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException
                                   or NotSupportedException) { }

        Guid? organizationId = body?.OrganizationId is { } id && id != Guid.Empty
            ? id : null;
        // Choices with a blank code are dropped and a missing name falls back to the code, e.g.
        // code "K1" with name null becomes K1/K1; an empty result later counts as no list.
        var organizations = body?.Organizations?
            .Where(o => !string.IsNullOrWhiteSpace(o.Code))
            .Select(o => new OrganizationChoice(o.Code!, o.Name ?? o.Code!))
            .ToList();
        // The body's value wins; otherwise a Retry-After header given as a delta is rounded up to
        // whole seconds, so 2.1 s becomes 3. A header given as a date is not read.
        int? retryAfter = body?.RetryAfterSeconds
            ?? (response.Headers.RetryAfter?.Delta is { } delta
                ? (int)Math.Ceiling(delta.TotalSeconds) : null);

        var error = MapError(response.StatusCode, body?.Error);
        string? required = null;
        // The required protocol version is looked for only on a protocol mismatch, first in the
        // body and then in the first value of the X-Required-Protocol-Version header.
        if (error == ServerError.ProtocolMismatch)
        {
            required = !string.IsNullOrWhiteSpace(body?.Required)
                ? body!.Required
                : response.Headers.TryGetValues(
                        "X-Required-Protocol-Version", out var values)
                    ? values.FirstOrDefault() : null;
        }

        // A detail object is built only when an organization id, choices, a retry delay or a
        // required version is present; an organization name on its own is therefore dropped.
        var detail = organizationId is null
                && (organizations is null || organizations.Count == 0)
                && retryAfter is null
                && required is null
            ? null
            : new ServerErrorDetail(
                organizationId, body?.OrganizationName, organizations,
                retryAfter, required);
        return (error, detail);
    }

    /// <summary>
    /// Arms are tried in order, so 426 wins over any code, and recognized codes come next. A 429
    /// with an unrecognized code becomes TooManyAttempts, and so does a 429 with
    /// current_credential_required, which is listed later. A 401 with no known code becomes
    /// InvalidCredentials. Example: 401 with license_invalid gives LicenseInvalid, and 500 with no
    /// body gives Unexpected.
    /// </summary>
    private static ServerError MapError(HttpStatusCode status, string? code) => code switch
    {
        _ when status == HttpStatusCode.UpgradeRequired => ServerError.ProtocolMismatch,
        "protocol_version_mismatch" => ServerError.ProtocolMismatch,
        "invalid_device_credential" => ServerError.InvalidDeviceCredential,
        "multi_device_required" => ServerError.MultiDeviceRequired,
        "organization_required" => ServerError.OrganizationRequired,
        "organization_suspended" => ServerError.OrganizationSuspended,
        "license_invalid" => ServerError.LicenseInvalid,
        "license_required" => ServerError.LicenseRequired,
        "license_wrong_organization" => ServerError.LicenseWrongOrganization,
        "device_revoked" => ServerError.DeviceRevoked,
        "organization_already_registered" => ServerError.OrganizationAlreadyRegistered,
        "device_belongs_to_another_organization" =>
            ServerError.DeviceBelongsToAnotherOrganization,
        "full_email_required" => ServerError.FullEmailRequired,
        "too_many_attempts" => ServerError.TooManyAttempts,
        _ when status == HttpStatusCode.TooManyRequests => ServerError.TooManyAttempts,
        "current_credential_required" => ServerError.CurrentCredentialRequired,
        _ when status == HttpStatusCode.Unauthorized => ServerError.InvalidCredentials,
        _ => ServerError.Unexpected
    };

    /// <summary>
    /// Read with the web JSON defaults, so camelCase fields such as retryAfterSeconds bind; every
    /// member is optional so partial bodies still parse.
    /// </summary>
    private sealed record ErrorBody(
        string? Error, Guid? OrganizationId = null,
        string? OrganizationName = null,
        List<ChoiceBody>? Organizations = null,
        int? RetryAfterSeconds = null, string? Required = null);

    private sealed record ChoiceBody(string? Code, string? Name);

    private sealed record HealthBody(
        string? Status, string? ProtocolVersion,
        string? Version = null);
}

/// <summary>
/// Clave de i18n por info de error del servidor — SOLO del adaptador de
/// presentación (la capa Infrastructure/Auth no referencia claves de UI).
/// Tabla oficial de docs/protocol-api.md; fallback error inesperado.
/// </summary>
public static class ServerErrorKeys
{
    /// <summary>
    /// Several errors share a key: LicenseInvalid and LicenseRequired both get the invalid-license
    /// text, FullEmailRequired reuses a login string, and every unlisted value, Unexpected
    /// included, falls to the unexpected-error key.
    /// </summary>
    public static string For(ServerError error) => error switch
    {
        ServerError.Unreachable => "Str_Server_Error_Unreachable",
        ServerError.MultiDeviceRequired => "Str_Server_Error_MultiDeviceRequired",
        ServerError.LicenseInvalid or ServerError.LicenseRequired =>
            "Str_Server_Error_LicenseInvalid",
        ServerError.LicenseWrongOrganization =>
            "Str_Server_Error_LicenseWrongOrganization",
        ServerError.InvalidDeviceCredential =>
            "Str_Server_Error_InvalidDeviceCredential",
        ServerError.DeviceRevoked => "Str_Server_Error_DeviceRevoked",
        ServerError.OrganizationAlreadyRegistered =>
            "Str_Server_Error_OrganizationAlreadyRegistered",
        ServerError.DeviceBelongsToAnotherOrganization =>
            "Str_Server_Error_DeviceBelongsToAnotherOrganization",
        ServerError.CurrentCredentialRequired =>
            "Str_Server_Error_CurrentCredentialRequired",
        ServerError.OrganizationSuspended => "Str_Server_Error_OrganizationSuspended",
        ServerError.TooManyAttempts => "Str_Server_Error_TooManyAttempts",
        ServerError.FullEmailRequired => "Str_Login_FullEmailRequired",
        ServerError.InvalidCredentials => "Str_Server_Error_InvalidCredentials",
        ServerError.ProtocolMismatch => "Str_Server_Error_ProtocolMismatch",
        _ => "Str_Server_Error_Unexpected"
    };
}
