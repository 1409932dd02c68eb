using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Valdarex.Ui.Core.Infrastructure.Auth;

// Talks to the Valdarex enrollment / auth endpoints. Pure function of its inputs: no session, no storage,
// no global state — the login drivers (SuperAdmin join vs. an existing device reconnect) own those.
// Raw transport is out here; `ServerErrorKeys` is the seam that renders a failure into front-end text.
public class ServerEnrollmentClient
{
    private readonly IHttpClientFactory _httpFactory;

    // Named client resolved per call: the device keeps its own base URL,
    // the one it connects to, which need not match the configured catalog address.
    public const string ClientName = "api";

    public ServerEnrollmentClient(IHttpClientFactory httpFactory)
    {
        _httpFactory = httpFactory;
    }

    // GET /api/v1/health. Reachability + protocol gate, probed by the discovery screen BEFORE anyone logs in.
    // Unauthenticated on purpose.
    public async Task<ServerResult<ServerHealth>> HealthAsync(
        string serverUrl, CancellationToken ct = default)
    {
        var result = await SendAsync<HealthBody>(HttpMethod.Get, serverUrl, "/api/v1/health", null, ct);
        if (!result.Succeeded || result.Value is null)
            return ServerResult.Fail<ServerHealth>(result.Error);

        return ServerResult.Ok(new ServerHealth(result.Value.Status ?? string.Empty, result.Value.ProtocolVersion ?? string.Empty));
    }

    // POST /api/v1/organizations/register. The ONLY branch-less sign-in: no organization exists yet.
    // Works once (bootstrap) or when the signed-in administrator passes their current credential.
    public Task<ServerResult<RegisteredOrganization>> RegisterAsync(
        string serverUrl,
        Guid organizationId,
        string organizationName,
        Guid deviceId,
        string deviceName,
        string licenseToken,
        string? currentCredential = null,
        CancellationToken ct = default) =>
        SendAsync<RegisteredOrganization>(HttpMethod.Post, serverUrl, "/api/v1/organizations/register",
            new
            {
                organizationId,
                organizationName,
                deviceId,
                deviceName,
                licenseToken,
                currentCredential
            }, ct);

    // POST /api/v1/organizations/join. New branches sign in with the SAME email they use everywhere —
    // a bare username is rejected, so one identity serves every organization.
    //
    // `fingerprintComponents` is the hardware fingerprint broken into its named parts; null leaves it out.
    public Task<ServerResult<JoinedOrganization>> JoinAsync(
        string serverUrl,
        string organizationCode,
        string email,
        string password,
        Guid deviceId,
        string deviceName,
        string licenseToken,
        CancellationToken ct = default,
        IReadOnlyDictionary<string, string>? fingerprintComponents = null) =>
        SendAsync<JoinedOrganization>(HttpMethod.Post, serverUrl, "/api/v1/organizations/join",
            new
            {
                organizationCode,
                email,
                password,
                deviceId,
                deviceName,
                licenseToken,
                fingerprintComponents
            }, ct);

    // POST /api/v1/auth/device-token. A device that already knows its identity swaps the refresh credential
    // for a short-lived bearer token.
    public Task<ServerResult<DeviceAccessToken>> RedeemAsync(
        string serverUrl,
        Guid deviceId,
        string deviceRefreshToken,
        string licenseToken,
        CancellationToken ct = default,
        IReadOnlyDictionary<string, string>? fingerprintComponents = null) =>
        SendAsync<DeviceAccessToken>(HttpMethod.Post, serverUrl, "/api/v1/auth/device-token",
            new { deviceId, deviceRefreshToken, licenseToken, fingerprintComponents }, ct);

    private async Task<ServerResult<T>> SendAsync<T>(HttpMethod method, string serverUrl, string path,
        object? body, CancellationToken ct) where T : class
    {
        // A NEW request per call: the same HttpRequestMessage can only be sent once, and each one holds its
        // own JSON content stream.
        using var request = new HttpRequestMessage(method, serverUrl.TrimEnd('/') + path);
        if (body is not null)
            request.Content = JsonContent.Create(body);
        request.Options.Set(ServerTrustHandler.ServerUrlOptionKey, serverUrl);

