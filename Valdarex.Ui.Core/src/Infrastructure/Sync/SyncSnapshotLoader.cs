using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Valdarex.Catalog.Entities;
using Valdarex.Catalog.Enums;
using Valdarex.Sync;
using Valdarex.Sync.Protocol;
using Valdarex.Ui.Core.Infrastructure.Data;
using Valdarex.Ui.Core.Services;

namespace Valdarex.Ui.Core.Infrastructure.Sync;

/// <summary>
/// Downloads the point-in-time snapshot and applies it page by page, then records what the photo download needs.
/// Resumable per page; reports the number of applied events.
/// </summary>
/// <remarks>
/// Progress is checkpointed in device-scoped Setting rows of group `sync`: `snapshot_state` holds
/// `asOf|type|lastSequence`, `snapshot_photos` holds `asOf|after|total|done` (`done` is -1 once all photos are in).
/// </remarks>
public sealed class SyncSnapshotLoader
{
    private readonly ValdarexDbContext db;
    private readonly ISessionService session;
    private readonly ApiSyncClient client;
    private readonly SyncEventApplier applier;
    private readonly ILogger logger;

    public const string StateName = "snapshot_state";
    public const string PhotosName = "snapshot_photos";

    public SyncSnapshotLoader(ValdarexDbContext db, ISessionService session, ApiSyncClient client,
        SyncEventApplier applier, ILogger logger)
    {
        this.db = db;
        this.session = session;
        this.client = client;
        this.applier = applier;
        this.logger = logger;
    }

    /// <summary>
    /// Whether to start the snapshot at all. Kept as a method so a caller can check without starting.
    /// </summary>
    public async Task<bool> CanBootstrapAsync(CancellationToken ct)
    {
        // Any non-snapshot-seeded row means this device already synced — regardless of its event type.
        return !await db.ChangeLogs.AnyAsync(c => c.FieldChanges == null
                                                  || c.FieldChanges != "{\"source\":\"snapshot\"}", ct);
    }

    /// <summary>
    /// Downloads and applies the snapshot. <paramref name="progress"/> gets the number of events applied so far.
    /// </summary>
    public async Task<SnapshotOutcome> RunAsync(IProgress<int>? progress, CancellationToken ct)
    {
        var phase = await ReadAsync(StateName, ct);
        var state = Parse(phase);
        var done = 0;
        var skipped = new List<long>();

        // A second attempt is made when the host has built a newer snapshot than the saved resume state.
        var notOffered = false;
        for (var attempt = 0; attempt < 2; attempt++)
        {
            using var response = await client.OpenSnapshotAsync(
                state is { Length: > 0 } ? long.Parse(state[0], CultureInfo.InvariantCulture) : null,
                state is { Length: > 1 } && state[1].Length > 0 ? state[1] : null,
                state is { Length: > 2 } ? long.Parse(state[2], CultureInfo.InvariantCulture) : 0L,
                no => notOffered = no, ct);
            if (response is null)
            {
                return new SnapshotOutcome(!notOffered, false, 0, done, skipped);
            }

            await using var stream = await response.Content.ReadAsStreamAsync(ct);
            using var reader = new StreamReader(stream);
            var asOf = 0L;
            var restart = false;
            var ended = false;
            var photos = 0;
            while (true)
            {
                var line = await reader.ReadLineAsync(ct);
                if (line is null)
                {
                    break;
                }

                if (line.Length == 0)
                {
                    continue;
                }

                var doc = JsonSerializer.Deserialize<SnapshotLine>(line, SnapshotJson.Options)!;
                switch (doc.Kind)
                {
                    case "header":
                        asOf = doc.AsOfSequence;
                        photos = doc.Photos;
                        if (state is not null && long.Parse(state[0], CultureInfo.InvariantCulture) != asOf)
                        {
                            state = null; // the host built a new snapshot; stale resume state restarts the download
                            restart = true;
                        }

                        break;
                    case "events":
                        await using (var tx = await db.Database.BeginTransactionAsync(ct))
                        {
                            var result = await applier.ApplySnapshotPageAsync(doc.Events, ct);
                            skipped.AddRange(result.FailedSequences);

                            done += doc.Events.Count;
                            var v = string.Create(CultureInfo.InvariantCulture, $"{asOf}|{doc.Type}|{doc.LastSequence}");
                            await WriteAsync(StateName, v, ct);

                            await tx.CommitAsync(ct);
                        }

                        // The checkpoint is committed: everything up to this page is applied.
                        progress?.Report(done);
                        break;
                    case "end":
                        ended = true;
                        break;
                }

                if (restart)
                {
                    break;
                }
            }

            if (restart)
            {
                continue;
            }

            if (!ended)
            {
                return new SnapshotOutcome(true, false, asOf, done, skipped);
            }

            // Events are applied; the photos are fetched separately.
            await WriteAsync(PhotosName, string.Create(CultureInfo.InvariantCulture, $"{asOf}|0|{photos}|0"), ct);
            return new SnapshotOutcome(true, true, asOf, done, skipped);
        }

        return new SnapshotOutcome(true, false, 0, done, skipped);
    }

