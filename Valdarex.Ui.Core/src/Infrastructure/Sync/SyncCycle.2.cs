using Valdarex.Catalog.Entities;
using Valdarex.Catalog.Enums;
using Valdarex.Sync;
using Valdarex.Sync.Protocol;
using Valdarex.Ui.Core.Infrastructure.Data;
using Valdarex.Ui.Core.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Globalization;

namespace Valdarex.Ui.Core.Infrastructure.Sync;

/// <summary>
/// One synchronization exchange: push what has waited since the last contact, apply what other
/// devices recorded, keep the read cursor.
///
/// The push takes only this device's waiting events of the organization; the pull reads the
/// whole organization's feed and skips the events this device recorded itself.
/// </summary>
public class SyncCycle
{
    private readonly ValdarexDbContext _db;
    private readonly ISessionService _session;
    private readonly ApiSyncClient _client;
    private readonly SyncEventApplier _applier;
    private readonly SyncInitialUpload _initialUpload;
    private readonly ILogger<SyncCycle> _logger;
    private readonly IServiceProvider? _services;

    public SyncCycle(
        ValdarexDbContext db,
        ISessionService session,
        ApiSyncClient client,
        SyncEventApplier applier,
        SyncInitialUpload initialUpload,
        ILogger<SyncCycle> logger,
        IServiceProvider? services = null)
    {
        _db = db;
        _session = session;
        _client = client;
        _applier = applier;
        _initialUpload = initialUpload;
        _logger = logger;
        _services = services;
    }

