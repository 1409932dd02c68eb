/*
 * Runs one sync cycle, then compares this till's per-table fingerprints with the server's and
 * turns the result into a single outcome. VerifyAsync sets the order of steps. A null cycle, a
 * blocked device or an incomplete cycle ends early through Failed. Otherwise one DI scope supplies
 * the sync client, the fingerprint, the database context and the cycle cursor. Compare keeps the
 * tables whose count or hash disagree, and Decide weighs them against pending local changes and an
 * unpulled server sequence. Only a Differs outcome pays for DescribeRowsAsync, which fetches rows
 * for a limited number of tables and narrows each one through CompareRows.
 */
using Valdarex.Sync.Protocol;
using Valdarex.Ui.Core.Infrastructure.Auth;
using Valdarex.Ui.Core.Infrastructure.Data;
using Valdarex.Ui.Core.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Valdarex.Ui.Core.Infrastructure.Sync;

/// <summary>
/// Checks this till's local data against the server one table at a time.
///
/// Bringing two copies of the data together is a done-it-a-different-way operation: every till
/// first pushes what it has, the server upserts it with last-write-wins, and the till pulls the
/// rest. Nothing ever counts what came back against what should have — `Started`/`Applied`/
/// `Skipped` are a progress counter, and an `Upsert` is a no-op that still reports success when
/// the row already matches. That is what lets two copies finish one push disagreeing about what
/// was pushed, and it leaves a till sitting on stale data with "Synced" above it.
///
/// Verification is deliberately split from `SyncCycle`. A cycle mutates: it advances the cursor,
/// stamps `SyncedAt` on the local change log, relocates voided sales under the server's numbering.
/// The comparison itself has to run against a dirty till without doing any of that — the whole
/// point is that something is off — so it only reads the cursor and works in its own scope.
/// It calls the client directly, because "the request timed out" and "the server said no" are
/// the same answer to a cycle, and they are nothing like the same answer to a check.
/// </summary>
public sealed class SyncVerifier
{
    /// <summary>
    /// This is the root provider; VerifyAsync creates a scope from it so that every service it
    /// resolves shares one lifetime that ends with the check.
    /// </summary>
    private readonly IServiceProvider _services;
    private readonly SyncBackgroundService _sync;
    /// <summary>
    /// Only read here: BlockedReason and ProtocolMismatch are consulted after the cycle, and again
    /// when the verify request returns null, to report Blocked instead of Unreachable.
    /// </summary>
    private readonly DeviceSyncAuth _deviceAuth;
    /// <summary>
    /// Supplies the OrganizationId and DeviceId that limit the pending count to this till's own
    /// change log.
    /// </summary>
    private readonly ISessionService _session;

    /// <summary>
    /// How far past a difference it is worth asking the server for its own rows. A wedged till is
    /// already wrong about several tables, and reading those rows over the wire is what costs the
    /// round trips — this caps them, in the order the differences are listed, so a check against a
    /// till that has fallen a week behind still takes a few requests rather than several hundred.
    /// The count is not lost: a table compared without its rows carries only that.
    /// </summary>
    private const int MaxTablesDetailed = 5;

    /// <summary>
    /// Rows carried for each table that was compared. A difference does not need all of them —
    /// echoing the table would be a second copy of it — but it needs more than the one, because a
    /// till that has stopped syncing is missing a week and needs to see how.
    /// </summary>
    public const int MaxRowsPerTable = 3;

    public SyncVerifier(
        IServiceProvider services, SyncBackgroundService sync,
        DeviceSyncAuth deviceAuth, ISessionService session)
    {
        _services = services;
        _sync = sync;
        _deviceAuth = deviceAuth;
        _session = session;
    }

