namespace Valdarex.Sync.Abstractions;

/// <summary>
/// The durable outbound event queue behind the offline-first pipeline.
/// </summary>
public interface ISyncQueue
{
    Task EnqueueAsync(ChangeLog entry, CancellationToken ct = default);
    Task<IReadOnlyList<ChangeLog>> GetPendingAsync(Guid organizationId, Guid deviceId, CancellationToken ct = default);
    Task MarkSyncedAsync(IEnumerable<Guid> eventIds, CancellationToken ct = default);
    Task<int> GetPendingCountAsync(Guid organizationId, Guid deviceId, CancellationToken ct = default);
}
