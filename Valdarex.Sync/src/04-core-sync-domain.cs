/*
 * Defines the change-log record devices produce and the server later stamps, plus a per-key async
 * lock, the last-writer-wins resolver and shared paging and entity base types. Only a ChangeLog's
 * three server fields can change after construction.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Valdarex.Sync
{
    public class ChangeLog
    {
        public Guid Id { get; init; } = Guid.NewGuid();
        public Guid OrganizationId { get; init; }
        public string EntityType { get; init; } = string.Empty;
        public Guid EntityId { get; init; }
        public SyncOperation Operation { get; init; }
        public string Payload { get; init; } = string.Empty;
        public string? FieldChanges { get; init; }
        public Guid DeviceId { get; init; }
        public Guid UserId { get; init; }
        public string ProtocolVersion { get; init; } = SyncConstants.ProtocolVersion;
        /// <summary>
        /// Taken from the local UTC clock at construction; last-writer-wins compares this value, so
        /// the sender's clock decides ordering.
        /// </summary>
        public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
        /// <summary>Server tamam-zaman damgası. NULL = sunucuda henüz uygulanmadı.</summary>
        public DateTime? SyncedAt { get; set; }

        public long? ServerSequence { get; set; }

        public DateTime? ServerAppliedAt { get; set; }
    }
}
namespace Valdarex.Sync
{
    public static class KeyedGate
    {
        /// <summary>
        /// One semaphore per key, created on first use and never replaced, so every caller for a
        /// key waits on the same instance.
        /// </summary>
        private static readonly ConcurrentDictionary<Guid, SemaphoreSlim> Gates = new();

        public static async Task<IDisposable> EnterAsync(Guid key, CancellationToken ct)
        {
            SemaphoreSlim gate = Gates.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));
            await gate.WaitAsync(ct);
            // The caller owns this handle and must dispose it exactly once to let the next waiter
            // for the key in; a cancelled wait throws and holds nothing.
            return new Releaser(gate);
        }

        private sealed class Releaser(SemaphoreSlim gate) : IDisposable
        {
            public void Dispose() => gate.Release();
        }
    }
}
namespace Valdarex.Sync
{
    public class LastWriteWinsConflictResolver : Abstractions.IConflictResolver
    {
        /// <summary>
        /// Later CreatedAt wins, and on a tie the larger Id wins, so both sides pick the same
        /// record: equal times with remote.Id greater return remote, and the same Id and time
        /// return local.
        /// </summary>
        public ChangeLog Resolve(ChangeLog local, ChangeLog remote)
            => remote.CreatedAt > local.CreatedAt ? remote
             : remote.CreatedAt < local.CreatedAt ? local
             : remote.Id.CompareTo(local.Id) > 0 ? remote
             : local;
    }
}
namespace Valdarex.Sync
{
    public record PagedResult<T>(
        IReadOnlyList<T> Items,
        int TotalCount,
        int Skip,
        int Take)
    {
        /// <summary>
        /// Skip 200, 200 items and TotalCount 450 give 400 &lt; 450, so more remain.
        /// </summary>
        public bool HasMore => Skip + Items.Count < TotalCount;
    }
}
namespace Valdarex.Sync
{
    public abstract class SyncableEntity : Abstractions.ISyncable
    {
        public Guid Id { get; init; } = Guid.NewGuid();
        public Guid OrganizationId { get; init; }
        public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
        public DateTime? DeletedAt { get; set; }
        public bool IsDeleted => DeletedAt.HasValue;
    }
}