    /// <summary>
    /// Sync once — so the till looked at is as current as it can be — then fingerprint both
    /// copies.
    ///
    /// The sync is not optional and not cosmetic. `Pending` counts `SyncedAt == null`, and a
    /// conflict-stamped row carries one, so a till the server refused until it synced is exactly
    /// what a cycle clears; run against one, the check can describe the distance between the two
    /// copies without describing the differences. And a conflict is the one place the server
    /// answers "you have it wrong" in words, so it is carried forward, distinct from this
    /// till's own transport failures.
    /// </summary>
    public async Task<SyncVerifyResult> VerifyAsync(CancellationToken ct = default)
    {
        // One timestamp, taken before the sync, stamps every result, early failures included, so
        // the reported time is when the check began.
        var now = DateTime.UtcNow;

        // A null cycle is treated as no sync being possible at all and is reported as NotConnected
        // before the server is asked for anything.
        var cycle = await _sync.SyncNowAsync(ct);
        if (cycle is null)
            return Failed(SyncVerifyOutcome.NotConnected, now);

        // Blocked is checked before the cycle's own outcome is believed. A blocked till's
        // `SyncCycle` reports `Transport`, because the request never left the building — but the
        // server answered, credentials are fine, and the right answer to "is this till's data
        // right" is that it cannot say while this device is excluded.
        if (_deviceAuth.BlockedReason is { } blocked)
            return Failed(SyncVerifyOutcome.Blocked, now, blocked);

        // The protocol gate is checked before any fingerprint is taken: a renamed column does not
        // fail a fingerprint, it returns a different answer from the hash already on the server —
        // which reads as drift, and is the exact false result this check exists to prevent.
        if (!cycle.Completed)
            return Failed(_deviceAuth.ProtocolMismatch is not null
                ? SyncVerifyOutcome.Blocked
                : SyncVerifyOutcome.Unreachable, now,
                _deviceAuth.ProtocolMismatch is not null
                    ? ServerError.ProtocolMismatch : null);

        // Every service below comes from this scope and is disposed when the method returns,
        // including on the early return after the verify request.
        using var scope = _services.CreateScope();
        var sp = scope.ServiceProvider;

        // The server's fingerprints are fetched before the local ones are computed, so a null
        // answer ends the check without any local work.
        var server = await sp.GetRequiredService<ApiSyncClient>().VerifyAsync(ct);
        if (server is null)
            return _deviceAuth.BlockedReason is { } reason
                ? Failed(SyncVerifyOutcome.Blocked, now, reason)
                : Failed(SyncVerifyOutcome.Unreachable, now);

        var local = await sp.GetRequiredService<SyncFingerprint>().ComputeAsync(ct);
        // For example, with local {Item: 4 rows, hash h2} and server {Item: 5 rows, hash h3}, Item
        // is returned with counts 4 and 5, and a table that agrees on both count and hash is
        // dropped.
        var differences = Compare(local, server.Tables);

        // Counts this device's unsent changes within this organization; any non-zero count makes
        // Decide return Inconclusive whatever the fingerprints say.
        var pending = await sp.GetRequiredService<Data.ValdarexDbContext>().ChangeLogs
            .CountAsync(c =>
                c.OrganizationId == _session.OrganizationId &&
                c.DeviceId == _session.DeviceId &&
                c.SyncedAt == null, ct);

        // The cursor is read and never advanced; a server LastSequence of 120 against a cursor of
        // 117 sets serverAhead, meaning rows exist that this till has not pulled.
        var cursor = await sp.GetRequiredService<SyncCycle>().ReadCursorAsync(ct);
        var serverAhead = server.LastSequence > cursor;

        var outcome = Decide(differences, pending, serverAhead);

        // What the difference is made of, for an outcome that names one. A till can agree with
        // the server on every summary and still be wrong in derived data, which only a by-key
        // echo can see; returning the count and nothing else would leave that blind.
        if (outcome == SyncVerifyOutcome.Differs)
            differences = await DescribeRowsAsync(sp, differences, ct);

        // The cycle's rejections travel with the result, so a conflict raised during the sync is
        // still reported alongside the comparison.
        return new SyncVerifyResult(
            outcome, now, differences, pending, serverAhead, cycle.Rejections);
    }

    /// <summary>
    /// Reads the server's copy of the differing tables, by the same construction, and compares
    /// them by key — the only way to tell a row that is wrong from one that is merely missing on
    /// one side. The cost is one round trip per table, paid only when the summaries have already
    /// disagreed.
    /// </summary>
    private static async Task<IReadOnlyList<SyncVerifyDifference>> DescribeRowsAsync(
        IServiceProvider sp, IReadOnlyList<SyncVerifyDifference> differences,
        CancellationToken ct)
    {
        // Both services come from the caller's scope rather than a new one, so they share the
        // lifetime of the check.
        var client = sp.GetRequiredService<ApiSyncClient>();
        var fingerprint = sp.GetRequiredService<SyncFingerprint>();
        var detailed = new List<SyncVerifyDifference>();
        foreach (var table in differences)
        {
            // After five tables have been detailed, the rest are copied through with counts only,
            // so the output keeps the input's length and order.
            if (detailed.Count >= MaxTablesDetailed)
            {
                detailed.Add(table);
                continue;
            }

            // A table that cannot be read on one side is a table this check cannot vouch for —
            // against a server that does not answer, and against a till that disagrees with the
            // protocol about a column's name. Either is a reason to say nothing rather than to
            // throw away the comparison already made.
            try
            {
                // This costs one server request and one local read per table. A null from either
                // side leaves the table as it was, rather than reporting an empty row list.
                var server = await client.VerifyRowsAsync(table.EntityType, ct);
                var local = await fingerprint.ComputeRowsAsync(table.EntityType, ct);

                detailed.Add(server is null || local is null
                    ? table
                    : table with { Rows = CompareRows(local, server) });
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                // This catches any failure except cancellation, which propagates and aborts the
                // whole check. The table keeps its counts-only entry.
                detailed.Add(table);
            }
        }
        return detailed;
    }

