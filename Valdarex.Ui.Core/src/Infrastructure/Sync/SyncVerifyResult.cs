namespace Valdarex.Ui.Core.Infrastructure.Sync;

using Valdarex.Ui.Core.Infrastructure.Auth;

/// <summary>
/// One entity-type row of a verify report – how many rows this device
/// holds versus the server. Files are excluded; the
/// payload delta inspector covers those, with more precision.
/// </summary>
public sealed record SyncVerifyDifference(
    string EntityType, int LocalCount, int ServerCount)
{
    /// <summary>
    /// True when the COUNTS match, so the difference lies in the
    /// per-row content drift held by <see cref="Rows"/>;
    /// a pure-count gap has this false and empty rows.
    /// </summary>
    public bool SameCountDifferentContent =>
        LocalCount == ServerCount;

    /// <summary>
    /// Bounded per-row drift sample for this entity type.
    /// Empty until the server ships the Rows block or on
    /// a pure-count gap.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<SyncRowDifference> Rows { get; init; } =
        System.Array.Empty<SyncRowDifference>();
};

/// <summary>
/// One concrete row that exists on this device but not the
/// server, the server but not this device, or on both with a
/// different value. Raw <see cref="Key"/>
/// joined with <c>' | '</c> (the same sample-key grammar as the
/// tax-history mismatch sample); <see cref="Columns"/> holds the
/// per-column Local/Server for a <see cref="SyncRowDifferenceKind.Diverged"/>
/// row and nothing for a one-sided one.
/// </summary>
public sealed record SyncRowDifference(
    string Key, SyncRowDifferenceKind Kind,
    System.Collections.Generic.IReadOnlyList<SyncColumnDifference> Columns);

/// <summary>
/// One column whose value differs between this device and the
/// server (empty when a side is null).
/// </summary>
public sealed record SyncColumnDifference(
    string Column, string Local, string Server);

/// <summary>Overall result of checking this device against the server.</summary>
public sealed record SyncVerifyResult(
    SyncVerifyOutcome Outcome,
    System.DateTime CheckedAtUtc,
    System.Collections.Generic.IReadOnlyList<SyncVerifyDifference> Differences,
    int PendingEvents = 0,
    bool ServerHasUnpulled = false,
    System.Collections.Generic.IReadOnlyList<string>? Rejections = null,
    ServerError? Blocked = null);
