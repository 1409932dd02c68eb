using Valdarex.Ui.Core.Infrastructure.Auth;
using Valdarex.Ui.Core.Infrastructure.Sync;
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Valdarex.Ui.Core.Views.Devices;

/// <summary>
/// The roster and revoke calls, signed in as the device.
/// </summary>
public sealed class HttpDeviceRosterApi : IDeviceRosterApi
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly IHttpClientFactory _httpFactory;
    private readonly DeviceConfigService _deviceConfig;
    private readonly DeviceSyncAuth _auth;

    public HttpDeviceRosterApi(
        IHttpClientFactory httpFactory,
        DeviceConfigService deviceConfig,
        DeviceSyncAuth auth)
    {
        _httpFactory = httpFactory;
        _deviceConfig = deviceConfig;
        _auth = auth;
    }

    public async Task<ServerResult<DeviceRosterDto>> GetAsync(CancellationToken ct = default)
    {
        var (response, failure) = await SendAsync(HttpMethod.Get, "api/v1/sync/devices", ct);
        if (response is null) return ServerResult.Fail<DeviceRosterDto>(failure);

        using (response)
        {
            if (!response.IsSuccessStatusCode)
                return ServerResult.Fail<DeviceRosterDto>(await ServerEnrollmentClient.ReadErrorAsync(response, ct));

            var roster = await response.Content.ReadFromJsonAsync<DeviceRosterDto>(Json, ct);
            return roster is null
                ? ServerResult.Fail<DeviceRosterDto>(ServerError.Unexpected)
                : ServerResult.Ok(roster);
        }
    }

    public async Task<ServerError> RevokeAsync(Guid deviceId, CancellationToken ct = default)
    {
        var (response, failure) = await SendAsync(HttpMethod.Post, $"api/v1/sync/devices/{deviceId}/revoke", ct);
        if (response is null) return failure;

        using (response)
        {
            if (response.IsSuccessStatusCode) return ServerError.None;

            // A revoke of some other establishment's device is just not found here.
            return response.StatusCode == System.Net.HttpStatusCode.NotFound
                ? ServerError.Unexpected
                : await ServerEnrollmentClient.ReadErrorAsync(response, ct);
        }
    }

    /// <summary>
    /// Signs one request as the device. A null response carries the failure: the sync
    /// origin missing or malformed is the same building-does-not-know-the-server
    /// condition nothing here can do anything about.
    /// </summary>
    private async Task<(HttpResponseMessage? Response, ServerError Failure)> SendAsync(
        HttpMethod method, string path, CancellationToken ct)
    {
        if (!Uri.TryCreate(_deviceConfig.ApiUrl?.Trim(), UriKind.Absolute, out var origin))
            return (null, ServerError.Unreachable);

        var token = await _auth.GetAccessTokenAsync(ct);
        if (token is null) return (null, _auth.BlockedReason ?? ServerError.Unreachable);

        // The offline-shaped failures move onto the seam as data rather than escaping
        // to the caller; a cancellation the caller itself requested still propagates.
        try
        {
            using var request = new HttpRequestMessage(method, new Uri(origin, path));
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

            var response = await _httpFactory.CreateClient("api").SendAsync(request, ct);
            return (response, ServerError.None);
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
        {
            return (null, ServerError.Unreachable);
        }
    }
}
