using Valdarex.Licensing.Abstractions;
using Valdarex.Ui.Core.Infrastructure.Auth;
using Valdarex.Ui.Core.Infrastructure.Data;
using Valdarex.Ui.Core.Infrastructure.Licensing;
using Valdarex.Ui.Core.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Valdarex.Ui.Core.Infrastructure.Sync;

/// <summary>
/// The outcome of establishing the link to a server. Named rather than a bare tuple
/// so the code on either side of the UI seam reads what it means.
/// </summary>
public sealed record ConnectionOutcome(
    ServerError Error,
    string? OrganizationCode = null,
    ServerErrorDetail? Detail = null,
    Guid? OrganizationId = null,
    string? OrganizationName = null)
{
    public bool Succeeded => Error == ServerError.None;
}

/// <summary>
/// The outcome of the initial download. A download may take several passes, and
/// reporting it as a number alone would let one that stopped early look the same
/// as one that finished.
/// </summary>
public sealed record DownloadOutcome(bool Completed, int Users, int Pulled);

/// <summary>
/// The connection between this device and an organization's home server.
///
/// Connecting keeps the refresh credential the server returns, the server address
/// and the connected mode, then wakes the background sync.
///
/// A connection that reaches the server but never has its initial download finished
/// is recognised as such (<see cref="HasUnfinishedJoin"/>); the login screen resumes
/// it instead of starting a second activation against an organization that already
/// counts this device.
/// </summary>
public sealed class ServerConnection
{
    private const int MaxDownloadPasses = 20;

    private readonly ServerEnrollmentClient _client;
    private readonly DeviceCredentialStore _credentials;
    private readonly DeviceConfigService _deviceConfig;
    private readonly LocalLicenseStore _licenseStore;
    private readonly LocalTokenStore _localTokens;
    private readonly DeviceSyncAuth _syncAuth;
    private readonly ISessionService _session;
    private readonly IServiceProvider _services;
    private readonly IMachineFingerprint? _fingerprint;
    private readonly ILicenseStateService? _licenseState;

    public const string ConnectedMode = "online";
    public const string LocalMode = "local";

    public ServerConnection(
        ServerEnrollmentClient client,
        DeviceCredentialStore credentials,
        DeviceConfigService deviceConfig,
        LocalLicenseStore licenseStore,
        LocalTokenStore tokenStore,
        DeviceSyncAuth syncAuth,
        ISessionService session,
        IServiceProvider services,
        IMachineFingerprint? fingerprint = null,
        ILicenseStateService? licenseState = null)
    {
        _client = client;
        _credentials = credentials;
        _deviceConfig = deviceConfig;
        _licenseStore = licenseStore;
        _localTokens = tokenStore;
        _syncAuth = syncAuth;
        _session = session;
        _services = services;
        _fingerprint = fingerprint;
        _licenseState = licenseState;
    }

    public bool IsConnected => _syncAuth.IsConnected;
    public string ServerUrl => _deviceConfig.ApiUrl;
    public string? OrganizationCode => _credentials.OrganizationCode;
    public ServerError? BlockedReason => _syncAuth.BlockedReason;

    /// <summary>
    /// True when the device has registered but owes its organization an initial
    /// download, so signing in would fail for want of data rather than a credential.
    /// </summary>
    public bool HasUnfinishedJoin =>
        IsConnected && _localTokens.Load() is { UserId: { } userId } && userId == Guid.Empty;

    public Guid? UnfinishedJoinDeviceId => HasUnfinishedJoin
        ? _localTokens.Load()!.DeviceId
        : null;

    /// <summary>An unfinished join whose initial download has not been marked done.</summary>
    public bool DownloadPending => HasUnfinishedJoin && !_deviceConfig.InitialDownloadDone;

    /// <summary>
    /// Whether the stored mode still fits this device. Offered once at startup, so a
    /// device that belonged to an organization and lost the link does not come up
    /// claiming to be connected.
    /// </summary>
    public void NormalizeMode()
    {
        var expected = IsConnected ? ConnectedMode : LocalMode;
        if (!string.Equals(_deviceConfig.AuthMode, expected, StringComparison.Ordinal))
            _deviceConfig.SetAuthMode(expected);
    }

    /// <summary>What the home server calls this device, and what the admin dashboard shows.</summary>
    public static string DeviceName => Environment.MachineName;

    /// <summary>
    /// Starts the first push without waiting for it. A locked till must remain
    /// usable while the server is unreachable; the badge shows what happened.
    /// </summary>
    public void StartFirstSyncInBackground()
    {
        _ = Task.Run(async () =>
        {
            try
            {
                await _services.GetRequiredService<SyncBackgroundService>().SyncNowAsync();
            }
            catch (Exception e) when (e is not OutOfMemoryException) { }
        });
    }

    /// <summary>
    /// Registers the organization with the server from this device and keeps the
    /// connection it returns.
    /// </summary>
    public async Task<ConnectionOutcome> RegisterAsync(
        string serverUrl, Guid organizationId, string organizationName, Guid deviceId,
        CancellationToken ct = default)
    {
        var stored = _credentials.Load()?.RefreshToken;
        var result = await _client.RegisterAsync(serverUrl, organizationId, organizationName,
            deviceId, DeviceName, _licenseStore.Load(), stored, ct);
        if (!result.Succeeded) return new ConnectionOutcome(result.Error);

        KeepConnection(serverUrl, result.Value.OrganizationCode, result.Value.DeviceRefreshToken);
        return new ConnectionOutcome(ServerError.None, result.Value.OrganizationCode);
    }

