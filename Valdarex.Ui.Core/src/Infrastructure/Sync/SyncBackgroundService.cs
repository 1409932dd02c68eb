/*
 * Runs a hosted loop that performs a sync cycle whenever the gate allows and then waits for either
 * the interval or a wake. Wake is rung when the network returns, when a session starts and by
 * anything else that calls it; a single-slot semaphore collapses repeated rings into one pending
 * wake. The loop and SyncNowAsync both go through SyncAsync, which serializes cycles on a second
 * semaphore, reports status through StatusChanged and, after releasing the lock, notifies screens
 * through RemoteChangesApplied. StatusFor turns a cycle's completion, the server's block reason
 * and the mismatch flag into one status: a license-type block gives LicenseBlocked and a device
 * block gives DeviceBlocked whatever the cycle did, and a mismatch shows only when the cycle did
 * not complete.
 */
using System;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Valdarex.Licensing.Abstractions;
using Valdarex.Ui.Core.Infrastructure.Auth;
using Valdarex.Ui.Core.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Valdarex.Ui.Core.Infrastructure.Sync;

/// <summary>
/// Periodically pushes and pulls changes while the device holds a server login and its
/// multi-device capability allows it; idle the rest of the time. Mirrors
/// InventorySweepService: a timer that never surfaces errors into the app.
/// </summary>
public class SyncBackgroundService : BackgroundService
{
    private readonly IServiceProvider _services;
    private readonly ISessionService _session;
    private readonly IFeatureService _featureService;
    private readonly DeviceSyncAuth _deviceAuth;
    private readonly ILogger<SyncBackgroundService> _logger;
    /// <summary>
    /// Holds at most one pending wake; the loop consumes it by waiting on it.
    /// </summary>
    private readonly SemaphoreSlim _wakeSignal;
    /// <summary>
    /// Mutual exclusion for cycles: only one SyncAsync body runs at a time, across the loop and
    /// manual calls.
    /// </summary>
    private readonly SemaphoreSlim _cycleLock;

    public SyncBackgroundService(
        IServiceProvider services,
        ISessionService session,
        IFeatureService featureService,
        DeviceSyncAuth deviceAuth,
        ILogger<SyncBackgroundService> logger)
    {
        _services = services;
        _session = session;
        _featureService = featureService;
        _deviceAuth = deviceAuth;
        _logger = logger;
        // Initial count 0 and maximum 1: nothing is pending at start, and a second Release while
        // one wake is pending would throw.
        _wakeSignal = new SemaphoreSlim(0, 1);
        // Initial and maximum count 1, so the first waiter enters at once and later ones queue
        // behind it.
        _cycleLock = new SemaphoreSlim(1, 1);
    }

    // The rhythm between planned cycles — the shared timer of 019 token 14 — and the
    // seam one test overrides to watch cycles without waiting minutes.
    protected virtual TimeSpan Interval => TimeSpan.FromMinutes(5);

    /// <summary>
    /// Hands network availability changes to <see cref="Wake"/>. Virtual so a host where
    /// the platform offers no such notifications can leave it out and rely on the
    /// five-minute rhythm.
    /// </summary>
    protected virtual void WatchNetwork(bool on)
    {
        // Subscribe and unsubscribe use the same method reference, so StopAsync removes exactly
        // what StartAsync added.
        if (on) NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
        else NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
    }

