/*
 * The business-data conversation with the company server: pushes this device's change-log events,
 * pulls the organization's feed, opens the snapshot stream and pages its photos, and fetches what
 * the server holds for verification. Every call goes through the "api" client (base address and
 * protocol header set there) signed with the device's access token. A call that cannot be answered
 * returns null: a network failure or timeout leaves the token provider as it is, a protocol
 * mismatch is noted on it, and a 401/403 drops the token, or blocks the device when the server
 * named a reason.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Valdarex.Sync;
using Valdarex.Sync.Protocol;
using Valdarex.Ui.Core.Infrastructure.Auth;
using Valdarex.Ui.Core.Services;

namespace Valdarex.Ui.Core.Infrastructure.Sync;

/// <summary>
/// Cliente de sincronización con el servidor: subir, bajar, instantánea y verificación. Firmado
/// como el dispositivo.
/// </summary>
public sealed class ApiSyncClient
{
    private readonly HttpClient _http;
    private readonly ISessionService _session;
    private readonly IDeviceAccessTokenProvider _tokens;

    public ApiSyncClient(HttpClient http, ISessionService session, IDeviceAccessTokenProvider tokens)
    {
        _http = http;
        _session = session;
        _tokens = tokens;
    }

    /// <summary>Sends one page of this device's events; null when the server could not take it.</summary>
    public Task<SyncPushResponse?> PushAsync(List<ChangeLog> events, CancellationToken ct = default)
        => ReadAsync<SyncPushResponse>(HttpMethod.Post, "api/v1/sync/push", new SyncPushRequest
        {
            DeviceId = _session.DeviceId,
            OrganizationId = _session.OrganizationId,
            Events = events,
        }, ct);

    /// <summary>The organization's events after <paramref name="afterSequence"/>, one page.</summary>
    public Task<SyncPullResponse?> PullAsync(long afterSequence, CancellationToken ct = default)
        => ReadAsync<SyncPullResponse>(HttpMethod.Get,
            string.Create(CultureInfo.InvariantCulture, $"api/v1/sync/pull?after={afterSequence}"), null, ct);

    /// <summary>
    /// Opens the snapshot stream (JSON lines), resuming after <paramref name="afterType"/> and
    /// <paramref name="afterSequence"/> of the snapshot taken at <paramref name="asOf"/>. The caller
    /// disposes the response. Null when it cannot be read; <paramref name="notOffered"/> is told
    /// true when the server has no snapshot to give (404), false for any other failure.
    /// </summary>
    public async Task<HttpResponseMessage?> OpenSnapshotAsync(
        long? asOf, string? afterType, long afterSequence, Action<bool> notOffered, CancellationToken ct = default)
    {
        var path = string.Create(CultureInfo.InvariantCulture, $"api/v1/sync/snapshot?afterSequence={afterSequence}");
        if (asOf is { } at) path += string.Create(CultureInfo.InvariantCulture, $"&asOf={at}");
        if (!string.IsNullOrEmpty(afterType)) path += "&afterType=" + Uri.EscapeDataString(afterType);

        var response = await SendAsync(HttpMethod.Get, path, null, ct);
        if (response is null)
        {
            notOffered(false);
            return null;
        }
        if (response.IsSuccessStatusCode)
        {
            notOffered(false);
            return response;
        }

        using (response)
        {
            notOffered(response.StatusCode == HttpStatusCode.NotFound);
            await RefusedAsync(response, ct);
            return null;
        }
    }

    /// <summary>One page of the snapshot's product photos after <paramref name="after"/>.</summary>
    public Task<SnapshotPhotosResponse?> SnapshotPhotosAsync(long asOf, long after, CancellationToken ct = default)
        => ReadAsync<SnapshotPhotosResponse>(HttpMethod.Get,
            string.Create(CultureInfo.InvariantCulture, $"api/v1/sync/snapshot/photos?asOf={asOf}&after={after}"), null, ct);

    /// <summary>The server's count and hash of every table it holds for the organization.</summary>
    public Task<SyncVerifyResponse?> VerifyAsync(CancellationToken ct = default)
        => ReadAsync<SyncVerifyResponse>(HttpMethod.Get, "api/v1/sync/verify", null, ct);

    /// <summary>The server's rows of one table, in the fingerprint's text form.</summary>
    public Task<SyncTableRows?> VerifyRowsAsync(string entityType, CancellationToken ct = default)
        => ReadAsync<SyncTableRows>(HttpMethod.Get, "api/v1/sync/verify/" + Uri.EscapeDataString(entityType), null, ct);

    // nucleo ---------------------------------------------------------------

    private async Task<T?> ReadAsync<T>(HttpMethod method, string path, object? body, CancellationToken ct)
        where T : class
    {
        using var response = await SendAsync(method, path, body, ct);
        if (response is null) return null;
        if (!response.IsSuccessStatusCode)
        {
            await RefusedAsync(response, ct);
            return null;
        }

        // A body cut short or not in the expected shape is no answer either; the caller's own
        // cancellation still propagates.
        try
        {
            return await response.Content.ReadFromJsonAsync<T>(ct);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested
                                   && ex is JsonException or NotSupportedException or HttpRequestException
                                       or IOException or TaskCanceledException)
        {
            return null;
        }
    }

    /// <summary>
    /// Signs and sends one request relative to the client's base address. Null when there is no
    /// token to sign with (not paired, blocked, or the token could not be had) or the server could
    /// not be reached in time.
    /// </summary>
    private async Task<HttpResponseMessage?> SendAsync(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        var token = await _tokens.GetAccessTokenAsync(ct);
        if (string.IsNullOrEmpty(token)) return null;

        try
        {
            using var request = new HttpRequestMessage(method, path);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            if (body is not null) request.Content = JsonContent.Create(body);
            return await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
        {
            return null;
        }
    }

    /// <summary>
    /// What a refusal means for the token provider: the protocol the server asks for is noted; a
    /// 401/403 that names a reason (device revoked, licence, suspended...) blocks the device, and
    /// one that names none only drops the token so the next call redeems a fresh one.
    /// </summary>
    private async Task RefusedAsync(HttpResponseMessage response, CancellationToken ct)
    {
        var (error, detail) = await ServerEnrollmentClient.ReadErrorDetailAsync(response, ct);
        if (error == ServerError.ProtocolMismatch)
        {
            _tokens.NoteProtocolMismatch(detail?.RequiredProtocol ?? string.Empty);
            return;
        }

        if (response.StatusCode is not (HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)) return;
        if (error is ServerError.InvalidCredentials or ServerError.Unexpected)
            _tokens.Invalidate();
        else
            _tokens.Block(error);
    }
}
