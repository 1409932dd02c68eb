/*
 * Links this device to a company's sync server and keeps the local records of that link
 * consistent. Enrolling, joining and re-authorizing each call the enrollment client and write
 * nothing unless it succeeds; on success they hand the organization code and refresh token to
 * Keep, which stores the credential, address and online mode, resets the sync auth and wakes the
 * background loop. Joining also activates any license the server sent and saves a stored session
 * with an empty user id, which is what HasUnfinishedJoin and DownloadPending later detect.
 * DownloadAsync borrows a session from that stored record and repeats sync cycles until one pulls
 * nothing. Address changes and disconnects go through the same sync-auth reset, so the next cycle
 * starts from the new state.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Valdarex.Ui.Core.Infrastructure.Auth;
using Valdarex.Ui.Core.Infrastructure.Data;
using Valdarex.Ui.Core.Infrastructure.Licensing;
using Valdarex.Ui.Core.Services;
using CoreAuth = Valdarex.Ui.Core.Infrastructure.Auth;
using Valdarex.Licensing.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;

namespace Valdarex.Ui.Core.Infrastructure.Sync;

/// <summary>
/// Every "am I connected to a server" action the screens can take: offer to enroll a
/// company, act as a cashier, join a company that already exists, come best-effort to the
/// POST /devices contract (520), and choose online or local work. The shell uses this
/// instead of talking to the auth services directly; the connection it can reason about
/// is the device's, never a person's, and logging into Valdarex puts no server in the way.
/// </summary>
public sealed class ServerConnection
{
    private readonly ServerEnrollmentClient _client;
    private readonly DeviceCredentialStore _credentials;
    private readonly DeviceConfigService _deviceConfig;
    private readonly LocalLicenseStore _licenseStore;
    private readonly LocalTokenStore _tokenStore;
    private readonly DeviceSyncAuth _syncAuth;
    private readonly ISessionService _session;
    private readonly IServiceProvider _services;
    /// <summary>
    /// Null when no fingerprint was supplied; join and re-authorize then send null hardware
    /// components instead of calling Generate.
    /// </summary>
    private readonly IMachineFingerprint? _fingerprint;
    /// <summary>
    /// Null when the host registered no license state service; a license sent by the server is then
    /// not activated, and the join still succeeds.
    /// </summary>
    private readonly ILicenseStateService? _licenseState;

    /// <summary>
    /// Stored through DeviceConfigService.SetAuthMode; NormalizeMode compares the stored mode
    /// against these two values ordinally.
    /// </summary>
    public const string ConnectedMode = "online";
    public const string LocalMode = "local";

    /// <param name="fingerprint">
    /// Identifies the machine the license circulates on. Optional: a caller that has no
    /// fingerprint still enrolls and joins, just without the hardware check.
    /// </param>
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
        _tokenStore = tokenStore;
        _syncAuth = syncAuth;
        _session = session;
        _services = services;
        _fingerprint = fingerprint;
        _licenseState = licenseState;
    }

    /// <summary>
    /// Whether this device holds a server credential. The connection is the device's,
    /// so there is no per-login switch: a cashier logging into Valdarex experiences
    /// whatever the device does — nothing left to change on any action.
    /// </summary>
    public bool IsConnected => _syncAuth.IsConnected;

    /// <summary>The server address this device talks to; no check is made that one exists.</summary>
    public string? ServerUrl => _deviceConfig.ApiUrl;

    /// <summary>The code of the organization this device is connected to.</summary>
    public string? OrganizationCode => _credentials.OrganizationCode;

    /// <summary>
    /// Why the server stopped accepting this device, if it did: suspension, expiry or
    /// revocation. It is the fact that offline work is waiting for synchronization, not
    /// a screen nag; usage continues.
    /// </summary>
    public Auth.ServerError? BlockedReason => _syncAuth.BlockedReason;

    /// <summary>
    /// The incompatibility with the server's declared floor: the device holds client-only
    /// data the server cannot carry, or the server's floor moved past this client's version.
    /// Distinct from <see cref="BlockedReason"/> — the server refused nothing; the device
    /// and the server cannot improve anything by repeating at each other.
    /// </summary>
    public ProtocolMismatchInfo? ProtocolMismatch => _syncAuth.ProtocolMismatch;

    /// <summary>
    /// What the server this device talks to reports about itself: its timezone and the
    /// operational day boundary. Null when there is no server, or when the server could
    /// not be read: callers understand both as "decide locally".
    /// </summary>
    public async Task<ServerHealth?> ReadServerInfoAsync(CancellationToken ct = default)
    {
        // Read once, so the emptiness check and the health call see the same address.
        var serverUrl = _deviceConfig.ApiUrl;
        // Both a credential and a non-blank address are required; either one missing returns null
        // without contacting anything.
        if (!IsConnected || string.IsNullOrWhiteSpace(serverUrl)) return null;
        var result = await _client.HealthAsync(serverUrl, ct);
        // A failed health call collapses to null, so a caller sees an unreachable server the same
        // way it sees no server at all.
        return result.Succeeded ? result.Value : null;
    }

    /// <summary>
    /// Whether a join never finished: the credential is stored but the login got no
    /// further, so the stored session still names no user.
    /// </summary>
    public bool HasUnfinishedJoin
    {
        get
        {
            // Without a credential there is no join to finish, whatever the token store still
            // holds.
            if (!IsConnected) return false;
            var stored = _tokenStore.Load();
            // JoinAsync saves its session with no user id, so an empty UserId marks exactly that
            // state; a null record means no join started and gives false.
            return stored != null && stored.UserId == Guid.Empty;
        }
    }

    /// <summary>
    /// The device identity stored by an unfinished join, when there is one.
    /// </summary>
    public Guid? UnfinishedJoinDeviceId => HasUnfinishedJoin ? _tokenStore.Load()!.DeviceId : null;

    /// <summary>
    /// Whether this device has joined but not yet taken down any data. Joining only
    /// registered it: sales from before it joined were never on this machine, so the
    /// first download has to happen before anyone picks a user.
    /// </summary>
    public bool DownloadPending => HasUnfinishedJoin
        && !_deviceConfig.InitialDownloadDone;

    /// <summary>
    /// Fixes a wrong work mode stored before the current rule existed: a device holding a
    /// login is online, one without is local. The value is rewritten only when it differs.
    /// </summary>
    public void NormalizeMode()
    {
        // The rule depends only on IsConnected: a credential means ConnectedMode, none means
        // LocalMode.
        var intended = IsConnected ? ConnectedMode : LocalMode;
        // The comparison is ordinal, so a stored value differing only in letter case counts as
        // different and is rewritten.
        if (!string.Equals(_deviceConfig.AuthMode, intended, StringComparison.Ordinal))
            _deviceConfig.SetAuthMode(intended);
    }

    /// <summary>The name this device's administrator sees it under at home.</summary>
    public static string DeviceName => Environment.MachineName;

    /// <summary>
    /// Makes the first synchronization run now, in the background, instead of waiting up
    /// to five minutes for the next planned cycle — and the first cycle is the one that
    /// registers what this device already created locally. Does nothing where sync really
    /// will not run, and is harmless where the service declines for another reason.
    /// </summary>
    public void StartFirstSyncInBackground()
    {
        // The task is deliberately not awaited; all exceptions except OutOfMemoryException are
        // caught inside it, so none goes unobserved. SyncNowAsync returns null without running a
        // cycle when the session, credential or multi_device feature is missing, which is the case
        // where this does nothing.
        _ = Task.Run(async () =>
        {
            try { await _services.GetRequiredService<SyncBackgroundService>().SyncNowAsync(); }
            catch (Exception ex) when (ex is not OutOfMemoryException) { /* never against OOM */ }
        });
    }

    /// <summary>
    /// Enrolls this computer as an organization's first device. Keeps the credentials
    /// only when the server accepted them.
    /// </summary>
    public async Task<ConnectionOutcome> RegisterAsync(
        string serverUrl, Guid organizationId, string organizationName, Guid deviceId,
        CancellationToken ct = default)
    {
        // A refresh token already stored on this device, if any, goes along with the enrollment;
        // with no stored credential the value is null.
        var label = _credentials.Load()?.RefreshToken;
        var result = await _client.RegisterAsync(
            serverUrl, organizationId, organizationName, deviceId, DeviceName,
            _licenseStore.Load(), label, ct);

        // On failure nothing is written, so any earlier credential, address and mode stay exactly
        // as they were.
        if (!result.Succeeded)
            return new ConnectionOutcome(result.Error, null);

        // Credentials, address and mode are stored under the organization code the server
        // returned, not one the caller supplied.
        Keep(serverUrl, result.Value.OrganizationCode, result.Value.DeviceRefreshToken);
        return new ConnectionOutcome(ServerError.None, result.Value.OrganizationCode);
    }

    /// <summary>
    /// Joins this device to an organization that already exists, with the
    /// administrator's email and password. Keeps the credentials only when the server
    /// accepted them.
    /// </summary>
    public async Task<ConnectionOutcome> JoinAsync(
        string serverUrl, string organizationCode, string email, string password, Guid deviceId,
        CancellationToken ct = default)
    {
        // The license stored locally is sent along; the hardware components are included only when
        // a fingerprint service exists.
        var result = await _client.JoinAsync(
            serverUrl, organizationCode, email, password, deviceId, DeviceName,
            _licenseStore.Load(), ct, _fingerprint?.Generate().Components);

        // Only this failure path passes the server's detail through to the screen; re-authorize
        // and register drop it.
        if (!result.Succeeded)
            return new ConnectionOutcome(result.Error, null, result.Detail);

        var joined = result.Value;

        // The license holds this device's cash flow, so it must be in place before the
        // device goes on to synchronize. Only when the server sent one: a joining that
        // carried none leaves the local license untouched — it still decides the work
        // mode.
        var license = joined.License;
        // The property pattern rejects both a null and an empty license, so only a real license
        // replaces the active one.
        if (license is { Length: > 0 })
            _licenseState?.Activate(license, joined.OrganizationId);

        // The identity is persisted before the credentials, and under the organization
        // and device the server actually answered: if anything fails here the device
        // registered at the server is still remembered, and logging in can find
        // everything on its own.
        _tokenStore.Save(new CoreAuth.StoredSession
        {
            OrganizationId = joined.OrganizationId,
            DeviceId = deviceId,
            // This stored access token is not reused (online sessions are memory-only),
            // so the value does not matter — but the record requires a future expiry.
            ExpiresAt = DateTime.MaxValue
        });
        // Reset even if an earlier organization had finished its download, so DownloadPending
        // turns true for this join and the countdown screen runs again.
        _deviceConfig.SetInitialDownloadDone(false);

        // Keep runs last, after the session and download flag are in place, so the credential that
        // makes IsConnected true never exists without them.
        Keep(serverUrl, joined.OrganizationCode, joined.DeviceRefreshToken);
        return new ConnectionOutcome(ServerError.None, joined.OrganizationCode,
            OrganizationId: joined.OrganizationId, OrganizationName: joined.OrganizationName);
    }

    /// <summary>
    /// Whether this device is linked to a server but the link will not move: it holds an
    /// organization code while nothing is stored under it — the stored token cannot be
    /// opened, and with it every send as this device. Re-joining the same organization
    /// re-issues the refresh token, so it is the one connection this can ever be.
    /// </summary>
    public bool CredentialUnreadable => _credentials.OrganizationCode is not null
        && !_credentials.Exists;

    /// <summary>
    /// Re-issues this device's refresh token by joining the organization it already
    /// belongs to again. Only offered where the credential is unreadable (<see
    /// cref="CredentialUnreadable"/>).
    /// </summary>
    public async Task<ConnectionOutcome> ReauthorizeAsync(
        string serverUrl, string organizationCode, string email, string password, Guid deviceId,
        CancellationToken ct = default)
    {
        // Same server call as JoinAsync, but the stored session and the download flag are left
        // untouched, so data this device already downloaded keeps counting as done.
        var result = await _client.JoinAsync(
            serverUrl, organizationCode, email, password, deviceId, DeviceName,
            _licenseStore.Load(), ct, _fingerprint?.Generate().Components);
        // Unlike JoinAsync, the server's failure detail is not passed on.
        if (!result.Succeeded)
            return new ConnectionOutcome(result.Error, null);

        // Same rule as in JoinAsync: only a non-empty license from the server replaces the active
        // one.
        var license = result.Value.License;
        if (license is { Length: > 0 })
            _licenseState?.Activate(license, result.Value.OrganizationId);

        // Stores the newly issued refresh token together with whatever organization code the
        // server answers with.
        Keep(serverUrl, result.Value.OrganizationCode, result.Value.DeviceRefreshToken);
        return new ConnectionOutcome(ServerError.None, result.Value.OrganizationCode);
    }

    /// <summary>
    /// Pulls the data that was registered before this device existed: "sync again" after
    /// a join, and the first countdown screen after one. Own session scope, because the
    /// sync-change interception names a session member that is null there. Repeats until
    /// a cycle brings nothing — a pull trims at a fixed size, and the first one can owe
    /// more than one round — and counts the cashiers, because bringing them is the whole
    /// point.
    /// </summary>
    public async Task<DownloadOutcome> DownloadAsync(
        IProgress<int>? progress = null, CancellationToken ct = default)
    {
        // Without a stored credential there is nothing to download; with one, reaching
        // the first cycle needs only these three claims — no user, the organization and
        // the device.
        var stored = _tokenStore.Load();
        // Returns not-completed, zero cashiers and zero pulled; no session is touched and no cycle
        // runs.
        if (stored == null) return new DownloadOutcome(false, 0, 0);
        // Remembered so the finally block clears only a session this method created, never one a
        // signed-in user already had.
        var hadSession = _session.IsAuthenticated;
        // The borrowed session has an empty user id; its device id comes from the stored record,
        // then the remembered device id, then Guid.Empty.
        if (!hadSession)
            _session.SetSession(
                Guid.Empty, stored.OrganizationId,
                stored.DeviceId != Guid.Empty
                    ? stored.DeviceId
                    : _deviceConfig.RememberedDeviceId ?? Guid.Empty,
                string.Empty, string.Empty, [], string.Empty, string.Empty);
        try
        {
            // Cleared before the first round, the same step SyncNowAsync takes before a manual
            // cycle.
            _syncAuth.Unblock();
            int pulled = 0;
            // Caps the loop: if every one of twenty rounds still pulls data, the loop ends anyway
            // and the method continues to count cashiers with what arrived.
            const int maximumRounds = 20;
            using (var scope = _services.CreateScope())
            {
                // One scope for all rounds, so every round and the cashier count share the same
                // SyncCycle and database context.
                var cycle = scope.ServiceProvider.GetRequiredService<SyncCycle>();
                for (int round = 0; round < maximumRounds; round++)
                {
                    // Captured per round so the reported figure is cumulative: if round one pulled
                    // 500 and round two reports 120, progress receives 620.
                    int before = pulled;
                    var result = await cycle.RunAsync(ct, progress == null
                        ? null
                        : new InlineProgress(n => progress.Report(before + n)));
                    // An interrupted round ends the download with the rows pulled so far and zero
                    // cashiers; the download-done flag is not set.
                    if (!result.Completed) return new DownloadOutcome(false, 0, pulled);
                    pulled += result.Pulled;
                    // A round that pulls nothing means the server has no more to send for now.
                    if (result.Pulled == 0) break; // nothing left to bring
                }

                // Counts only users of the stored organization, since the local database may still
                // hold users of another one.
                var cashiers = await scope.ServiceProvider.GetRequiredService<ValdarexDbContext>()
                    .Users.CountAsync(u => u.OrganizationId == stored.OrganizationId, ct);
                // The countdown only waits for a screen that will show something; a
                // download that found no cashier leaves it for a later pass.
                if (cashiers > 0) _deviceConfig.SetInitialDownloadDone(true);
                return new DownloadOutcome(true, cashiers, pulled);
            }
        }
        finally
        {
            // Whatever the download reached keeps its organization; only the borrowed
            // session is given back.
            if (!hadSession) _session.ClearSession();
        }
    }

    /// <summary>
    /// Changes the server address without changing which company the device belongs to:
    /// reaches the server at the new address and redeems the refresh token there. A
    /// server only resolves tokens of its own organization, which is how the address
    /// stays bound to one company.
    /// </summary>
    public async Task<ConnectionOutcome> ChangeAddressAsync(
        string serverUrl, CancellationToken ct = default)
    {
        // Trimmed once here, so the validity check, the same-address comparison and the saved
        // value all use the trimmed form.
        var url = serverUrl.Trim();
        // A malformed address is reported as Unreachable, the same outcome as a server that cannot
        // be reached.
        if (!IsValidAddress(url))
            return new ConnectionOutcome(ServerError.Unreachable, null);

        // Without a credential there is no refresh token to redeem at the new address.
        if (!IsConnected)
            return new ConnectionOutcome(ServerError.InvalidDeviceCredential, null);

        // The address already in use costs nothing: redeeming again would rotate the
        // refresh token for nothing.
        if (string.Equals(url, _deviceConfig.ApiUrl?.Trim(), StringComparison.OrdinalIgnoreCase))
            return new ConnectionOutcome(ServerError.None, OrganizationCode);

        // The refresh token is redeemed at the new address before anything is saved.
        var redeemed = await _syncAuth.RedeemAtAsync(url, ct);
        if (!redeemed.Succeeded)
        {
            // A rejected refresh token must be named as what it is — the label still
            // carries the organization code, which would be simple to mistake for the
            // wrong company.
            var reason = redeemed.Error == ServerError.InvalidCredentials
                ? ServerError.InvalidDeviceCredential : redeemed.Error;
            // On any failure the previous address stays stored and the device keeps using it.
            return new ConnectionOutcome(reason, null);
        }

        // The new address is saved only after the server there accepted this device's token.
        _deviceConfig.SetApiUrl(url);
        // Reset after the address changes, so the next cycle uses the new server rather than state
        // obtained from the old one.
        _syncAuth.Reset();
        // GetService rather than GetRequiredService: a host without the background service simply
        // skips the wake.
        _services.GetService<SyncBackgroundService>()?.Wake();
        return new ConnectionOutcome(ServerError.None, OrganizationCode);
    }

    /// <summary>An absolute web address — the only kind that names a server.</summary>
    public static bool IsValidAddress(string url)
        => Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

    /// <summary>
    /// Forgets the connection entirely and works locally thereafter. Keeps the server
    /// address — the next connection (reconnect or join) lets the admin change it like
    /// any other configuration.
    /// </summary>
    public void Disconnect()
    {
        // The credential and mode are cleared, while the server address and any stored session are
        // left as they are.
        _credentials.Clear();
        _deviceConfig.SetAuthMode(LocalMode);
        _syncAuth.Reset();
    }

    /// <summary>
    /// Shared success step of register, join and re-authorize; the caller has already confirmed the
    /// server's acceptance.
    /// </summary>
    private void Keep(string serverUrl, string organizationCode, string refreshToken)
    {
        // The credential is written before the mode turns online, so online mode is never stored
        // without the credential it relies on.
        _credentials.Save(organizationCode, refreshToken);
        _deviceConfig.SetApiUrl(serverUrl.Trim());
        _deviceConfig.SetAuthMode(ConnectedMode);
        // Clears whatever the sync auth held for the previous connection before the new one is
        // used.
        _syncAuth.Reset();

        // The device can have been waiting out its five-minute interval with no server in
        // reach; connecting is the moment its work should move, not the next tick.
        _services.GetService<SyncBackgroundService>()?.Wake();
    }

    /// <summary>
    /// Forwards reports to a callback that differs per call — the pull counter sees
    /// the whole download, including its later rounds.
    /// </summary>
    private sealed class InlineProgress(Action<int> report) : IProgress<int>
    {
        /// <summary>
        /// Passes the value through unchanged; DownloadAsync adds the earlier rounds' total inside
        /// the callback it supplies.
        /// </summary>
        public void Report(int value) => report(value);
    }
}
