/*
 * Declares the JSON wire shapes for push, pull, snapshot seeding and table verification. A push
 * sends a device's ChangeLog batch and gets back accepted ids and rejected events. Pulls and
 * snapshot event pages return events with a sequence cursor and a HasMore flag. The snapshot
 * stream is a series of SnapshotLine objects told apart by Kind.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Valdarex.Sync.Protocol
{
    /// <summary>One event the server rejected, with why.</summary>
    public class RejectedEvent
    {
        public Guid EventId { get; init; }
        public string Reason { get; init; } = string.Empty;
    }
}
namespace Valdarex.Sync.Protocol
{
    public class SyncPullResponse
    {
        public IReadOnlyList<ChangeLog> Events { get; init; } = [];
        /// <summary>The caller's new watermark.</summary>
        public long LastSequence { get; init; }
        /// <summary>
        /// True when this page did not reach the end, so another pull from the new watermark is
        /// needed to catch up.
        /// </summary>
        public bool HasMore { get; init; }
    }
}
namespace Valdarex.Sync.Protocol
{
    public class SyncPushRequest
    {
        /// <summary>
        /// Defaults to the compiled protocol constant, so a request that never sets it reports this
        /// code's version.
        /// </summary>
        public string ProtocolVersion { get; init; } = SyncConstants.ProtocolVersion;
        public Guid DeviceId { get; init; }
        public Guid OrganizationId { get; init; }
        public IReadOnlyList<ChangeLog> Events { get; init; } = [];
    }

    public class SyncPushResponse
    {
        /// <summary>
        /// Ids of events the server took; turned-down events go to Rejected with a reason instead.
        /// </summary>
        public IReadOnlyList<Guid> Accepted { get; init; } = [];
        public IReadOnlyList<RejectedEvent> Rejected { get; init; } = [];
    }
}
namespace Valdarex.Sync.Protocol
{
    /// <summary>One table's row count inside the <see cref="SnapshotLine.Kind"/> = <c>header</c> line.</summary>
    public sealed record SnapshotTable(string EntityType, int Count);
}
namespace Valdarex.Sync.Protocol
{
    /// <summary>
    /// One line of the seed-snapshot stream.
    /// The header line has Kind = "header"; event lines have Kind = "events"; the trailer has
    /// Kind = "end" and carries the event-stream cursor the client seeds its pull watermark from.
    /// </summary>
    public sealed class SnapshotLine
    {
        /// <summary>
        /// Kind is compared with these to tell header, events and trailer lines apart; on each line
        /// only the fields for its kind carry data, and the rest keep their empty defaults.
        /// </summary>
        public const string HeaderKind = "header";
        public const string EventsKind = "events";
        public const string EndKind = "end";

        public string Kind { get; init; } = string.Empty;

        // header
        public IReadOnlyList<SnapshotTable> Tables { get; init; } = [];

        // row lines — Type carries the EntityType.
        public string Type { get; init; } = string.Empty;

        // events lines
        public IReadOnlyList<ChangeLog> Events { get; init; } = [];
        public long AsOfSequence { get; init; }

        // trailer
        public long LastSequence { get; init; }
        public int Photos { get; init; }
    }
}
namespace Valdarex.Sync.Protocol
{
    /// <summary>One bounded page of the snapshot's event backlog.</summary>
    public sealed class SnapshotPhotosResponse
    {
        public IReadOnlyList<ChangeLog> Events { get; init; } = [];
        public long AsOfSequence { get; init; }
        /// <summary>
        /// Cursor after this page; with HasMore it lets the backlog be read in bounded steps.
        /// </summary>
        public long LastSequence { get; init; }
        public bool HasMore { get; init; }
    }
}
namespace Valdarex.Sync.Protocol
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive matching on read. One static instance
    /// is reused so metadata is cached once, and it must not be changed after first use, when it
    /// becomes read-only.
    /// </summary>
    public static class SnapshotJson
    {
        /// <summary>
        /// ChangeLog.Payload marker for events materialized from the snapshot.
        /// </summary>
        public const string SnapshotMarker = "{\"source\":\"snapshot\"}";

        /// <summary>
        /// Line/payload serializer options — web defaults (camelCase).
        /// </summary>
        public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);
    }
}
namespace Valdarex.Sync.Protocol
{
    /// <summary>
    /// Per-table fingerprint for table verification.
    /// </summary>
    public sealed record SyncTableFingerprint(string EntityType, int Count, string Hash);

    /// <summary>
    /// One fingerprint of count and hash per table, for comparison against the same values computed
    /// on another copy.
    /// </summary>
    public sealed class SyncVerifyResponse
    {
        public IReadOnlyList<SyncTableFingerprint> Tables { get; init; } = [];

        /// <summary>Events MAX(ServerSequence) for the tenant — informational.</summary>
        public long LastSequence { get; init; }
    }
}
namespace Valdarex.Sync.Protocol
{
    /// <summary>One row's exact column values, ordered like SyncTableRows.Columns. null = SQL NULL.</summary>
    public sealed record SyncRowLine(string Key, string?[] Values);

    /// <summary>All surviving rows of one table, server-exact.</summary>
    public sealed record SyncTableRows(
        string EntityType,
        string[] Columns,
        IReadOnlyList<SyncRowLine> Rows);
}
