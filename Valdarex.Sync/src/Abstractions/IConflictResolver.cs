namespace Valdarex.Sync.Abstractions;

/// <summary>
/// Pluggable per-conflict policy. Called when two versions of the same
/// entity collide. Returns the event whose payload wins.
/// </summary>
public interface IConflictResolver
{
    ChangeLog Resolve(ChangeLog local, ChangeLog remote);
}
