namespace Valdarex.Sync.Protocol;

/// <summary>
/// Per-table live fingerprint: row count plus a hash. Comparable across replicas
/// only at quiescence.
/// </summary>
public sealed record SyncTableFingerprint(string EntityType, int Count, string Hash);

/// <summary>
/// Response for the sync verification endpoint: every synced
/// table's live fingerprint, pinned at one sync sequence.
/// </summary>
public sealed class SyncVerifyResponse
{
    public long LastSequence { get; init; }
    public IReadOnlyList<SyncTableFingerprint> Tables { get; init; } = [];
}
