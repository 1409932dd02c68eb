/*
 * A client for the server's operator endpoints: each public method builds one HTTP request on a
 * path under Root and passes it to SendAsync. SendAsync adds the session header, serializes any
 * body as JSON and decodes a success body. It turns every failure into an OperatorError, using the
 * status and the error code that ReadErrorAsync reads from the body. The session key lives in the
 * shared OperatorSessionHolder: VerifySignInAsync stores it, and SignOutAsync and any
 * SessionExpired result clear it. Authenticated calls fail locally until StartSignInAsync and then
 * VerifySignInAsync have succeeded.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Valdarex.Ui.Core.Operator;

/// <summary>Talks to the server's operator endpoints. The signed-in session key rides in a
/// header after first login.</summary>
public sealed class HttpOperatorApi : IOperatorApi
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive matching. These options apply only to
    /// decoding success bodies; ReadErrorAsync reads into a JsonElement through the overload
    /// without options.
    /// </summary>
    private static readonly JsonSerializerOptions Json =
        new JsonSerializerOptions(JsonSerializerDefaults.Web);

    /// <summary>
    /// The path is relative, so requests resolve against HttpClient.BaseAddress, and a base path
    /// without a trailing slash loses its last segment during resolution.
    /// </summary>
    private const string Root = "api/v1/operator/";
    private const string SessionHeader = "X-Operator-Session";

    private readonly HttpClient _http;
    private readonly OperatorSessionHolder _session;

    public HttpOperatorApi(HttpClient http, OperatorSessionHolder session)
    {
        _http = http;
        _session = session;
    }

    /// <summary>
    /// A held key counts as signed in without asking the server; the key is cleared only by
    /// sign-out or by a SessionExpired result.
    /// </summary>
    public bool IsSignedIn => !string.IsNullOrEmpty(_session.Key);

    /// <summary>The key lives only in memory, so there is nothing to resume on a fresh run.</summary>
    public Task<bool> HasLiveSessionAsync(CancellationToken ct = default)
        => Task.FromResult(IsSignedIn);

    /// <summary>
    /// This is the first sign-in step and is sent without the session header. Its result is
    /// returned as is and no key is stored.
    /// </summary>
    public async Task<OperatorResult<OperatorLoginStepDto>> StartSignInAsync(
        string email, string password, CancellationToken ct = default)
        => await SendAsync<OperatorLoginStepDto>(HttpMethod.Post, "auth/login",
            new { email, password }, authenticated: false, ct);

    public async Task<OperatorResult<OperatorSessionDto>> VerifySignInAsync(
        string challenge, string? code, string? recoveryCode, CancellationToken ct = default)
    {
        // Both the code and the recovery code are sent, null or not, and the request is
        // unauthenticated because no key exists yet.
        var outcome = await SendAsync<OperatorSessionDto>(HttpMethod.Post, "auth/verify",
            new { challenge, code, recoveryCode }, authenticated: false, ct);
        // Only a successful verify replaces the key. A failed one leaves any earlier key in place.
        if (outcome.Succeeded)
            _session.Key = outcome.Value!.SessionKey;
        return outcome;
    }

    public async Task SignOutAsync(CancellationToken ct = default)
    {
        // With no key there is nothing to end, so no request is made.
        if (!IsSignedIn)
            return;
        // The result is ignored, so the local key is cleared even when the server rejects the call
        // or cannot be reached. A cancellation through ct throws first and leaves the key in
        // place.
        await SendAsync<bool>(HttpMethod.Post, "auth/logout", body: null, authenticated: true, ct);
        _session.Key = null;
    }

    /// <summary>
    /// Null search or status becomes an empty value, so every parameter is always present; search
    /// "a b" is sent as "a%20b".
    /// </summary>
    public Task<OperatorResult<OrganizationPageDto>> ListOrganizationsAsync(
        string search, string? status, int page, int pageSize, CancellationToken ct = default)
        => SendAsync<OrganizationPageDto>(HttpMethod.Get,
            $"organizations?search={Uri.EscapeDataString(search ?? string.Empty)}" +
            $"&status={Uri.EscapeDataString(status ?? string.Empty)}&page={page}&pageSize={pageSize}",
            null, authenticated: true, ct);

    public Task<OperatorResult<OrganizationDetailDto>> GetOrganizationAsync(
        Guid id, CancellationToken ct = default)
        => SendAsync<OrganizationDetailDto>(HttpMethod.Get, $"organizations/{id}",
            null, authenticated: true, ct);

    /// <summary>
    /// A 409 reply, such as suspending an already suspended organization, maps to AlreadyInState in
    /// SendAsync.
    /// </summary>
    public Task<OperatorResult<bool>> SuspendAsync(Guid id, string reason, CancellationToken ct = default)
        => SendAsync<bool>(HttpMethod.Post, $"organizations/{id}/suspend",
            new { reason }, authenticated: true, ct);

    public Task<OperatorResult<bool>> ReactivateAsync(Guid id, CancellationToken ct = default)
        => SendAsync<bool>(HttpMethod.Post, $"organizations/{id}/reactivate",
            null, authenticated: true, ct);

    public Task<OperatorResult<bool>> RevokeDeviceAsync(Guid organizationId, Guid deviceId, CancellationToken ct = default)
        => SendAsync<bool>(HttpMethod.Post, $"organizations/{organizationId}/devices/{deviceId}/revoke",
            null, authenticated: true, ct);

    /// <summary>
    /// A null organizationId interpolates as empty, giving "audit?organizationId=&amp;action=…". A
    /// Guid holds no reserved characters, so it needs no escaping.
    /// </summary>
    public Task<OperatorResult<AuditPageDto>> AuditAsync(Guid? organizationId, string? action, int page,
                                                         CancellationToken ct = default)
        => SendAsync<AuditPageDto>(HttpMethod.Get,
            $"audit?organizationId={organizationId}&action={Uri.EscapeDataString(action ?? string.Empty)}&page={page}",
            null, authenticated: true, ct);

    public Task<OperatorResult<CreatedBusinessDto>> CreateBusinessAsync(
        CreateBusinessInput input, CancellationToken ct = default)
        => SendAsync<CreatedBusinessDto>(HttpMethod.Post, "organizations", input, authenticated: true, ct);

    public Task<OperatorResult<IssuingStatusDto>> IssuingStatusAsync(CancellationToken ct = default)
        => SendAsync<IssuingStatusDto>(HttpMethod.Get, "licenses/status", null, authenticated: true, ct);

    public Task<OperatorResult<IReadOnlyList<PlanDto>>> PlansAsync(CancellationToken ct = default)
        => SendAsync<IReadOnlyList<PlanDto>>(HttpMethod.Get, "plans", null, authenticated: true, ct);

    public Task<OperatorResult<PlanDto>> SavePlanAsync(PlanInput plan, CancellationToken ct = default)
        => SendAsync<PlanDto>(HttpMethod.Post, "plans", plan, authenticated: true, ct);

    public Task<OperatorResult<bool>> DeletePlanAsync(Guid id, CancellationToken ct = default)
        => SendAsync<bool>(HttpMethod.Delete, $"plans/{id}", null, authenticated: true, ct);

    public Task<OperatorResult<IReadOnlyList<IssuedLicenseDto>>> LicenseHistoryAsync(
        Guid organizationId, CancellationToken ct = default)
        => SendAsync<IReadOnlyList<IssuedLicenseDto>>(HttpMethod.Get,
            $"organizations/{organizationId}/licenses", null, authenticated: true, ct);

    public Task<OperatorResult<IssuedLicenseDto>> IssueLicenseAsync(
        Guid organizationId, IssueLicenseInput input, CancellationToken ct = default)
        => SendAsync<IssuedLicenseDto>(HttpMethod.Post,
            $"organizations/{organizationId}/licenses", input, authenticated: true, ct);

    public Task<OperatorResult<LocalLicenseDto>> IssueLocalLicenseAsync(
        LocalLicenseInput input, CancellationToken ct = default)
        => SendAsync<LocalLicenseDto>(HttpMethod.Post, "licenses/local", input, authenticated: true, ct);

    public Task<OperatorResult<BusinessUsersDto>> BusinessUsersAsync(Guid organizationId, CancellationToken ct = default)
        => SendAsync<BusinessUsersDto>(HttpMethod.Get, $"organizations/{organizationId}/users",
            null, authenticated: true, ct);

    public Task<OperatorResult<ProvisionedUserDto>> CreateBusinessUserAsync(
        Guid organizationId, CreateBusinessUserInput input, CancellationToken ct = default)
        => SendAsync<ProvisionedUserDto>(HttpMethod.Post, $"organizations/{organizationId}/users",
            input, authenticated: true, ct);

    public Task<OperatorResult<ProvisionedUserDto>> RestoreAdministratorAsync(
        Guid organizationId, RestoreAdministratorInput input, CancellationToken ct = default)
        => SendAsync<ProvisionedUserDto>(HttpMethod.Post, $"organizations/{organizationId}/restore-administrator",
            input, authenticated: true, ct);

    // ---- core ------------------------------------------------------------------

    private async Task<OperatorResult<T>> SendAsync<T>(HttpMethod method, string path, object? body,
                                                       bool authenticated, CancellationToken ct)
    {
        // Refuse locally when there is no key, so a stale screen cannot send a request the
        // server would reject anyway.
        if (authenticated && !IsSignedIn)
            return OperatorResult<T>.Fail(OperatorError.SessionExpired);

        // The request is disposed when SendAsync returns, after the response has been read.
        using var request = new HttpRequestMessage(method, Root + path);
        try
        {
            // The null-forgiving operator rests on the IsSignedIn check above.
            if (authenticated)
                request.Headers.Add(SessionHeader, _session.Key!);
            if (body is not null)
                request.Content = JsonContent.Create(body);

            using var response = await _http.SendAsync(request, ct);
            if (response.IsSuccessStatusCode)
            {
                // Bool results ignore the body, so endpoints that return an empty body still
                // succeed, and every 2xx status reads as true.
                if (typeof(T) == typeof(bool))
                    return OperatorResult<T>.Ok((T)(object)true);
                // A body that decodes to null, such as the JSON literal null, is reported as
                // Unexpected instead of as a null success.
                var value = await response.Content.ReadFromJsonAsync<T>(Json, ct);
                return value is null
                    ? OperatorResult<T>.Fail(OperatorError.Unexpected)
                    : OperatorResult<T>.Ok(value);
            }

            // The error body is read for every non-success status, because several arms match on
            // the code regardless of status.
            var (code, retry) = await ReadErrorAsync(response, ct);
            // Arms are tried in order. A 429 wins over any code, then known codes win over status,
            // then the status-only arms apply. For example, a 401 with "invalid_code" yields
            // InvalidCode, while a 401 with no known code yields SessionExpired on an
            // authenticated call and InvalidCredentials on a sign-in call.
            var error = (response.StatusCode, code) switch
            {
                (HttpStatusCode.TooManyRequests, _) => OperatorError.TooManyAttempts,
                (_, "server_key_not_configured") => OperatorError.KeyNotConfigured,
                (_, "invalid_input") => OperatorError.InvalidInput,
                (_, "user_invalid") => OperatorError.UserInvalid,
                (_, "email_taken") => OperatorError.EmailTaken,
                (_, "challenge_expired") => OperatorError.ChallengeExpired,
                (_, "invalid_code") => OperatorError.InvalidCode,
                (HttpStatusCode.Unauthorized, "invalid_credentials") => OperatorError.InvalidCredentials,
                (HttpStatusCode.Unauthorized, _) => authenticated
                    ? OperatorError.SessionExpired : OperatorError.InvalidCredentials,
                (HttpStatusCode.NotFound, _) => OperatorError.NotFound,
                (HttpStatusCode.Conflict, _) => OperatorError.AlreadyInState,
                _ => OperatorError.Unexpected,
            };
            // Clearing the key makes IsSignedIn false, so later authenticated calls fail locally
            // with SessionExpired without a round trip.
            if (error == OperatorError.SessionExpired)
                _session.Key = null;
            // The retry hint is passed with every failure. It is null whenever the body carries no
            // integer retryAfterSeconds.
            return OperatorResult<T>.Fail(error, retry);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
                                   && !ct.IsCancellationRequested)
        {
            // Network errors and HttpClient timeouts, which surface as TaskCanceledException, map
            // to Unreachable. A cancellation requested through ct fails the filter and propagates
            // to the caller.
            return OperatorResult<T>.Fail(OperatorError.Unreachable);
        }
    }

    /// <summary>
    /// Returns (null, null) when the body is not a JSON object or cannot be parsed, which leaves
    /// the choice to the status-only arms.
    /// </summary>
    private static async Task<(string? Code, int? RetryAfterSeconds)> ReadErrorAsync(
        HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            // An empty or non-JSON body throws here, and the catch below absorbs it.
            var body = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
            if (body.ValueKind != JsonValueKind.Object)
                return (null, null);
            string? code = body.TryGetProperty("error", out var codeEl) ? codeEl.GetString() : null;
            // Only a whole number that fits in an int is kept; 2.5 or "30" yields null.
            int? retry = body.TryGetProperty("retryAfterSeconds", out var retryEl)
                         && retryEl.TryGetInt32(out var seconds) ? seconds : null;
            return (code, retry);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            return (null, null);
        }
    }
}
