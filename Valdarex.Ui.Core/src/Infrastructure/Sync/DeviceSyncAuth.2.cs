using Valdarex.Licensing.Abstractions;
using Valdarex.Ui.Core.Infrastructure.Auth;
using Valdarex.Ui.Core.Infrastructure.Licensing;
using Valdarex.Ui.Core.Services;

namespace Valdarex.Ui.Core.Infrastructure.Sync;

/// <summary>
/// Supplies the bearer token for the sync pushes by redeeming the device refresh
/// token with the server's token endpoint, which also returns a fresh license.
/// A rejected refresh token blocks sync; an unreachable server only marks the
/// device offline.
/// </summary>
public sealed class DeviceSyncAuth : IDeviceAccessTokenProvider
{
    private static readonly TimeSpan RenewBefore = TimeSpan.FromMinutes(2);
    private readonly ServerEnrollmentClient _client;
    private readonly DeviceCredentialStore _credentials;
    private readonly DeviceConfigService _deviceConfig;
    private readonly LocalLicenseStore _licenseStore;
    private readonly ISessionService _session;
    private readonly IMachineFingerprint? _fingerprint;
    private readonly ILicenseStateService? _licenseState;
    private readonly Lock _gate = new();
    private string? _token;
    private DateTime _expiresAt;

    public DeviceSyncAuth(
        ServerEnrollmentClient client,
        DeviceCredentialStore credentials,
        DeviceConfigService deviceConfig,
        LocalLicenseStore licenseStore,
        ISessionService session,
        IMachineFingerprint? fingerprint = null,
        ILicenseStateService? licenseState = null)
    {
        _client = client;
        _credentials = credentials;
        _deviceConfig = deviceConfig;
        _licenseStore = licenseStore;
        _session = session;
        _fingerprint = fingerprint;
        _licenseState = licenseState;
    }

    /// <summary>
    /// Whether the organization license the server copied onto the device is a true
    /// record of what the organization is licensed for. Read alongside
    /// <see cref="OrganizationLicenseExpiresAt"/>. Set from each answered refresh;
    /// false before that, on an organization that was never asked.
    /// </summary>
    public bool OrganizationLicenseKnown { get; private set; }

    /// <summary>
    /// When the organization's license ends, as the server last reported it.
    /// Null when the server was never asked, and when the license has no end date at
    /// all. Only meaningful while <see cref="OrganizationLicenseKnown"/> is true.
    /// </summary>
    public DateOnly? OrganizationLicenseExpiresAt { get; private set; }

    public ServerError? BlockedReason { get; private set; }
    public bool Offline { get; private set; }
    public event Action? Changed;
    public bool IsConnected => !string.IsNullOrWhiteSpace(_deviceConfig.ApiUrl) && _credentials.Exists;

    public async Task<string?> GetAccessTokenAsync(CancellationToken ct = default)
    {
        if (BlockedReason is not null) return null;
        lock (_gate)
        {
            if (_token is not null && _expiresAt - RenewBefore > DateTime.UtcNow) return _token;
        }

        var serverUrl = _deviceConfig.ApiUrl;
        var refreshToken = _credentials.Load();
        if (string.IsNullOrWhiteSpace(serverUrl) || refreshToken is null) return null;

        var result = await _client.RedeemAsync(serverUrl, _session.DeviceId, refreshToken.RefreshToken,
            _licenseStore.Load(), ct, _fingerprint?.Generate().Components);
        if (result.Succeeded)
        {
            var license = result.Value.License;
            if (license is { Length: > 0 }) _licenseState?.Activate(license);
            OrganizationLicenseKnown = result.Value.OrganizationLicenseIssuedByServer;
            OrganizationLicenseExpiresAt = result.Value.OrganizationLicenseExpiresAt;

            lock (_gate)
            {
                _token = result.Value.AccessToken;
                _expiresAt = DateTime.SpecifyKind(result.Value.ExpiresAt, DateTimeKind.Utc);
            }
            Offline = false;
            return _token;
        }

        switch (result.Error)
        {
            case ServerError.Unreachable:
            case ServerError.Unexpected:
                Offline = true;
                break;
            default:
                Offline = false;
                Block(result.Error == ServerError.InvalidCredentials
                    ? ServerError.InvalidDeviceCredential
                    : result.Error);
                break;
        }
        return null;
    }

    public void Invalidate() { lock (_gate) _token = null; }

    public void Block(ServerError reason)
    {
        Invalidate();
        if (BlockedReason == reason) return;
        BlockedReason = reason;
        Changed?.Invoke();
    }

    public void Unblock()
    {
        Offline = false;
        if (BlockedReason is null) return;
        BlockedReason = null;
        Changed?.Invoke();
    }

    public void Reset() { Invalidate(); Unblock(); }
}