    /// <summary>
    /// One complete exchange, returning what happened. <paramref name="pullProgress" />
    /// reports the pulled-event total after every page while the pull is still running, so the
    /// synchronization window can show the count advancing instead of sitting still until the
    /// cycle ends. The throttling into screen updates is the receiver's.
    /// </summary>
    public async Task<SyncCycleResult> RunAsync(
        CancellationToken ct = default,
        IProgress<int>? pullProgress = null)
    {
        int pushed = 0;
        int accepted = 0;
        int pulled = 0;
        int applied = 0;
        int superseded = 0;
        int failed = 0;
        bool completed = true;

        // Before pushing or pulling: make sure the catalogue the events refer to has been uploaded.
        await _initialUpload.EnsureAsync(ct);

        // Once the server has refused an event it is set aside for the rest of the cycle, so the
        // same refusal is not sent again and again.
        HashSet<Guid> rejectedThisCycle = new();
        List<string> rejections = [];
        while (true)
        {
            List<ChangeLog> pending = await NextPageAsync(rejectedThisCycle, ct);
            if (pending.Count == 0)
            {
                break;
            }

            pushed += pending.Count;
            SyncPushResponse? pushResponse = await _client.PushAsync(pending, ct);
            if (pushResponse is null)
            {
                completed = false;
                break;
            }

            HashSet<Guid> acceptedIds = pushResponse.Accepted.ToHashSet();
            DateTime syncedAt = DateTime.UtcNow;
            foreach (ChangeLog evt in pending.Where(e => acceptedIds.Contains(e.Id)))
            {
                evt.SyncedAt = syncedAt;
            }

            await _db.SaveChangesAsync(ct);
            accepted += acceptedIds.Count;

            foreach (RejectedEvent rejected in pushResponse.Rejected)
            {
                rejectedThisCycle.Add(rejected.EventId);
                ChangeLog? rejectedEvent = pending.FirstOrDefault(e => e.Id == rejected.EventId);
                rejections.Add(rejectedEvent is null
                    ? rejected.Reason
                    : $"{rejectedEvent.EntityType}: {rejected.Reason}");

                _logger.LogWarning(
                    "Server rejected event {EventId}: {Reason}",
                    rejected.EventId, rejected.Reason);
            }

            // Nothing of this page was accepted or refused: the push stops for this cycle.
            if (acceptedIds.Count == 0 && !pending.Any(e => rejectedThisCycle.Contains(e.Id)))
            {
                break;
            }
        }

        // Permissions before any product event: the permission catalogue must be in the
        // database before the events of the pull below are applied.
        if (_services is not null)
        {
            await PermissionCatalogSync.EnsureCatalogAsync(_services, ct);
        }

        bool rolesArrived = false;

        HashSet<string> appliedTypes = new(StringComparer.Ordinal);
        HashSet<Guid> changedPhotos = new();
        List<long> failedSequences = [];

        // The first pull of an empty read cursor is the whole organization's history. When the
        // server can offer it, it is taken as a ready snapshot instead of thousands of short
        // exchanges. A provider that could not produce one is never made worse by this:
        // 'Offered' stays false and the cursor stays 0, so the event feed below runs exactly as
        // it always has.
        SyncSnapshotLoader snapshot = new SyncSnapshotLoader(_db, _session, _client, _applier, _logger);
        bool bootstrap = await ReadCursorAsync(ct) == 0;
        if (bootstrap)
        {
            bootstrap = await snapshot.CanBootstrapAsync(ct);
        }

        if (bootstrap)
        {
            SnapshotOutcome outcome = await snapshot.RunAsync(pullProgress, ct);
            if (outcome.Offered)
            {
                if (!outcome.Completed)
                {
                    return new SyncCycleResult(
                        pushed, accepted, outcome.Rows, outcome.Rows, 0, 0, false, rejections,
                        null, null);
                }

                pulled += outcome.Rows;
                applied += outcome.Rows;

                // All of history was read: every entity type counts as applied, and roles as
                // arrived.
                rolesArrived = true;
                foreach (string type in SyncOrder.All)
                {
                    appliedTypes.Add(type);
                }

                // Rows the snapshot could not place are parked as failed, exactly as the
                // event-tail handling parks its own, and the repair floor stays below them.
                failedSequences.AddRange(outcome.FailedSequences);
                failed += outcome.FailedSequences.Count;

                if (outcome.AsOfSequence > 0)
                {
                    await WriteCursorAsync(outcome.AsOfSequence, ct);
                }

                await WriteRepairFloorAsync(
                    failedSequences.Count > 0 ? failedSequences.Min() - 1 : -1, ct);
            }
        }

        long cursor = await ReadCursorAsync(ct);
        long startCursor = cursor;

        // Parked events: events declared failed in an earlier exchange lie above the repair
        // floor, so the feed is read again from there up to where this exchange started.
        long repairFloor = await ReadRepairFloorAsync(ct);
        if (repairFloor >= 0 && repairFloor < startCursor)
        {
            long from = repairFloor;
            bool repairCompleted = true;
            while (true)
            {
                SyncPullResponse? page = await _client.PullAsync(from, ct);
                if (page is null)
                {
                    repairCompleted = false;
                    break;
                }

                // Only events up to the cursor this exchange started from: everything past it
                // comes with the regular pull below.
                await ApplyBatchAsync(page.Events, countPulled: false, upTo: startCursor);
                if (page.LastSequence > from)
                {
                    from = page.LastSequence;
                }

                if (!page.HasMore || from >= startCursor)
                {
                    break;
                }
            }

            // An interrupted repair keeps its floor: one past it is parked, so the rewrite below
            // leaves the floor where it was.
            if (!repairCompleted)
            {
                completed = false;
                failedSequences.Add(repairFloor + 1);
            }
        }

        while (true)
        {
            SyncPullResponse? page = await _client.PullAsync(cursor, ct);
            if (page is null)
            {
                completed = false;
                break;
            }

            // A pull that reports progress applies each page in its own transaction, so the
            // writer is not held across several pages.
            await using IDbContextTransaction? pageTransaction = pullProgress is not null
                && _db.Database.CurrentTransaction is null
                ? await _db.Database.BeginTransactionAsync(ct)
                : null;
            await ApplyBatchAsync(page.Events, countPulled: true, upTo: long.MaxValue, tx: pageTransaction);
            if (pageTransaction is not null)
            {
                await pageTransaction.CommitAsync(ct);
            }

            pullProgress?.Report(pulled);

            if (page.LastSequence > cursor)
            {
                cursor = page.LastSequence;
                await WriteCursorAsync(cursor, ct);
            }

            if (!page.HasMore)
            {
                break;
            }
        }

        if (completed || failedSequences.Count > 0)
        {
            await WriteRepairFloorAsync(
                failedSequences.Count > 0 ? failedSequences.Min() - 1 : -1, ct);
        }

        if (completed && _session.OrganizationId != Guid.Empty
            && _db.Database.CurrentTransaction is null)
        {
            try
            {
                if (await LocationBackfill.IsVisitedAsync(_db, _session.OrganizationId, ct))
                {
                    await LocationBackfill.RunForAsync(_db, _session.OrganizationId, ct);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogError(ex,
                    "Could not derive the default store of organization {OrganizationId}",
                    _session.OrganizationId);
            }
        }

        // Pictures download only on a completed cycle that runs without a progress window: a
        // settings save runs its synchronization under the progress window, and the photo
        // download would hold that window open. The next periodic or login cycle fills them.
        if (completed && pullProgress is null)
        {
            try
            {
                await snapshot.DownloadPhotosAsync(_services?.GetService<SyncPhotosProgress>(), ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A failed pass ends with unfilled photos and a retry on the next cycle; the
                // pull above succeeded and the cycle keeps its own result.
                _logger.LogWarning(ex, "The photo download stopped; it continues on the next pass");
            }
        }

        // A role or membership that arrived may grant or drop a view: re-resolve the denied list
        // once every event of this cycle is applied.
        if (rolesArrived && _services is not null)
        {
            await PermissionCatalogSync.RunAsync(_services, _session.OrganizationId, ct);
        }

        return new SyncCycleResult(
            pushed, accepted, pulled, applied, superseded, failed, completed, rejections,
            appliedTypes, [.. changedPhotos]);

        // Applies one pulled event; true when it failed and should be tried again.
        async Task<bool> ApplyOneAsync(ChangeLog evt, bool countPulled, IDbContextTransaction? tx)
        {
            if (countPulled)
            {
                pulled++;
            }

            if (evt.DeviceId == _session.DeviceId)
            {
                return false;
            }

            if (tx is not null)
            {
                await tx.CreateSavepointAsync("event", ct);
            }

            try
            {
                ChangeLog copy = SyncEventApplier.Copy(
                    evt, DateTime.UtcNow, evt.ServerAppliedAt ?? DateTime.UtcNow, evt.ServerSequence);
                SyncApplyResult result = await _applier.ApplyAsync(copy, ct);
                if (tx is not null)
                {
                    await tx.ReleaseSavepointAsync("event", ct);
                }

                if (result == SyncApplyResult.Applied)
                {
                    applied++;
                    appliedTypes.Add(evt.EntityType);
                    if (SyncEventApplier.ProductImageProductId(evt) is Guid productId)
                    {
                        changedPhotos.Add(productId);
                    }

                    if (evt.EntityType is "Role" or "UserRole")
                    {
                        rolesArrived = true;
                    }
                }
                else if (result == SyncApplyResult.Superseded)
                {
                    superseded++;
                }

                return false;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                if (tx is not null)
                {
                    await tx.RollbackToSavepointAsync("event", ct);
                }

                _logger.LogWarning(ex,
                    "Could not apply event {EventId} ({EntityType} {EntityId}) yet; it will be tried again",
                    evt.Id, evt.EntityType, evt.EntityId);
                return true;
            }
        }

        // Applies a page in server order up to upTo; what fails is tried once more after the
        // rest of the page, and what fails again is parked.
        async Task ApplyBatchAsync(
            IEnumerable<ChangeLog> events, bool countPulled, long upTo, IDbContextTransaction? tx = null)
        {
            List<ChangeLog> retry = [];
            foreach (ChangeLog evt in events.OrderBy(e => e.ServerSequence))
            {
                if (evt.ServerSequence > upTo)
                {
                    break;
                }

                if (await ApplyOneAsync(evt, countPulled, tx))
                {
                    retry.Add(evt);
                }
            }

            foreach (ChangeLog evt in retry)
            {
                if (await ApplyOneAsync(evt, false, tx))
                {
                    failed++;
                    failedSequences.Add(evt.ServerSequence.GetValueOrDefault());
                    _logger.LogError(
                        "Could not apply event {EventId} ({EntityType} {EntityId}); kept to retry",
                        evt.Id, evt.EntityType, evt.EntityId);
                }
            }
        }
    }

    /// <summary>
    /// The next page of this device's unsynchronised events, in dependency order: catalogue
    /// domains trail the rows they reference, and creation time is the inner tie-breaker.
    /// At most 200 events are read, and events refused earlier in this cycle are left out.
    /// </summary>
    /// <returns>
    /// The next batch of unsynchronised events, packed to at most
    /// <see cref="MaxPushPayloadChars"/> of payload. The first event of a page is always sent,
    /// whatever its size, so a backlog never stops draining over one large entity.
    /// </returns>
    private async Task<List<ChangeLog>> NextPageAsync(
        HashSet<Guid> skip, CancellationToken ct)
    {
        List<ChangeLog> pool = await _db.ChangeLogs
            .Where(c => c.OrganizationId == _session.OrganizationId
                && c.DeviceId == _session.DeviceId
                && c.SyncedAt == null
                && !skip.Contains(c.Id))
            .OrderBy(SyncOrder.RankExpression())
            .ThenBy(c => c.CreatedAt)
            .Take(200)
            .ToListAsync(ct);

        List<ChangeLog> page = [];
        int payloadBytes = 0;
        foreach (ChangeLog evt in pool)
        {
            // The LEADING event is always sent, whatever its size: refusing it would park the
            // whole backlog forever.
            if (page.Count > 0 && payloadBytes + evt.Payload.Length > MaxPushPayloadChars)
            {
                break;
            }

            page.Add(evt);
            payloadBytes += evt.Payload.Length;
        }

        return page;
    }

    /// <summary>
    /// Where the last exchange left off on the server's feed: zero on a brand-new installation
    /// or when the stored value cannot be read.
    /// </summary>
    public async Task<long> ReadCursorAsync(CancellationToken ct = default)
    {
        Setting? row = await FindCursorRowAsync(ct);
        return row is not null
            && long.TryParse(row.Payload, NumberStyles.Integer, CultureInfo.InvariantCulture, out long cursor)
            ? cursor
            : 0;
    }

    private async Task WriteCursorAsync(long cursor, CancellationToken ct)
    {
        string payload = cursor.ToString(CultureInfo.InvariantCulture);
        Setting? row = await FindCursorRowAsync(ct);

        if (row is null)
        {
            _db.Set<Setting>().Add(new Setting
            {
                OrganizationId = _session.OrganizationId,
                Group = CursorGroup,
                Name = CursorName,
                Scope = SettingScope.Device,
                ScopeId = _session.DeviceId,
                Payload = payload
            });
        }
        else
        {
            row.Payload = payload;
            row.UpdatedAt = DateTime.UtcNow;
        }

        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// One below the lowest event declared failed, or -1 when none is parked. The read cursor
    /// advances past events that could not be placed yet, so the repair pass reads the feed
    /// again from this floor to come back to them.
    /// </summary>
    private async Task<long> ReadRepairFloorAsync(CancellationToken ct)
    {
        Setting? row = await FindRowAsync(RepairName, ct);
        return row is not null
            && long.TryParse(row.Payload, NumberStyles.Integer, CultureInfo.InvariantCulture, out long floor)
            ? floor
            : 0;
    }

    private async Task WriteRepairFloorAsync(long floor, CancellationToken ct)
    {
        string payload = floor.ToString(CultureInfo.InvariantCulture);
        Setting? row = await FindRowAsync(RepairName, ct);

        if (row is null)
        {
            _db.Set<Setting>().Add(new Setting
            {
                OrganizationId = _session.OrganizationId,
                Group = CursorGroup,
                Name = RepairName,
                Scope = SettingScope.Device,
                ScopeId = _session.DeviceId,
                Payload = payload
            });
        }
        else if (row.Payload != payload)
        {
            row.Payload = payload;
            row.UpdatedAt = DateTime.UtcNow;
        }

        await _db.SaveChangesAsync(ct);
    }

    private Task<Setting?> FindRowAsync(string name, CancellationToken ct)
    {
        return _db.Set<Setting>().FirstOrDefaultAsync(s =>
            s.OrganizationId == _session.OrganizationId
            && s.Group == CursorGroup
            && s.Name == name
            && s.Scope == SettingScope.Device
            && s.ScopeId == _session.DeviceId, ct);
    }
    private Task<Setting?> FindCursorRowAsync(CancellationToken ct)
    {
        return _db.Set<Setting>().FirstOrDefaultAsync(s =>
            s.OrganizationId == _session.OrganizationId
            && s.Group == CursorGroup
            && s.Name == CursorName
            && s.Scope == SettingScope.Device
            && s.ScopeId == _session.DeviceId, ct);
    }

    public const string CursorGroup = "sync";
    public const string CursorName = "pull_cursor";

    /// <summary>
    /// The pull cursor's neighbour: the repair floor the feed is read again from, kept in the
    /// same setting group so the two can never be mistaken for application data.
    /// </summary>
    public const string RepairName = "retry_from";

    /// <summary>
    /// The push page's payload ceiling, in characters. A page that would exceed it is cut
    /// before it is sent; only its first event may be larger.
    /// </summary>
    private const int MaxPushPayloadChars = 4_000_000;
}
