/*
 * Holds the operation codes and protocol constants the sync code shares, plus the contracts for
 * conflict resolution, the outgoing change queue and syncable entities.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Valdarex.Sync
{
    public enum SyncOperation
    {
        /// <summary>
        /// The numbers are explicit because System.Text.Json writes enums as numbers by default, so
        /// reordering members would change wire values.
        /// </summary>
        Create = 0,
        Update = 1,
        Delete = 2
    }

    public static class SyncConstants
    {
        /// <summary>
        /// A const is copied into each compiled caller, including the ChangeLog and SyncPushRequest
        /// defaults.
        /// </summary>
        public const string ProtocolVersion = "4.8";
        public const int DefaultPullLimit = 200;
        public const int SyncIntervalMinutes = 5;
    }
}
namespace Valdarex.Sync.Abstractions
{
    public interface IConflictResolver
    {
        ChangeLog Resolve(ChangeLog local, ChangeLog remote);
    }
}
namespace Valdarex.Sync.Abstractions
{
    public interface ISyncQueue
    {
        Task EnqueueAsync(ChangeLog entry, CancellationToken ct = default);
        Task<IReadOnlyList<ChangeLog>> GetPendingAsync(Guid organizationId, Guid deviceId, CancellationToken ct = default);
        Task MarkSyncedAsync(IEnumerable<Guid> eventIds, CancellationToken ct = default);
        Task<int> GetPendingCountAsync(Guid organizationId, Guid deviceId, CancellationToken ct = default);
    }
}
namespace Valdarex.Sync.Abstractions
{
    public interface ISyncable
    {
        Guid Id { get; }
        Guid OrganizationId { get; }
        DateTime CreatedAt { get; }
        DateTime UpdatedAt { get; }
        DateTime? DeletedAt { get; }
    }
}
