using Valdarex.Sync;

namespace Valdarex.Audit.Entities;

/// <summary>
/// One audited action: who did it, on which device, what and on which entity. Entries are
/// synced like any other aggregate and stay visible in queries even when deleted.
/// </summary>
public class AuditLogEntry : SyncableEntity
{
    /// <summary><see cref="Guid.Empty"/> when no user is known.</summary>
    public Guid UserId { get; init; }
    public Guid DeviceId { get; init; }

    /// <summary>A dotted event code, e.g. <c>product.deleted</c>.</summary>
    public string Action { get; init; } = string.Empty;
    public AuditCategory Category { get; init; }

    /// <summary>The localized text shown in the audit log.</summary>
    public string Summary { get; init; } = string.Empty;
    public string? EntityType { get; init; }
    public Guid? EntityId { get; init; }

    /// <summary>Extra details as JSON.</summary>
    public string? Metadata { get; init; }
}