    public async Task<ConnectionOutcome> JoinAsync(
        string serverUrl, string organizationCode, string email, string password,
        Guid deviceId, CancellationToken ct = default)
    {
        var result = await _client.JoinAsync(serverUrl, organizationCode, email, password, deviceId,
            DeviceName, _licenseStore.Load(), ct, _fingerprint?.Generate().Components);
        if (!result.Succeeded) return new ConnectionOutcome(result.Error, Detail: result.Detail);

        var org = result.Value;
        if (org.License is { Length: > 0 }) _licenseState?.Activate(org.License, org.OrganizationId);

        // Signing in needs the account, so the device cannot proceed until the first
        // download has run. The unstarted join (User = Guid.Empty) is kept until then.
        _localTokens.Save(new StoredSession { OrganizationId = org.OrganizationId, DeviceId = deviceId, ExpiresAt = DateTime.MaxValue });
        _deviceConfig.SetInitialDownloadDone(false);

        KeepConnection(serverUrl, org.OrganizationCode, org.DeviceRefreshToken);
        return new ConnectionOutcome(ServerError.None, org.OrganizationCode, OrganizationId: org.OrganizationId,
            OrganizationName: org.OrganizationName);
    }

    /// <summary>
    /// The connection survived but its credential store did not: sign in once
    /// to obtain a new credential. A success keeps the mode connected, where
    /// <see cref="Disconnect"/> would have undone it.
    /// </summary>
    public bool CredentialUnreadable => _credentials.OrganizationCode is not null && !_credentials.Exists;

    public async Task<ConnectionOutcome> ReauthorizeAsync(
        string serverUrl, string organizationCode, string email, string password,
        Guid deviceId, CancellationToken ct = default)
    {
        var result = await _client.JoinAsync(serverUrl, organizationCode, email, password, deviceId,
            DeviceName, _licenseStore.Load(), ct, _fingerprint?.Generate().Components);
        if (!result.Succeeded) return new ConnectionOutcome(result.Error);

        var license = result.Value.License;
        if (license is { Length: > 0 }) _licenseState?.Activate(license, result.Value.OrganizationId);

        KeepConnection(serverUrl, result.Value.OrganizationCode, result.Value.DeviceRefreshToken);
        return new ConnectionOutcome(ServerError.None, result.Value.OrganizationCode);
    }

    /// <summary>
    /// Runs the organization's initial download. Repeats the sync cycle until a pass
    /// pulls nothing, then marks the download done once the organization's accounts
    /// are present.
    /// </summary>
    public async Task<DownloadOutcome> DownloadAsync(IProgress<int>? progress = null,
        CancellationToken ct = default)
    {
        var stored = _localTokens.Load();
        if (stored is null) return new DownloadOutcome(Completed: false, 0, 0);

        // The download is the one time before sign-in that the sync chain needs a
        // session, and it only ever needs the organization, so no one is logged in yet.
        // A failed download must not leave a session behind to be mistaken for signed-in.
        var hadSession = _session.IsAuthenticated;
        if (!hadSession)
            _session.SetSession(Guid.Empty, stored.OrganizationId, stored.DeviceId,
                string.Empty, string.Empty, Array.Empty<string>(), string.Empty, string.Empty);

        try
        {
            // A block from a previous connection says nothing about this one.
            _syncAuth.Unblock();

            var pulled = 0;
            using var scope = _services.CreateScope();
            var cycle = scope.ServiceProvider.GetRequiredService<SyncCycle>();

            // Bounded: an organization with more data than fits one response asks
            // again, but a server that keeps answering must not keep the device here.
            for (var pass = 0; pass < MaxDownloadPasses; pass++)
            {
                var before = pulled;
                var cycleResult = await cycle.RunAsync(ct,
                    progress is null ? null : new InlineProgress(n => progress.Report(before + n)));
                if (!cycleResult.Completed) return new DownloadOutcome(false, 0, pulled);

                pulled += cycleResult.Pulled;
                if (cycleResult.Pulled == 0) break;
            }

            var db = scope.ServiceProvider.GetRequiredService<ValdarexDbContext>();
            var users = await db.Users.CountAsync(u => u.OrganizationId == stored.OrganizationId, ct);
            if (users > 0) _deviceConfig.SetInitialDownloadDone(true);
            return new DownloadOutcome(true, users, pulled);
        }
        finally
        {
            if (!hadSession) _session.ClearSession();
        }
    }

    /// <summary>
    /// Forgets the organization: the code, the refresh credential and the connection
    /// mode. The device keeps its local accounts, so signing in as one of them offline
    /// still works.
    /// </summary>
    public void Disconnect()
    {
        _credentials.Clear();
        _deviceConfig.SetAuthMode(LocalMode);

        _syncAuth.Reset();
    }

    private void KeepConnection(string serverUrl, string organizationCode, string refreshToken)
    {
        _credentials.Save(organizationCode, refreshToken);
        _deviceConfig.SetApiUrl(serverUrl.Trim());
        _deviceConfig.SetAuthMode(ConnectedMode);

        _syncAuth.Reset();
        _services.GetService<SyncBackgroundService>()?.Wake();
    }

    /// <summary>
    /// Forwards report calls straight through. Unlike <c>Progress&lt;T&gt;</c> there is
    /// no capture of the synchronization context, so the report runs where the sync
    /// work is rather than being posted elsewhere.
    /// </summary>
    private sealed class InlineProgress : IProgress<int>
    {
        private readonly Action<int> _report;
        public InlineProgress(Action<int> report) => _report = report;
        public void Report(int value) => _report(value);
    }
}
