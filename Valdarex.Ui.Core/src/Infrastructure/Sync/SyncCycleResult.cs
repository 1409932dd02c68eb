/*
 * Holds the counts and optional details from one sync cycle as an immutable positional record.
 */
using System.Collections.Generic;

namespace Valdarex.Ui.Core.Infrastructure.Sync;

/// <summary>
/// Completed defaults to true, and unset collections stay null rather than empty.
/// </summary>
public sealed record SyncCycleResult(
    int Pushed,
    int Accepted,
    int Pulled,
    int Applied,
    int Superseded,
    int Failed,
    bool Completed = true,
    IReadOnlyList<string>? Rejections = null,
    IReadOnlySet<string>? AppliedEntityTypes = null,
    IReadOnlyList<System.Guid>? ChangedProductImageIds = null);
