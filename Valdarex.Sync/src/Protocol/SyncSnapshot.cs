using System.Text.Json;

namespace Valdarex.Sync.Protocol;

/// <summary>
/// The rebuild snapshot as a JSONL document: one table index line, then the
/// reconstructive events as one array line, then a terminator line. The array line
/// carries each entity's full ordered event chain (creates with their original Ids
/// and timestamps, updates with their original FieldChanges, soft-deletes included).
/// The line schema is the contract - the encoder can be swapped for a streaming one
/// later with no protocol change.
/// </summary>
public sealed class SnapshotLine
{
    /// <summary>Wire value of <see cref="Kind"/> on the index line.</summary>
    public const string HeaderKind = "header";

    /// <summary>Wire value of <see cref="Kind"/> on the events line.</summary>
    public const string EventsKind = "events";

    /// <summary>Wire value of <see cref="Kind"/> on the terminator line.</summary>
    public const string EndKind = "end";

    /// <summary>First line. Tables is the count index, not a checksum.</summary>
    public string Kind { get; init; } = string.Empty;
    public long AsOfSequence { get; init; }
    public IReadOnlyList<SnapshotTable> Tables { get; init; } = [];
    public int Photos { get; init; }

    /// <summary>Second line. Full ordered oplog chains per reconstructive entity.</summary>
    public string Type { get; init; } = string.Empty;
    public IReadOnlyList<ChangeLog> Events { get; init; } = [];

    /// <summary>Last line. The pull cursor resumed after restore.</summary>
    public long LastSequence { get; init; }
}

/// <summary>One table's name and row count, as carried on the snapshot index line.</summary>
public sealed record SnapshotTable(string EntityType, int Count);

/// <summary>
/// One page of the opt-in snapshot photo stream, pinned to the snapshot's
/// <see cref="AsOfSequence"/> on every page.
/// </summary>
public sealed class SnapshotPhotosResponse
{
    public long AsOfSequence { get; init; }
    public IReadOnlyList<ChangeLog> Events { get; init; } = [];
    public bool HasMore { get; init; }
    public long LastSequence { get; init; }
}

/// <summary>
/// The snapshot's fixed JSON settings, applied on encode and decode so property
/// casing is stable regardless of the ambient serializer defaults.
/// </summary>
public static class SnapshotJson
{
    /// <summary>Marker identifying content that originates from a snapshot.</summary>
    public const string SnapshotMarker = "{\"source\":\"snapshot\"}";

    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);
}
