/*
 * Turns the alert kinds that notification sources declare as mutable into per-entity toggles, and
 * writes them back. GetTogglesAsync collects every declared mutable for an entity type and marks
 * each one on unless the repository lists it as muted for that entity. SaveTogglesAsync stores
 * each toggle with the inverted flag, so on means not muted. Each call resolves its services from
 * a fresh session-bound scope.
 */
using Valdarex.Catalog.Abstractions;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Infrastructure.Data;
using Microsoft.Extensions.DependencyInjection;

namespace Valdarex.Ui.Core.Services.Notifications;

public sealed class NotificationMuteService : INotificationMuteService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ISessionService _session;
    private readonly ILocalizationService _loc;

    public NotificationMuteService(IServiceScopeFactory scopeFactory,
        ISessionService session, ILocalizationService loc)
    {
        _scopeFactory = scopeFactory;
        _session = session;
        _loc = loc;
    }

    public async Task<IReadOnlyList<MuteToggle>> GetTogglesAsync(
        string entityType, Guid? entityId, CancellationToken ct = default)
    {
        using var scope = _scopeFactory.CreateScopeWithSession(_session);
        var declared = Declared(scope.ServiceProvider, entityType);
        if (declared.Count == 0) return Array.Empty<MuteToggle>();

        // Without an entity id there is nothing to look up, so every declared toggle comes back
        // on.
        var muted = entityId is { } id
            ? await scope.ServiceProvider.GetRequiredService<INotificationMuteRepository>()
                .GetMutedAlertKeysAsync(_session.OrganizationId, entityType, id, ct)
            : new HashSet<string>();
        return declared
            .Select(m => new MuteToggle(m.AlertKey, _loc.Get(m.LabelKey), !muted.Contains(m.AlertKey)))
            .ToList();
    }

    public async Task SaveTogglesAsync(string entityType, Guid entityId,
        IReadOnlyList<MuteToggle> toggles, CancellationToken ct = default)
    {
        // An empty list returns before any scope or repository is created.
        if (toggles.Count == 0) return;
        using var scope = _scopeFactory.CreateScopeWithSession(_session);
        var repo = scope.ServiceProvider.GetRequiredService<INotificationMuteRepository>();
        foreach (var t in toggles)
            await repo.SetAsync(_session.OrganizationId, t.AlertKey, entityType, entityId,
                muted: !t.IsOn, ct: ct);
    }

    /// <summary>
    /// Only sources registered in the given provider contribute, and no de-duplication is done, so
    /// a key declared twice yields two toggles.
    /// </summary>
    private static List<EntityMute> Declared(IServiceProvider sp, string entityType) =>
        sp.GetServices<INotificationSource>()
            .SelectMany(s => s.Mutables)
            .Where(m => m.EntityType == entityType)
            .ToList();
}