    /// <summary>
    /// Compares two lines of the same column set, row by row and key by key, in key order. A row
    /// present on only one side is named; a row on both is reported when any of its columns
    /// differ, and each column is taken from the fingerprint's own split of it — built for
    /// exactly this, since splitting the line back would have to trust that no value contains the
    /// separator.
    /// </summary>
    public static IReadOnlyList<SyncRowDifference> CompareRows(
        SyncTableRows local, SyncTableRows server)
    {
        // Here theirs is keyed from the local rows and mine from the server's. ToDictionary throws
        // on a duplicate key, so each side's row keys must be unique.
        var theirs = local.Rows.ToDictionary(r => r.Key);
        var mine = server.Rows.ToDictionary(r => r.Key);

        var diffs = new List<SyncRowDifference>();
        // Keys from both sides are walked in ordinal order, so the differences kept are the first
        // by key. If keys a, b, c and d all differ, only a, b and c are reported.
        foreach (var key in theirs.Keys.Union(mine.Keys).Order(StringComparer.Ordinal))
        {
            // Only rows that actually differ count toward the limit; matching rows are passed over
            // without using it up.
            if (diffs.Count >= MaxRowsPerTable) break;

            var inMine = theirs.TryGetValue(key, out var line);
            // A key with no server row is OnlyHere and a key with no local row is OnlyServer;
            // neither carries column values.
            if (!mine.TryGetValue(key, out var other))
            {
                diffs.Add(new SyncRowDifference(key, SyncRowDifferenceKind.OnlyHere, []));
                continue;
            }
            if (!inMine)
            {
                diffs.Add(new SyncRowDifference(key, SyncRowDifferenceKind.OnlyServer, []));
                continue;
            }

            var columns = new List<SyncColumnDifference>();
            // The loop stops at the shortest of the column list and the two value arrays, so extra
            // trailing values are ignored rather than indexed out of range. The null-forgiving
            // operator holds because both lookups succeeded.
            for (var i = 0; i < local.Columns.Length && i < line!.Values.Length
                                                    && i < other.Values.Length; i++)
                if (!string.Equals(line.Values[i], other.Values[i], StringComparison.Ordinal))
                    columns.Add(new SyncColumnDifference(
                        local.Columns[i], line.Values[i], other.Values[i]));

            // A key present on both sides whose compared values are all equal adds nothing.
            if (columns.Count > 0)
                diffs.Add(new SyncRowDifference(
                    key, SyncRowDifferenceKind.Content, columns));
        }
        return diffs;
    }

    /// <summary>
    /// Which of the outcomes a summary of differences — and whether either side has something the
    /// other has not received — adds up to. Data still waiting to travel or arrive makes the
    /// limit of the answer, not the answer: a till a minute old will differ from a server that is
    /// taking another minute's traffic, for reasons that say nothing about either copy's
    /// correctness.
    /// </summary>
    public static SyncVerifyOutcome Decide(
        IReadOnlyList<SyncVerifyDifference> differences, int pendingEvents, bool serverHasUnpulled)
    {
        // Pending traffic is checked first. One unsent change, or a server one sequence ahead,
        // yields Inconclusive even when no table differs.
        if (pendingEvents > 0 || serverHasUnpulled)
            return SyncVerifyOutcome.Inconclusive;

        return differences.Count == 0
            ? SyncVerifyOutcome.Matches
            : SyncVerifyOutcome.Differs;
    }

    /// <summary>
    /// Pairs the two fingerprints by table and keeps what differs. A table present on only one
    /// side is reported the same as one that disagrees: each copy's row can carry an older write
    /// than the other's, and the count alone would repeat the account this check exists to end.
    /// </summary>
    public static IReadOnlyList<SyncVerifyDifference> Compare(
        IReadOnlyList<SyncTableFingerprint> local, IReadOnlyList<SyncTableFingerprint> server)
    {
        // Both dictionaries throw on a duplicate EntityType, so each fingerprint list must name a
        // table at most once.
        var mine = local.ToDictionary(t => t.EntityType);
        var theirs = server.ToDictionary(t => t.EntityType);

        // A table missing from one side counts as zero rows. A table is kept when its counts
        // differ, or when the local side has rows and the hashes differ. So local 0 rows against
        // an absent server table is dropped, 3 rows with h1 against 3 with h2 is kept, and 0
        // against 2 is kept on the count alone.
        return mine.Keys.Union(theirs.Keys).Order(StringComparer.Ordinal)
            .Select(name =>
            {
                mine.TryGetValue(name, out var i);
                theirs.TryGetValue(name, out var t);
                return (Name: name, Local: i, Server: t);
            })
            .Where(x => (x.Local?.Count ?? 0) != (x.Server?.Count ?? 0)
                        || ((x.Local?.Count ?? 0) > 0
                            && !string.Equals(x.Local?.Hash, x.Server?.Hash, StringComparison.Ordinal)))
            .Select(x => new SyncVerifyDifference(x.Name, x.Local?.Count ?? 0, x.Server?.Count ?? 0))
            .ToList();
    }

    /// <summary>
    /// Every early exit has the same shape: no differences, zero pending, serverAhead false and no
    /// rejections, with the optional error as the only detail besides the outcome.
    /// </summary>
    private static SyncVerifyResult Failed(
        SyncVerifyOutcome outcome, DateTime now, ServerError? blocked = null)
        => new(outcome, now, [], 0, false, null, blocked);
}
