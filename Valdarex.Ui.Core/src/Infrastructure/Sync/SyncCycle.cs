/*
 * Runs one synchronization pass for this device against its organization's server, and keeps its
 * read position in Setting rows. RunAsync first repairs cursor rows that have no device, re-sends
 * the initial snapshots and writes the package totals. It then pushes unacknowledged ChangeLog
 * rows page by page from NextPageAsync, marking accepted ones with SyncedAt and skipping refused
 * ones for the rest of the pass. Next it may bootstrap from a snapshot at cursor 0, re-pulls any
 * deferred range from the repair floor, and pulls the event feed from the cursor. Every page goes
 * through the local functions applyPage and applyEvent, which share the pass's counters and
 * failure list. The cursor and floor are saved through WriteCursorAsync and WriteRepairFloorAsync,
 * and a completed pass ends with the store backfill, photos and the permission catalog.
 */
using Valdarex.Auth.Entities;
using Valdarex.Catalog.Entities;
using Valdarex.Catalog.Enums;
using Valdarex.Sync;
using Valdarex.Sync.Protocol;
using System.Collections.Concurrent;
using System.Globalization;
using Valdarex.Ui.Core.Infrastructure.Data;
using Valdarex.Ui.Core.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Valdarex.Ui.Core.Infrastructure.Sync;

/// <summary>
/// One synchronization pass: first send whatever this device produced away from home, then ask what other
/// devices produced and apply it here.
///
/// It may also download product photos, after the data is applied.
///
/// Pushing first lets the pulled rows supersede one another in a single pass. It also means that running
/// the cycle twice in a row does nothing the second time, because only events not yet acknowledged are
/// pushed, and only events beyond the stored cursor are pulled.
/// </summary>
public class SyncCycle
{
    /// <summary>
    /// One context serves every query and save in the pass, so pushed-event acknowledgements,
    /// cursor writes and floor writes all go through it.
    /// </summary>
    private readonly ValdarexDbContext db;
    /// <summary>
    /// Supplies OrganizationId and DeviceId, which scope every query here and every Setting row
    /// this class writes.
    /// </summary>
    private readonly ISessionService session;
    private readonly ApiSyncClient client;
    private readonly SyncEventApplier applier;
    private readonly SyncInitialUpload initialUpload;
    private readonly ILogger<SyncCycle> logger;
    // The services arrive locally to relaunch the permission-catalog pass once the roles do.
    private readonly IServiceProvider? services;

    // Where the next pull starts. One per organization-and-device pairing, kept as a Setting row alongside
    // the rest of the synchronized configuration.
    public const string CursorGroup = "sync";
    public const string CursorName = "pull_cursor";

    // Where the next pass starts re-reading: events the device could not apply are fetched again from just
    // below the lowest of them, once the rest of the pull has settled — see RunAsync. -1 when nothing is owed.
    public const string RepairName = "retry_from";

    // Pushes go out per page. The limit stays far below the server's request ceiling, and it is by payload
    // size too: a few hundred work sheets read too much to serialize on the device, over the network and at
    // the server for one request.
    private const int MaxPushPayloadChars = 4_000_000;

    /// <summary>
    /// services may be omitted; without it both permission catalog steps are skipped and the photo
    /// download gets no progress object.
    /// </summary>
    public SyncCycle(
        ValdarexDbContext db,
        ISessionService session,
        ApiSyncClient client,
        SyncEventApplier applier,
        SyncInitialUpload initialUpload,
        ILogger<SyncCycle> logger,
        IServiceProvider? services = null)
    {
        this.db = db;
        this.session = session;
        this.client = client;
        this.applier = applier;
        this.initialUpload = initialUpload;
        this.logger = logger;
        this.services = services;
    }

