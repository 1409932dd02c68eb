namespace Valdarex.Sync;

/// <summary>
/// One durable sync event: a single create/update/delete of an entity, authored
/// on a device and replicated through the queue. <see cref="EntityType"/> names the
/// logical domain entity (e.g. <c>chore</c>, <c>goal</c>) so the typed pipeline
/// can dispatch it straight into its per-entity oplog partition.
/// </summary>
public class ChangeLog
{
    /// <summary>Unique identifier of the event.</summary>
    public Guid Id { get; init; } = Guid.NewGuid();

    /// <summary>Tenant the event belongs to. Every event is confined to one org.</summary>
    public Guid OrganizationId { get; init; }

    /// <summary>
    /// Logical domain entity this event belongs to (e.g. "chore"), so the typed
    /// pipeline can route the event onto the right per-entity partition.
    /// </summary>
    public string EntityType { get; init; } = string.Empty;

    public Guid EntityId { get; init; }
    public SyncOperation Operation { get; init; }

    public string Payload { get; init; } = string.Empty;
    public string? FieldChanges { get; init; }

    public Guid DeviceId { get; init; }
    public Guid UserId { get; init; }
    public string ProtocolVersion { get; init; } = SyncConstants.ProtocolVersion;

    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
    public DateTime? SyncedAt { get; set; }

    /// <summary>Authoritative UTC time the server applied the event; null until then.</summary>
    public DateTime? ServerAppliedAt { get; set; }

    /// <summary>Monotonic global pull cursor assigned by the server; null until applied.</summary>
    public long? ServerSequence { get; set; }
}

/// <summary>The operation recorded for a sync event.</summary>
public enum SyncOperation
{
    Create,
    Update,
    Delete
}
