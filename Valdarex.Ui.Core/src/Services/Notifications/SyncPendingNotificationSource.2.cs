using Valdarex.Ui.Core.Localization;
using Valdarex.Licensing.Abstractions;
using Valdarex.Ui.Core.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Valdarex.Ui.Core.Services.Notifications;

/// <summary>
/// Surfaces "there are N changes waiting to sync" as a bell notification,
/// when multi-device is on. Counts this device's own ChangeLog rows that
/// haven't been pushed yet (DeviceId is this device's id and SyncedAt is
/// unset), as a cheap COUNT instead of a page read.
/// </summary>
public sealed class SyncPendingNotificationSource : INotificationSource
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IFeatureService _features;
    private readonly ISessionService _session;
    private readonly ILocalizationService _loc;

    public SyncPendingNotificationSource(IServiceScopeFactory scopeFactory,
        IFeatureService features, ISessionService session, ILocalizationService loc)
    {
        _scopeFactory = scopeFactory;
        _features = features;
        _session = session;
        _loc = loc;
    }

    public const string Key = "sync";

    public string RequiredPermission => "settings.manage";

    public async Task<IReadOnlyList<NotificationItem>> GetAsync(CancellationToken ct = default)
    {
        if (!_features.IsEnabled("multi_device"))
            return Array.Empty<NotificationItem>();

        using var scope = _scopeFactory.CreateScopeWithSession(_session);
        var db = scope.ServiceProvider.GetRequiredService<ValdarexDbContext>();

        int pending = await db.ChangeLogs
            .CountAsync(c => c.DeviceId == _session.DeviceId && c.SyncedAt == null, ct);
        if (pending == 0)
            return Array.Empty<NotificationItem>();

        return new[]
        {
            new NotificationItem(
                Key,
                _loc.Get("Str_Notifications_SyncPending"),
                string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    _loc.Get("Str_Notifications_SyncPendingDetail"), pending),
                NotificationSeverity.Info,
                "\uE895") // Segoe MDL2 E895
        };
    }
}
