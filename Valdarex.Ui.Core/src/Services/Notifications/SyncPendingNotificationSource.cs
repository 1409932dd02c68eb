/*
 * Reports this device's change log rows that still have no SyncedAt as a single info row. The
 * query only runs when the multi_device feature is enabled.
 */
using Valdarex.Licensing.Abstractions;
using Valdarex.Ui.Core.Infrastructure.Data;
using Valdarex.Sync;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Valdarex.Ui.Core.Services.Notifications;

/// <summary>
/// "N changes pending" made notification — local <see cref="ChangeLog"/> rows of this
/// device that have not been synced yet (SyncedAt is null). Only shown when the
/// multi-device feature is enabled.
/// </summary>
public sealed class SyncPendingNotificationSource : INotificationSource
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IFeatureService _features;
    private readonly ISessionService _session;
    private readonly Localization.ILocalizationService _loc;

    public const string Key = "sync";

    public SyncPendingNotificationSource(IServiceScopeFactory scopeFactory,
                                         IFeatureService features,
                                         ISessionService session,
                                         Localization.ILocalizationService loc)
    {
        _scopeFactory = scopeFactory;
        _features = features;
        _session = session;
        _loc = loc;
    }

    public string RequiredPermission => "settings.manage";

    public async Task<IReadOnlyList<NotificationItem>> GetAsync(CancellationToken ct = default)
    {
        // The feature check comes before any scope or database work, so a disabled feature costs
        // no query.
        if (!_features.IsEnabled("multi_device"))
            return [];

        using var scope = _scopeFactory.CreateScopeWithSession(_session);
        // The count runs in the database and matches only the session's DeviceId, so unsynced rows
        // from other devices are ignored.
        var count = await scope.ServiceProvider.GetRequiredService<ValdarexDbContext>()
            .ChangeLogs.CountAsync(c => c.DeviceId == _session.DeviceId
                                     && c.SyncedAt == null, ct);

        // A zero count gives an empty list rather than a row that says zero.
        if (count == 0)
            return [];

        return
        [
            new NotificationItem(
                Key,
                _loc.Get("Str_Notifications_SyncPending"),
                string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    _loc.Get("Str_Notifications_SyncPendingDetail"), count),
                NotificationSeverity.Info, "\uE895")
        ];
    }
}
