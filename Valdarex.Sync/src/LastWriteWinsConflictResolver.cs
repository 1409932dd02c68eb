using Valdarex.Sync.Abstractions;

namespace Valdarex.Sync;

/// <summary>
/// Deterministic last-write-wins resolution: later <see cref="ChangeLog.CreatedAt"/>
/// wins, with the greater <see cref="ChangeLog.Id"/> as the
/// tie-breaker so every replica converges to the same winner. This is the
/// pluggable default; custom domains may substitute their own resolver.
/// </summary>
public class LastWriteWinsConflictResolver : IConflictResolver
{
    public ChangeLog Resolve(ChangeLog local, ChangeLog remote)
    {
        if (remote.CreatedAt != local.CreatedAt)
            return remote.CreatedAt > local.CreatedAt ? remote : local;
        return remote.Id.CompareTo(local.Id) > 0 ? remote : local;
    }
}