    /// <summary>
    /// Downloads the snapshot's product photos page by page, resuming from the saved checkpoint.
    /// </summary>
    public async Task<bool> DownloadPhotosAsync(SyncPhotosProgress? progress, CancellationToken ct)
    {
        var phase = await ReadAsync(PhotosName, ct);
        var state = Parse(phase);
        if (state is not { Length: >= 4 } || state[3] == "-1")
        {
            return true;
        }

        var asOf = long.Parse(state[0], CultureInfo.InvariantCulture);
        var after = long.Parse(state[1], CultureInfo.InvariantCulture);
        var total = int.Parse(state[2], CultureInfo.InvariantCulture);
        var done = int.Parse(state[3], CultureInfo.InvariantCulture);
        progress?.Set(done, total, true);

        SnapshotPhotosResponse? page;
        do
        {
            page = await client.SnapshotPhotosAsync(asOf, after, ct);
            if (page is null)
            {
                progress?.Set(done, total, false);
                return false;
            }

            await using var tx = await db.Database.BeginTransactionAsync(ct);

            // Only photos whose product exists locally (soft-deleted ones included) are applied.
            var products = page.Events.Select(e => SyncPayload.GuidOf(e.Payload, "ProductId")).Where(g => g.HasValue).Select(g => g!.Value).ToList();
            var present = (await db.Set<Product>()
                .IgnoreQueryFilters(["SoftDelete"]).Where(p => products.Contains(p.Id)).Select(p => p.Id).ToListAsync(ct)).ToHashSet();
            var frames = page.Events.Where(e => SyncPayload.GuidOf(e.Payload, "ProductId") is { } guid && present.Contains(guid)).ToList();

            var result = await applier.ApplySnapshotPageAsync(frames, ct);
            if (result.FailedSequences.Count > 0)
            {
                logger.LogWarning("{Count} photos could not be applied from the snapshot; the ordinary pull brings what changes", result.FailedSequences.Count);
            }

            done += page.Events.Count;
            after = page.LastSequence;
            var photosDone = !page.HasMore;
            var v = string.Create(CultureInfo.InvariantCulture, $"{asOf}|{after}|{total}|{(photosDone ? -1 : done)}");
            await WriteAsync(PhotosName, v, ct);

            await tx.CommitAsync(ct);
            progress?.Set(Math.Min(done, total), total, page.HasMore);
        }
        while (page.HasMore);

        return true;
    }

    private static string[]? Parse(string? text) => string.IsNullOrEmpty(text) ? null : text.Split('|');

    private async Task<string?> ReadAsync(string name, CancellationToken ct)
    {
        var setting = await FindAsync(name, ct);
        return setting?.Payload;
    }

    private Task<Setting?> FindAsync(string name, CancellationToken ct) =>
        db.Set<Setting>().FirstOrDefaultAsync(s => s.OrganizationId == session.OrganizationId && s.Group == "sync"
                                                   && s.Name == name && s.Scope == SettingScope.Device && s.ScopeId == session.DeviceId, ct);

    private async Task WriteAsync(string name, string value, CancellationToken ct)
    {
        var setting = await FindAsync(name, ct);
        if (setting is null)
        {
            db.Set<Setting>().Add(new Setting { OrganizationId = session.OrganizationId, Group = "sync", Name = name,
                Scope = SettingScope.Device, ScopeId = session.DeviceId, Payload = value });
        }
        else
        {
            setting.Payload = value;
            setting.UpdatedAt = DateTime.UtcNow;
        }

        await db.SaveChangesAsync(ct);
        db.ChangeTracker.Clear();
    }
}
