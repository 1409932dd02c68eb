using Valdarex.Sync.Abstractions;

namespace Valdarex.Sync;

/// <summary>
/// Base class for any tenant-owned entity that participates in bidirectional
/// sync. <see cref="Id"/> is generated up front at creation time,
/// which is what allows an entity authored while offline to keep its identity
/// once it lands on the server.
/// </summary>
public abstract class SyncableEntity : ISyncable
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public Guid OrganizationId { get; init; }
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? DeletedAt { get; set; }

    /// <summary>Convenience predicate so callers never forget to filter tombstones.</summary>
    public bool IsDeleted => DeletedAt.HasValue;
}