        var http = _httpFactory.CreateClient(ClientName);
        HttpResponseMessage response;
        try
        {
            response = await http.SendAsync(request, ct);
        }
        // Transport failed before any status came back — the ONLY case this layer classifies as unreachable.
        catch (HttpRequestException) { return ServerResult.Fail<T>(ServerError.Unreachable); }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            return ServerResult.Fail<T>(ServerError.Unreachable);          // request timeout
        }

        using var ownedResponse = response;
        if (response.IsSuccessStatusCode)
        {
            try
            {
                var value = await response.Content.ReadFromJsonAsync<T>(ct);
                return value is null
                    ? ServerResult.Fail<T>(ServerError.Unexpected)
                    : ServerResult.Ok(value);
            }
            catch (JsonException) { return ServerResult.Fail<T>(ServerError.Unexpected); }
            catch (NotSupportedException) { return ServerResult.Fail<T>(ServerError.Unexpected); }
        }

        var detail = await ReadErrorDetailAsync(response, ct);
        return ServerResult.Fail<T>(detail.Error, detail.Detail);
    }

    internal static async Task<ServerError> ReadErrorAsync(HttpResponseMessage response, CancellationToken ct) =>
        (await ReadErrorDetailAsync(response, ct)).Error;

    // Reads the body on a failure the SERVER answered and classifies it. Split out so the mapping stays pure
    // to test: no HttpClient, no handler, no network.
    internal static async Task<(ServerError Error, ServerErrorDetail? Detail)> ReadErrorDetailAsync(
        HttpResponseMessage response, CancellationToken ct)
    {
        ErrorBody? error = null;
        try { error = await response.Content.ReadFromJsonAsync<ErrorBody>(ct); }
        catch (JsonException) { /* non-JSON error body (proxy page, etc.) — fall through to the status code */ }
        catch (NotSupportedException) { /* content type changed underneath us — the status code still speaks */ }

        // Carried only when the server chose to name them — both absent is the common case and the fallback
        // message says everything there is to say.
        var organizationId = error?.OrganizationId is { } id && id != Guid.Empty ? id : (Guid?)null;
        var organizations = error?.Organizations is { } orgs
            ? orgs.Where(o => !string.IsNullOrWhiteSpace(o.Code))
                 .Select(o => new OrganizationChoice(o.Code!, o.Name ?? o.Code!)).ToList()
            : null;
        var retryAfterSeconds = error?.RetryAfterSeconds ?? (response.Headers.RetryAfter?.Delta is { } delta
            ? (int)Math.Ceiling(delta.TotalSeconds)
            : (int?)null);
        var detail = organizationId is null && (organizations is null || organizations.Count == 0) && retryAfterSeconds is null
            ? null
            : new ServerErrorDetail(organizationId, error?.OrganizationName, organizations, retryAfterSeconds);

        return (MapError(response.StatusCode, error?.Error), detail);
    }

    private static ServerError MapError(HttpStatusCode status, string? code) => code switch
    {
        "multi_device_required" => ServerError.MultiDeviceRequired,
        "organization_suspended" => ServerError.OrganizationSuspended,
        "license_invalid" => ServerError.LicenseInvalid,
        "license_required" => ServerError.LicenseRequired,
        "license_wrong_organization" => ServerError.LicenseWrongOrganization,
        "invalid_device_credential" => ServerError.InvalidDeviceCredential,
        "device_revoked" => ServerError.DeviceRevoked,
        "organization_already_registered" => ServerError.OrganizationAlreadyRegistered,
        "device_belongs_to_another_organization" => ServerError.DeviceBelongsToAnotherOrganization,
        "organization_required" => ServerError.OrganizationRequired,
        "full_email_required" => ServerError.FullEmailRequired,
        "too_many_attempts" => ServerError.TooManyAttempts,
        _ when status == HttpStatusCode.TooManyRequests => ServerError.TooManyAttempts,
        "current_credential_required" => ServerError.CurrentCredentialRequired,
        _ when status == HttpStatusCode.Unauthorized => ServerError.InvalidCredentials,
        _ => ServerError.Unexpected
    };

    private sealed record ErrorBody(string? Error, Guid? OrganizationId = null, string? OrganizationName = null,
        List<ChoiceBody>? Organizations = null, int? RetryAfterSeconds = null);
    private sealed record ChoiceBody(string? Code, string? Name);
    private sealed record HealthBody(string? Status, string? ProtocolVersion);
}
