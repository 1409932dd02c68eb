namespace Valdarex.Ui.Core.Infrastructure.Sync;

using Valdarex.Ui.Core.Infrastructure.Auth;

/// <summary>
/// One per-entity count mismatch between the local store and the server.
/// </summary>
public sealed record SyncVerifyDifference(
    string EntityType,
    int LocalCount,
    int ServerCount)
{
    /// <summary>True when the local and server counts are equal.</summary>
    public bool SameCountDifferentContent => LocalCount == ServerCount;
}

/// <summary>
/// Result of a single Sync-Verify operation.
/// </summary>
public sealed record SyncVerifyResult(
    SyncVerifyOutcome Outcome,
    DateTime CheckedAtUtc,
    IReadOnlyList<SyncVerifyDifference> Differences,
    int PendingEvents = 0,
    bool ServerHasUnpulled = false,
    IReadOnlyList<string>? Rejections = null,
    ServerError? Blocked = null);
