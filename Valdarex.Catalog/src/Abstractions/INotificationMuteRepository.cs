using Valdarex.Catalog.Entities;

namespace Valdarex.Catalog.Abstractions;

public interface INotificationMuteRepository
{
    // Muted entity ids for one alert kind + entity type, in one organization (the slice-3
    // rule). Expired timers (MutedUntil set and past) never return — the row stays but stops
    // applying, and the next toggle resets it. User filtering is the caller's
    // job: null-UserId (device-wide) rows always count, same as the calculator.
    Task<HashSet<Guid>> GetMutedEntityIdsAsync(Guid organizationId, string alertKey,
        string entityType, CancellationToken ct = default);

    // The alert keys one entity is muted for (type-filtered, expired ignored) — the
    // menu marks the matching "Silenciar X" entries from this.
    Task<HashSet<string>> GetMutedAlertKeysAsync(Guid organizationId, string entityType,
        Guid entityId, CancellationToken ct = default);

    // muted=false deletes the row; true upserts — keeping CreatedAt, the UserId join,
    // and resetting the timer to indefinite when mutedUntil is null.
    Task SetAsync(Guid organizationId, string alertKey, string entityType, Guid entityId,
        bool muted, DateTime? mutedUntil = null, CancellationToken ct = default);
}
