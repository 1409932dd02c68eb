namespace Valdarex.Sync.Abstractions;

/// <summary>
/// Marker for any domain entity that participates in sync. Soft-delete only:
/// <see cref="DeletedAt"/> tombstones replicate like any other change.
/// </summary>
public interface ISyncable
{
    Guid Id { get; }
    Guid OrganizationId { get; }
    DateTime CreatedAt { get; }
    DateTime UpdatedAt { get; }
    DateTime? DeletedAt { get; }
}
