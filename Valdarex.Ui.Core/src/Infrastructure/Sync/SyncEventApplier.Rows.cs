/*
 * The rest of SyncEventApplier: a snapshot page applied event by event with one retry for what
 * failed (a row can arrive before the row it points at), and the upsert of rows that are not
 * aggregate roots, found by Id or by the natural key the caller gives.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Valdarex.Sync;

namespace Valdarex.Ui.Core.Infrastructure.Sync;

public partial class SyncEventApplier
{
    /// <summary>
    /// Applies the events of one snapshot page in their order, then tries once more the ones that
    /// failed, now that the rest of the page is in place. Each event is stored with this moment as
    /// its sync time. What still fails is reported by server sequence, for the ordinary pull to
    /// repair; the page itself is not undone.
    /// </summary>
    public async Task<SnapshotPageResult> ApplySnapshotPageAsync(IReadOnlyList<ChangeLog> events, CancellationToken ct)
    {
        var applied = 0;
        var superseded = 0;
        var known = 0;
        var now = DateTime.UtcNow;

        var retry = new List<ChangeLog>();
        foreach (var evt in events)
            if (!await TryApplyAsync(evt))
                retry.Add(evt);

        var failed = new List<long>();
        foreach (var evt in retry)
        {
            if (await TryApplyAsync(evt)) continue;
            failed.Add(evt.ServerSequence.GetValueOrDefault());
            _logger.LogError("Could not apply snapshot event {EventId} ({EntityType} {EntityId})", evt.Id, evt.EntityType, evt.EntityId);
        }

        return new SnapshotPageResult(applied, superseded, known, failed);

        async Task<bool> TryApplyAsync(ChangeLog evt)
        {
            try
            {
                switch (await ApplyAsync(Copy(evt, now, evt.ServerAppliedAt ?? now, evt.ServerSequence), ct))
                {
                    case SyncApplyResult.Applied: applied++; break;
                    case SyncApplyResult.Superseded: superseded++; break;
                    case SyncApplyResult.AlreadyKnown: known++; break;
                }
                return true;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogDebug(ex, "Snapshot event {EventId} ({EntityType}) not applied yet", evt.Id, evt.EntityType);
                return false;
            }
        }
    }

    /// <summary>
    /// Writes a row's payload over the local row, found by <paramref name="naturalKey"/> or, when
    /// that is null, by the event's entity id; adds it when there is none, and removes it on a
    /// delete. A row found by its natural key keeps its own local key.
    /// </summary>
    private async Task UpsertRowAsync<T>(
        ChangeLog evt, Func<IQueryable<T>, T, IQueryable<T>>? naturalKey, CancellationToken ct, T? incoming = null)
        where T : class
    {
        incoming ??= SyncPayload.Deserialize<T>(evt.Payload);
        if (incoming is null)
            return;

        var rows = _db.Set<T>().IgnoreQueryFilters(["SoftDelete"]);
        var existing = naturalKey is null
            ? await rows.FirstOrDefaultAsync(r => EF.Property<Guid>(r, "Id") == evt.EntityId, ct)
            : await naturalKey(rows, incoming).FirstOrDefaultAsync(ct);

        if (evt.Operation == SyncOperation.Delete)
        {
            if (existing is not null)
                _db.Set<T>().Remove(existing);
            return;
        }

        if (existing is null)
        {
            _db.Set<T>().Add(incoming);
            return;
        }

        var entry = _db.Entry(existing);
        foreach (var property in entry.Metadata.GetProperties())
            if (!property.IsPrimaryKey() && !property.IsShadowProperty() && property.PropertyInfo is { } info)
                entry.Property(property.Name).CurrentValue = info.GetValue(incoming);
    }
}