    private void OnNetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e)
    {
        // Woken only when the path returns: a change that is the server going away is
        // the next planned attempt's business, and being offline is the explicit state.
        if (e.IsAvailable) Wake();
    }

    /// <summary>
    /// Rings the loop early. A bell already pending is enough, so a second one is dropped.
    /// </summary>
    public void Wake()
    {
        try
        {
            // The count check skips the usual redundant release; the catch below covers the race
            // in which two callers pass the check together.
            if (_wakeSignal.CurrentCount == 0) _wakeSignal.Release();
        }
        catch (SemaphoreFullException)
        {
            // Another caller rang between the check and the release.
        }
    }

    /// <summary>
    /// Subscribes to network and session-start changes so a cycle can run as soon as
    /// either happens, then starts the loop.
    /// </summary>
    public override Task StartAsync(CancellationToken cancellationToken)
    {
        // Subscriptions happen before the loop starts, so a change that arrives during the first
        // cycle still leaves a wake pending.
        WatchNetwork(true);

        // Work moves at the transitions that used to wait the interval out: the moment
        // somebody signs in and the moment the device gets back to the server.
        if (_session is ISessionStartedSource started) started.SessionStarted += Wake;
        // The base class starts ExecuteAsync in the background.
        return base.StartAsync(cancellationToken);
    }

    public override Task StopAsync(CancellationToken cancellationToken)
    {
        // Unsubscribed before the base stop so no new wakes arrive while the loop is being
        // cancelled.
        WatchNetwork(false);
        if (_session is ISessionStartedSource started) started.SessionStarted -= Wake;
        return base.StopAsync(cancellationToken);
    }

    /// <summary>Raised after a cycle brought remote changes in, for screens to refresh.</summary>
    public event Action<SyncCycleResult>? RemoteChangesApplied;

    /// <summary>Sync-center status changes (SyncStatus); the UI marshals to its thread.</summary>
    public event Action<SyncStatus>? StatusChanged;

    /// <summary>
    /// Whether automatic sync may run: the host has not paused it, a session with a device
    /// is open, the device holds a server credential, is not blocked by the server and has
    /// the multi-device capability.
    /// </summary>
    protected bool CanSyncAutomatically
    {
        get
        {
            // Every condition is checked each time the loop comes around, so a sign-out, a
            // disconnect or a server block stops automatic cycles from the next round on.
            if (IsPaused || !_session.IsAuthenticated || _session.DeviceId == Guid.Empty
                || !_deviceAuth.IsConnected || _deviceAuth.BlockedReason.HasValue)
                return false;
            // The feature check runs last, only once every cheaper condition has passed.
            return _featureService.IsEnabled("multi_device");
        }
    }

    /// <summary>
    /// Substitution point for host-level gating.
    /// Virtual rather than a ctor flag to avoid breaking BackgroundService's ctor.
    /// </summary>
    protected virtual bool IsPaused => false;

    /// <summary>
    /// The loop: cycle, then wait either the interval or a wake — whichever comes first,
    /// whoever rings it. Interruptible waiting preserves the decision and two rules: the
    /// interval instead of a compound interval-and-debounce system (019 tokens 14-15), and
    /// a second bell while a cycle is running is dropped by the lock, because the running
    /// cycle ends with another round check anyway.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            // When the gate is closed, the loop skips straight to waiting; an idle device still
            // comes around every interval, or on a wake, to check again.
            if (CanSyncAutomatically)
            {
                try
                {
                    await SyncAsync(stoppingToken);
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                {
                    // Only cancellation from the stopping token ends the service; any other
                    // OperationCanceledException falls to the next catch and counts as a failed
                    // cycle.
                    break;
                }
                catch (Exception ex)
                {
                    // Failures are logged and reported as Error, and the loop carries on to its
                    // wait instead of ending the hosted service.
                    _logger?.LogWarning(ex, "Sync cycle failed");
                    StatusChanged?.Invoke(SyncStatus.Error);
                }
            }

            try
            {
                // Settling the losing wait too: an abandoned wait-any task keeps its own
                // outcome and, once the service is gone, would raise an unobserved fault.
                using var round = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
                // Both waits share one linked token, so cancelling it ends whichever wait is still
                // pending.
                var delay = Task.Delay(Interval, round.Token);
                var wake = _wakeSignal.WaitAsync(round.Token);
                // Returns when the first wait finishes; if the wake wins, its semaphore slot has
                // been consumed, so a later wake can be rung again.
                await Task.WhenAny(delay, wake).ConfigureAwait(false);
                round.Cancel();
                // The cancelled loser makes this throw OperationCanceledException, which the catch
                // below handles.
                await Task.WhenAll(delay, wake).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Almost always the round token, cancelled just above to settle the loser —
                // so end the service only when IT is what rang; everything else keeps the
                // cycle running, which is what this catch exists to make true.
                if (stoppingToken.IsCancellationRequested) break;
            }
        }
    }

    /// <summary>
    /// The same cycle the interval rings, started now: no second scheduler and no second
    /// retry lane (026 token 260).
    ///
    /// A decline is not for logging: every cheaper route goes through here too, and logging
    /// one would make an unlicensed device a flooding one.
    ///
    /// Bringing remote changes in — here and down in <see cref="SyncAsync"/> alike — lets
    /// the open screens know, the same notification an automatic cycle hands over.
    /// </summary>
    public async Task<SyncCycleResult?> SyncNowAsync(CancellationToken ct = default)
    {
        // A lighter gate than CanSyncAutomatically: it ignores IsPaused and any block reason, and
        // clears the block just below, so a manual sync still reaches the server after it refused
        // the device.
        if (!_session.IsAuthenticated || _session.DeviceId == Guid.Empty
            || !_deviceAuth.IsConnected || !_featureService.IsEnabled("multi_device"))
            return null;
        _deviceAuth.Unblock();
        return await SyncAsync(ct);
    }

    /// <summary>
    /// One synchronization round, serialized: the right to a cycle had to be taken
    /// before anything reported it, so the second sender waits its turn instead of a
    /// guard line turning it away — a push can never lose to a cycle in flight (003,
    /// token 280), and the changes a waiting push carries reach the server in this
    /// same round's next pass.
    /// </summary>
    private async Task<SyncCycleResult> SyncAsync(CancellationToken ct)
    {
        // Waits for a running cycle instead of skipping; cancelling the token while waiting throws
        // before the try block, so the lock is never released without having been taken.
        await _cycleLock.WaitAsync(ct);
        SyncCycleResult result;
        try
        {
            // Syncing is reported only after the lock is held, so it always belongs to the cycle
            // that then reports its own result.
            StatusChanged?.Invoke(SyncStatus.Syncing);
            _logger?.LogDebug("Sync cycle starting");
            // If the cycle throws, the finally below still releases the lock and no result status
            // is sent here; the loop's catch reports Error, while a SyncNowAsync caller receives
            // the exception.
            result = await RunCycleAsync(ct);
            _logger?.LogDebug("Sync cycle complete: {Result}", result);

            // A round that got through the handshake proves the server compatible with
            // this device again — the mismatch marker never outlives the condition.
            if (result.Completed) _deviceAuth.ClearProtocolMismatch();

            // One verdict shared with the sync center, so the two never disagree: offline
            // work waiting for the server beats an ended license, and the protocol tag
            // outranks the plain failure it otherwise is.
            StatusChanged?.Invoke(StatusFor(result.Completed, _deviceAuth.BlockedReason,
                _deviceAuth.ProtocolMismatch is not null));
        }
        finally { _cycleLock.Release(); }

        // The notification runs after the lock is released, so a slow screen refresh does not hold
        // up the next cycle.
        if (result.Applied > 0)
        {
            // One screen's refresh failing must not read as a failed cycle — the status
            // says Synced while this used to escape there as Error (022 token 225).
            try { RemoteChangesApplied?.Invoke(result); }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                _logger?.LogWarning(ex, "A screen failed to refresh after a sync");
            }
        }
        // A cycle that applied nothing raises no screen notification and is still returned to the
        // caller.
        return result;
    }

    /// <summary>The seam a cycle actually runs through — overridden by tests, where
    /// driving the real cycle needs a connected sync server this host does not have.</summary>
    protected virtual async Task<SyncCycleResult> RunCycleAsync(CancellationToken ct)
    {
        // A fresh scope per cycle, so the scoped SyncCycle and its database context are disposed
        // once the cycle ends.
        using var scope = _services.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<SyncCycle>().RunAsync(ct);
    }

    /// <summary>One status, whichever route reports it — see <see cref="SyncNowAsync"/>.
    /// The protocol mismatch wins over the plain failure it would otherwise be: a device
    /// the server's floor moved past is not "syncing with problems" but
    /// incompatible until its client is replaced.</summary>
    public static SyncStatus StatusFor(bool completed, ServerError? blocked, bool protocolMismatch = false) =>
        blocked is ServerError.OrganizationSuspended
            ? SyncStatus.LicenseBlocked
            : blocked is ServerError.DeviceRevoked
                ? SyncStatus.DeviceBlocked
                : protocolMismatch && !completed
                    ? SyncStatus.ProtocolMismatch
                    : completed ? SyncStatus.Synced : SyncStatus.Error;
}