    /// <param name="pullProgress">When supplied, every downloaded page applies inside one transaction that
    /// commits it, each event in its own savepoint, and progress is notified as each page lands, so an
    /// interruption rolls its events back rather than leaving them applied without having moved the
    /// cursor. In exchange the photos are left to the next pass instead of running inline. Without it the
    /// events apply one by one and photos download right there, once the data is applied.</param>
    public async Task<SyncCycleResult> RunAsync(CancellationToken ct = default, IProgress<int>? pullProgress = null)
    {
        // Counters that the local functions below update as they run; together they form the
        // SyncCycleResult, with pushed counting every event sent, refused or not.
        int pushed = 0;
        int accepted = 0;
        int pulled = 0;
        int applied = 0;
        int superseded = 0;
        int failed = 0;

        // False once a push or a pull could not reach the server, or a repair could not finish: the pass
        // then is not reported as complete.
        bool completed = true;

        // Routing every row to the empty identifier would disconnect this device from its own rows.
        if (session.DeviceId == Guid.Empty)
        {
            // Nothing is pushed or pulled and no Setting row is touched; the result reports an
            // incomplete pass with every count at zero.
            logger.LogError("Sync cycle refused: the session carries no device id");
            return new SyncCycleResult(0, 0, 0, 0, 0, 0, false);
        }

        // Before anything reads the cursor: rows saved without a device identifier would otherwise never be
        // found again.
        await RepairOrphanCursorsAsync(ct);

        // A device interrupted before its first upload re-sends every snapshot now; the server keeps an
        // event fully applied before and applies nothing.
        await initialUpload.EnsureAsync(ct);
        // And the same for the organization's archived sheets.
        await initialUpload.ReemitArchivedSheetsAsync(ct);
        // Before the push, so no upload reads the package totals before this device's own repair has
        // written them.
        await PackageTotalsRepair.RunAsync(db, session.OrganizationId, session.DeviceId, ct);

        // Events the server refused in this cycle: left unacknowledged, so the next start pushes them again,
        // skipped for the rest of this pass, and the refusal is recorded once. Keyed by event identifier.
        var rejectedThisCycle = new HashSet<Guid>();
        var rejections = new List<string>();

        // Each repetition pushes one page; the loop ends when nothing is left to send, when the
        // server cannot be reached, or when a page gets no acceptance and no refusal of its events.
        while (true)
        {
            var pending = await NextPageAsync(rejectedThisCycle, ct);
            if (pending.Count == 0)
            {
                break;
            }

            pushed += pending.Count;
            // A null response means the server could not be reached; nothing on the page is
            // marked, so all of it is pushed again on the next pass.
            var response = await client.PushAsync(pending, ct);
            if (response is null)
            {
                completed = false;
                break;
            }

            // One timestamp for every event that this response acknowledged.
            var now = DateTime.UtcNow;

            var acceptedIds = response.Accepted.ToHashSet();
            foreach (var evt in pending)
            {
                if (acceptedIds.Contains(evt.Id))
                {
                    evt.SyncedAt = now;
                }
            }
            // Saved before the rejections are handled, so an acknowledged event drops out of the
            // SyncedAt == null query in the next repetition.
            await db.SaveChangesAsync(ct);

            // Counts the distinct identifiers the server returned as accepted.
            accepted += acceptedIds.Count;

            foreach (var rejected in response.Rejected)
            {
                rejectedThisCycle.Add(rejected.EventId);

                // The refusal is recorded as the entity type, a colon, then the reason when the
                // event is on this page; for example a Product event refused for reason R becomes
                // "Product: R". Otherwise only the bare reason is kept.
                var offending = pending.FirstOrDefault(e => e.Id == rejected.EventId);
                rejections.Add(offending is null
                    ? rejected.Reason
                    : $"{offending.EntityType}: {rejected.Reason}");
                logger.LogWarning("Server rejected event {EventId}: {Reason}", rejected.EventId, rejected.Reason);
            }

            // A page with neither an acceptance nor a refusal of its own events stops the loop: events
            // that were neither accepted nor refused are not skipped, so the next page would only repeat them.
            if (acceptedIds.Count == 0 && !pending.Any(e => rejectedThisCycle.Contains(e.Id)))
            {
                break;
            }
        }

        // The permission catalog is seeded before any role arrives.
        if (services is not null)
        {
            await PermissionCatalogSync.EnsureCatalogAsync(services, ct);
        }

        // Set by a completed snapshot or by any applied Role or UserRole event; it decides whether
        // the permission catalog is refreshed at the end.
        bool rolesArrived = false;

        // The entity types a pull just changed, across both the snapshot and the event feed. Reported once
        // at the end, in the result.
        var appliedTypes = new HashSet<string>(StringComparer.Ordinal);

        // Products whose photo one of the applied changes touched.
        var changedPhotos = new HashSet<Guid>();

        // Server sequences that still failed after their retry, gathered from the snapshot and
        // from every pulled page; the lowest of them minus one becomes the repair floor.
        var failedSequences = new List<long>();
        // Shares this pass's context, session, client and applier, and later performs the photo
        // download too.
        var snapshot = new SyncSnapshotLoader(db, session, client, applier, logger);

        // From sequence 0 a snapshot may deliver the organization's current state in one download, when the
        // loader says this device may bootstrap from one.
        if (await ReadCursorAsync(ct) == 0 && await snapshot.CanBootstrapAsync(ct))
        {
            var result = await snapshot.RunAsync(pullProgress, ct);

            // A snapshot that never completed takes whatever it had with it — the next start repeats it from
            // sequence 0.
            if (result.Offered)
            {
                if (!result.Completed)
                {
                    // Returns before the cursor, the floor or the event feed is touched, reporting
                    // the snapshot's rows as both pulled and applied and the pass as incomplete.
                    return new SyncCycleResult(pushed, accepted, result.Rows, result.Rows, 0, 0, false, rejections);
                }

                pulled += result.Rows;
                applied += result.Rows;
                // A completed snapshot covers every synchronized type, so all of SyncOrder.All is
                // reported and the roles count as arrived.
                rolesArrived = true;
                foreach (var type in SyncOrder.All)
                {
                    appliedTypes.Add(type);
                }

                failedSequences.AddRange(result.FailedSequences);
                failed += result.FailedSequences.Count;

                // An empty snapshot names no position, and an arrival now would leave every change already in
                // place ahead of the cursor; 0 keeps the feed complete for a device the snapshot had nothing for.
                if (result.AsOfSequence > 0)
                {
                    await WriteCursorAsync(result.AsOfSequence, ct);
                }

                // For example, failed sequences 120 and 100 write floor 99; with no failures, -1
                // clears any earlier floor.
                await WriteRepairFloorAsync(failedSequences.Count > 0 ? failedSequences.Min() - 1 : -1, ct);
            }
        }

        // The repair below stops at the start cursor; what lies above it the main pull fetches.
        var cursor = await ReadCursorAsync(ct);
        // startCursor stays fixed as the upper bound of the repair, while cursor moves as the main
        // pull advances.
        var startCursor = cursor;

        // A previous pass that could not complete left a floor below the cursor, or the no-failure sentinel
        // (-1): the same comparison decides both, pulling everything above whatever was deferred.
        var floor = await ReadRepairFloorAsync(ct);
        // For example, floor 41 with startCursor 300 re-pulls from 41 and applies only events up
        // to sequence 300; a floor of 300 or more, or -1, skips the repair.
        if (floor >= 0 && floor < startCursor)
        {
            var from = floor;
            bool repairCompleted = true;

            while (true)
            {
                // Each request starts from the highest sequence reached so far in the repair.
                var page = await client.PullAsync(from, ct);
                if (page is null)
                    // A transport failure here marks the repair incomplete, so the floor persists below.
                    repairCompleted = false;
                else
                {
                    // No cursor advance during repair: its pages may overlap the main window, which saves once.
                    await applyPage(page.Events, countPulled: false, upTo: startCursor, tx: null);
                    if (page.LastSequence > from)
                        from = page.LastSequence;
                    // Continues only while the server has more and the window below startCursor is
                    // not yet covered; otherwise the break below ends the repair.
                    if (repairCompleted && page.HasMore && from < startCursor) continue;
                }
                break;
            }

            if (!repairCompleted)
            {
                // The repair itself did not finish: the floor below it is what the next start repeats.
                completed = false;
                // Adding floor + 1 makes Min() - 1 give this floor back at the end: floor 41 adds
                // 42, and 41 is written again unless a lower sequence failed.
                failedSequences.Add(floor + 1);
            }
        }

        while (true)
        {
            // Pulls from the current cursor, which the steps below advance page by page.
            var page = await client.PullAsync(cursor, ct);
            if (page is null)
            {
                completed = false;
                break;
            }

            // With an observer the page applies inside one transaction, and the cursor does not move until
            // that transaction commits. A page already inside a caller's transaction — as under SaveChanges'
            // own execution strategy, which will not open one of its own — applies there, committed by
            // whatever opened it.
            IDbContextTransaction? pageTransaction = pullProgress is not null 
                && db.Database.CurrentTransaction is null
                    ? await db.Database.BeginTransactionAsync(ct) : null;

            // upTo is long.MaxValue, so every event of the page applies, and countPulled counts
            // each one toward pulled. Inside a caller's transaction pageTransaction is null, so
            // the events apply without savepoints.
            await applyPage(page.Events, countPulled: true, upTo: long.MaxValue, pageTransaction);

            if (pageTransaction is not null)
            {
                await pageTransaction.CommitAsync(ct);
                await pageTransaction.DisposeAsync();
            }

            // Reports the running total of pulled events for the whole pass, not this page's
            // count.
            pullProgress?.Report(pulled);

            // Written only when the page moved forward, and only after the page's transaction has
            // committed, so an interrupted page leaves the cursor where it was.
            if (page.LastSequence > cursor)
            {
                cursor = page.LastSequence;
                await WriteCursorAsync(cursor, ct);
            }

            if (page.HasMore)
            {
                continue;
            }
            break;
        }

        // When the pull stopped early with no failure recorded, the floor is left as it was, so a
        // deferred range is kept for a later pass. Otherwise failures at 57 and 42 write 41, and
        // none write -1.
        if (completed || failedSequences.Count > 0)
            await WriteRepairFloorAsync(failedSequences.Count > 0 ? failedSequences.Min() - 1 : -1, ct);

        // The same derivation the sign-in runs, now that the rows it needs may have arrived: an
        // organization that has become its second device should not report no visible stores until the
        // first one fills the gap. Newer backend events can also have changed locations after the login
        // repair ran. Skipped when the pass is already a transaction's own — as under SaveChanges'
        // execution strategy.
        if (completed && session.OrganizationId != Guid.Empty && db.Database.CurrentTransaction is null)
        {
            // Runs only when IsVisitedAsync holds. A failure is logged and leaves completed as it
            // was.
            try
            {
                if (await LocationBackfill.IsVisitedAsync(db, session.OrganizationId, ct))
                    await LocationBackfill.RunForAsync(db, session.OrganizationId, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger.LogError(ex, "Could not derive the default store of organization {OrganizationId}", session.OrganizationId);
            }
        }

        // The photos after the pull. Skipped when an observer follows the pull, because the download is
        // remote work that would hold the observed pass open; the next automatic pass brings them instead.
        if (completed && pullProgress is null)
        {
            try
            {
                // The progress object comes from the services when they were supplied; otherwise
                // null is passed.
                await snapshot.DownloadPhotosAsync(services?.GetService<SyncPhotosProgress>(), ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A photo download that stops part-way is no reason to fail the whole cycle: the data
                // already applied above, and it continues on the next pass.
                logger.LogWarning(ex, "The photo download stopped; it continues on the next pass");
            }
        }

        // Whatever arrived may have named an identifier the locally generated catalog does not hold;
        // refreshed once the entire payload has applied, so a member saved against an imported role
        // shows its chips instead of losing them.
        if (rolesArrived && services is not null)
        {
            await PermissionCatalogSync.RunAsync(services, session.OrganizationId, ct);
        }

        // changedPhotos is copied into the result as a collection of product identifiers.
        return new SyncCycleResult(pushed, accepted, pulled, applied, superseded, failed, completed, rejections, appliedTypes, [.. changedPhotos]);

        // Applies one pulled event; true when it could not be applied yet and should be tried again.
        async Task<bool> applyEvent(ChangeLog evt, bool countPulled, IDbContextTransaction? tx)
        {
            // Counted before the own-device check, so pulled includes this device's echoed events
            // while applied does not.
            if (countPulled)
            {
                pulled++;
            }

            // This device's own events come back in the feed; they are already in place here.
            if (evt.DeviceId == session.DeviceId && evt.DeviceId != Guid.Empty)
            {
                return false;
            }

            if (tx is not null)
            {
                // Every event reuses the name event: each savepoint is released on success or
                // rolled back on failure before the next one is created.
                await tx.CreateSavepointAsync("event", ct);
            }

            try
            {
                // The copy receives the current UTC time, the server's applied time or else the
                // current time, and the server sequence.
                var incoming = SyncEventApplier.Copy(evt, DateTime.UtcNow, evt.ServerAppliedAt ?? DateTime.UtcNow, evt.ServerSequence);
                var outcome = await applier.ApplyAsync(incoming, ct);

                if (tx is not null)
                {
                    await tx.ReleaseSavepointAsync("event", ct);
                }

                // Only Applied feeds appliedTypes, changedPhotos and rolesArrived; Superseded is
                // only counted, and any other outcome just returns false.
                if (outcome == SyncApplyResult.Applied)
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
                else if (outcome == SyncApplyResult.Superseded)
                {
                    superseded++;
                }

                return false;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Rolling back to the savepoint undoes only this event's writes and keeps the rest
                // of the page's transaction usable.
                if (tx is not null)
                {
                    await tx.RollbackToSavepointAsync("event", ct);
                }

                logger.LogDebug(ex, "Could not apply event {EventId} ({EntityType} {EntityId}) yet; it will be tried again", evt.Id, evt.EntityType, evt.EntityId);
                // A failure here is not counted yet; applyPage counts it only if the retry fails
                // too.
                return true;
            }
        }

        // Applies a page in server order up to the given sequence, then gives every event that failed one
        // more try once the rest of the page is in place; what still fails is kept for a later pass.
        async Task applyPage(IEnumerable<ChangeLog> events, bool countPulled, long upTo, IDbContextTransaction? tx = null)
        {
            var retry = new List<ChangeLog>();

            // Sorted by sequence, so the first event past upTo means every later one is past it
            // too, and the break ends the page.
            foreach (var evt in events.OrderBy(e => e.ServerSequence))
            {
                if (evt.ServerSequence > upTo)
                {
                    break;
                }

                if (await applyEvent(evt, countPulled, tx))
                {
                    retry.Add(evt);
                }
            }

            // The second attempt passes countPulled as false, so a retried event counts toward
            // pulled only once; by now the later events of the page may have supplied what it
            // needed.
            foreach (var evt in retry)
            {
                if (await applyEvent(evt, false, tx))
                {
                    // Only a second failure counts as failed and feeds the repair floor.
                    failed++;
                    failedSequences.Add(evt.ServerSequence.GetValueOrDefault());
                    logger.LogError("Could not apply event {EventId} ({EntityType} {EntityId}); kept to retry", evt.Id, evt.EntityType, evt.EntityId);
                }
            }
        }
    }

    /// <summary>
    /// The next page of unsynced events to push, ordered by dependency.
    /// Re-reads the un-synced queue each repetition, skipping events the server refused during this pass.
    /// A page holds at most 200 events and, past its first event, no more than MaxPushPayloadChars of
    /// payload; the rest waits for the next repetition.
    /// </summary>
    private async Task<List<ChangeLog>> NextPageAsync(HashSet<Guid> skip, CancellationToken ct)
    {
        // skip becomes part of the query, so refused events stay out of the 200 taken; the order
        // is SyncOrder rank, then creation time.
        var candidates = await db.ChangeLogs
            .Where(c => c.OrganizationId == session.OrganizationId
                && c.DeviceId == session.DeviceId
                && c.SyncedAt == null
                && !skip.Contains(c.Id))
            .OrderBy(SyncOrder.RankExpression())
            .ThenBy(c => c.CreatedAt)
            .Take(200)
            .ToListAsync(ct);

        // Payload size is measured in string characters, not bytes.
        var page = new List<ChangeLog>();
        var chars = 0;
        foreach (var evt in candidates)
        {
            // The first event always goes, however large, so one heavy payload cannot stall the queue.
            if (page.Count > 0 && chars + evt.Payload.Length > MaxPushPayloadChars)
            {
                // For example, payloads of 3,000,000 and 1,500,000 characters would total
                // 4,500,000, so the page holds only the first and the second leads the next page.
                break;
            }

            page.Add(evt);
            chars += evt.Payload.Length;
        }

        return page;
    }

    public async Task<long> ReadCursorAsync(CancellationToken ct = default)
    {
        // A missing row, or a payload that does not parse as an invariant integer, reads as 0,
        // which lets RunAsync consider a snapshot.
        var row = await FindCursorRowAsync(ct);

        return row is not null && long.TryParse(row.Payload, NumberStyles.Integer, CultureInfo.InvariantCulture, out var cursor)
            ? cursor
            : 0;
    }

    /// <summary>
    /// Sync rows of this organization saved under the device scope but without a device identifier can
    /// never be found by a device that knows its own. They are logged and removed, so the pass asks the
    /// server again from the start; the server answers the duplicates with its own idempotent insert.
    /// </summary>
    private async Task RepairOrphanCursorsAsync(CancellationToken ct)
    {
        // Matches every Setting in the sync group whose ScopeId is empty, cursor and floor rows
        // alike.
        var orphans = await db.Set<Setting>()
            .Where(s => s.OrganizationId == session.OrganizationId
                && s.Group == CursorGroup
                && s.Scope == SettingScope.Device
                && s.ScopeId == Guid.Empty)
            .ToListAsync(ct);

        if (orphans.Count == 0)
        {
            return;
        }

        logger.LogWarning(
            "Sync rows saved without a device id found ({Rows}); asking the server again from the start",
            string.Join(", ", orphans.Select(o => $"{o.Name}={o.Payload}")));

        // Starting again from the beginning, a repair floor left by an earlier pass no longer applies.
        if (await ReadRepairFloorAsync(ct) != 0)
        {
            // A floor of 0 makes RunAsync's repair re-pull everything from 0 up to the device's
            // cursor. A missing floor already reads as 0, so it is not written.
            await WriteRepairFloorAsync(0, ct);
        }

        db.Set<Setting>().RemoveRange(orphans);

        await db.SaveChangesAsync(ct);
    }

    private async Task WriteCursorAsync(long cursor, CancellationToken ct)
    {
        var value = cursor.ToString(CultureInfo.InvariantCulture);
        // The first write creates the row under this organization and device; later writes update
        // it in place.
        var row = await FindCursorRowAsync(ct);

        if (row is null)
        {
            db.Set<Setting>().Add(new Setting
            {
                OrganizationId = session.OrganizationId,
                Group = CursorGroup,
                Name = CursorName,
                Scope = SettingScope.Device,
                ScopeId = session.DeviceId,
                Payload = value,
            });
        }
        else
        {
            row.Payload = value;
            row.UpdatedAt = DateTime.UtcNow;
        }

        // The cursor and the applied changes commit together: a crash between them could otherwise leave
        // the cursor short of events the database already holds, and those would be fetched twice.
        await db.SaveChangesAsync(ct);
    }

    private async Task<long> ReadRepairFloorAsync(CancellationToken ct)
    {
        // A missing or unparsable row reads as 0, the same default as the cursor.
        var row = await FindRowAsync(RepairName, ct);

        return row is not null && long.TryParse(row.Payload, NumberStyles.Integer, CultureInfo.InvariantCulture, out var floor)
            ? floor
            : 0;
    }

    private async Task WriteRepairFloorAsync(long floor, CancellationToken ct)
    {
        var value = floor.ToString(CultureInfo.InvariantCulture);
        var row = await FindRowAsync(RepairName, ct);

        if (row is null)
        {
            db.Set<Setting>().Add(new Setting
            {
                OrganizationId = session.OrganizationId,
                Group = CursorGroup,
                Name = RepairName,
                Scope = SettingScope.Device,
                ScopeId = session.DeviceId,
                Payload = value,
            });
        }
        else if (row.Payload != value)
        {
            // Assigns only when the value changed, so UpdatedAt keeps the time of the last real
            // change; the save below runs either way.
            row.Payload = value;
            row.UpdatedAt = DateTime.UtcNow;
        }

        await db.SaveChangesAsync(ct);
    }

    private Task<Setting?> FindRowAsync(string name, CancellationToken ct) =>
        db.Set<Setting>()
            .FirstOrDefaultAsync(s => s.OrganizationId == session.OrganizationId
                && s.Group == CursorGroup
                && s.Name == name
                && s.Scope == SettingScope.Device
                && s.ScopeId == session.DeviceId, ct);

    /// <summary>
    /// The same lookup as FindRowAsync called with CursorName.
    /// </summary>
    private Task<Setting?> FindCursorRowAsync(CancellationToken ct) =>
        db.Set<Setting>()
            .FirstOrDefaultAsync(s => s.OrganizationId == session.OrganizationId
                && s.Group == CursorGroup
                && s.Name == CursorName
                && s.Scope == SettingScope.Device
                && s.ScopeId == session.DeviceId, ct);

}
