using Valdarex.Sync;

namespace Valdarex.Catalog.Entities;

/// <summary>
/// A user muting one notification for one entity — per alert key,
/// not a global mute. EntityId points at whatever the alert talks about (the product,
/// for LowStock). UserId null means the mute applies device-wide.
/// MutedUntil null = indefinite; set = a timer.
/// </summary>
public class NotificationMute : SyncableEntity
{
    public Guid EntityId { get; set; }
    public Guid? UserId { get; set; }
    public DateTime? MutedUntil { get; set; }

    public string AlertKey { get; set; } = string.Empty;

    public string EntityType { get; set; } = string.Empty;
}
