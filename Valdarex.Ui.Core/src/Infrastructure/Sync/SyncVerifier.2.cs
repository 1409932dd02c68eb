using Valdarex.Sync;
using Valdarex.Sync.Protocol;
using Valdarex.Ui.Core.Infrastructure.Auth;
using Valdarex.Ui.Core.Infrastructure.Data;
using Valdarex.Ui.Core.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Valdarex.Ui.Core.Infrastructure.Sync;

public sealed class SyncVerifier
{
    // HOW: resolves the per-cycle sync services in a scope. The engine runs the
    // pass before anything is compared.
    private readonly IServiceProvider _services;
    private readonly SyncBackgroundService _sync;   // HOW: the engine; a user flush
                                                    // serializes here against the pass.
    private readonly DeviceSyncAuth _deviceAuth;    // HOW: BlockedReason, after the pass.
    private readonly ISessionService _session;      // HOW: OrganizationId/DeviceId for the
                                                    // ingest-coverage check.
    public SyncVerifier(IServiceProvider services, SyncBackgroundService sync,
                        DeviceSyncAuth deviceAuth, ISessionService session)
    {
        _services = services;
        _sync = sync;
        _deviceAuth = deviceAuth;
        _session = session;
    }

    // HOW: an ORDERED pipeline: sync pass → blocked check → verify → compare with
    // the local fingerprints. In scope: EF cannot live as a field of a singleton.
    public async Task<SyncVerifyResult> VerifyAsync(CancellationToken ct = default)
    {
        DateTime now = DateTime.UtcNow;

        SyncCycleResult? cycle = await _sync.SyncNowAsync(ct);
        if (cycle is null)
        {
            // HOW: no pass result at all is reported as an error.
            return Failed(SyncVerifyOutcome.Error, now);
        }
        // HOW: switches on the 401/403 that flipped BlockedReason. Checked AFTER the
        // pass, because the very 403 that engages the gate can come back on this pass.
        if (_deviceAuth.BlockedReason is { } blocked)
        {
            return Failed(SyncVerifyOutcome.Blocked, now, blocked);
        }
        // HOW: the pass timed out or aborted, so nothing can be claimed either way.
        if (!cycle.Completed)
        {
            return Failed(SyncVerifyOutcome.Inconclusive, now);
        }

        // HOW: a scope for this one call; the per-cycle services are scoped.
        using IServiceScope scope = _services.CreateScope();
        IServiceProvider sp = scope.ServiceProvider;

        ApiSyncClient api = sp.GetRequiredService<ApiSyncClient>();
        SyncVerifyResponse? response = await api.VerifyAsync(ct);
        if (response is null)
        {
            // HOW: the client returns null having already engaged the gate on a
            // 401/403. Any null that does not read that way, e.g. a response that
            // did not deserialize, is read as inconclusive rather than dropped.
            return _deviceAuth.BlockedReason is { } blockedNow
                ? Failed(SyncVerifyOutcome.Blocked, now, blockedNow)
                : Failed(SyncVerifyOutcome.Inconclusive, now);
        }

        SyncFingerprint fingerprint =
            sp.GetRequiredService<SyncFingerprint>();
        IReadOnlyList<SyncTableFingerprint> localTables =
            await fingerprint.ComputeAsync(ct);

        IReadOnlyList<SyncVerifyDifference> differences =
            Compare(localTables, response.Tables);

        int pending = await sp.GetRequiredService<Data.ValdarexDbContext>().ChangeLogs
            .CountAsync(c =>
                    c.OrganizationId == _session.OrganizationId
                    && c.DeviceId == _session.DeviceId
                    && c.SyncedAt == null, ct);

        long cursor = await sp.GetRequiredService<SyncCycle>().ReadCursorAsync(ct);
        bool serverHasUnpulled = response.LastSequence > cursor;

        SyncVerifyOutcome outcome = Decide(differences, pending, serverHasUnpulled);
        return new SyncVerifyResult(outcome, now, differences, pending, serverHasUnpulled,
            cycle.Rejections, null);
    }

    // HOW: pure, so it is unit-testable without an EF context, an HTTP client or a
    // device.
    public static SyncVerifyOutcome Decide(
        IReadOnlyList<SyncVerifyDifference> differences,
        int pendingEvents,
        bool serverHasUnpulled)
    {
        // HOW: pending local events or unpulled server changes mean the two sides
        // are not yet comparable.
        if (pendingEvents > 0 || serverHasUnpulled)
        {
            return SyncVerifyOutcome.Inconclusive;
        }
        return differences.Count switch { 0 => SyncVerifyOutcome.Matches,
                                          _ => SyncVerifyOutcome.Differs};
    }

    // HOW: pure, for the same reason as Decide.
    public static IReadOnlyList<SyncVerifyDifference> Compare(
        IReadOnlyList<SyncTableFingerprint> local,
        IReadOnlyList<SyncTableFingerprint> server)
    {
        Dictionary<string, SyncTableFingerprint> mine = local.ToDictionary(
            t => t.EntityType,
            StringComparer.Ordinal);
        Dictionary<string, SyncTableFingerprint> theirs = server.ToDictionary(
            t => t.EntityType,
            StringComparer.Ordinal);

        // HOW: the union, so a table synced on only one
        // side differs with its own count instead of vanishing from the set.
        return mine.Keys.Union(theirs.Keys, StringComparer.Ordinal)
            .Order(StringComparer.Ordinal)
            .Select(name =>
            {
                mine.TryGetValue(name, out SyncTableFingerprint? lo);
                theirs.TryGetValue(name, out SyncTableFingerprint? se);
                return (Name: name, Local: lo, Server: se);
            })
            .Where(x => (x.Local?.Count ?? 0) != (x.Server?.Count ?? 0) // HOW: the count runs first,
                                                                        // and the hash is not read when
                                                                        // they already differ.
                        || (x.Local?.Count ?? 0) > 0
                        && !string.Equals(x.Local?.Hash, x.Server?.Hash, StringComparison.Ordinal))
            .Select(x => new SyncVerifyDifference(x.Name,
                x.Local?.Count ?? 0, x.Server?.Count ?? 0))
            .ToList();
    }

    // HOW: the result of a pass that could not be finished, stamped with the time
    // the check started.
    private static SyncVerifyResult Failed(
        SyncVerifyOutcome outcome, DateTime now,
        ServerError? blocked = null) =>
        new(outcome, now, Array.Empty<SyncVerifyDifference>(), 0, false,
            Rejections: null, Blocked: blocked);
}
