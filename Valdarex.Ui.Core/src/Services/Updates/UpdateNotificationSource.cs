using System.Globalization;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services.Notifications;

namespace Valdarex.Ui.Core.Services.Updates;

/// <summary>
/// Surfaces a pending update as a notification entry, so that dismissing the
/// consent prompt is not the only thing that remembers there is one.
///
/// Permission-gated to <c>settings.manage</c>: the entry is actionable only by whoever
/// owns the About tab, so it is not a standing prompt for cashiers or waiters.
/// </summary>
public sealed class UpdateNotificationSource(UpdateCoordinator coordinator, ILocalizationService loc)
    : INotificationSource
{
    private readonly UpdateCoordinator _coordinator = coordinator;
    private readonly ILocalizationService _loc = loc;

    /// <summary>The key of this source's entry.</summary>
    public const string Key = "update-available";

    public string RequiredPermission => "settings.manage";

    public Task<IReadOnlyList<NotificationItem>> GetAsync(CancellationToken ct = default)
    {
        string? pending = _coordinator.PendingVersion;
        IReadOnlyList<NotificationItem> items = string.IsNullOrEmpty(pending)
            ? []
            : new[]
              {
                  new NotificationItem(
                      Key,
                      _loc.Get("Str_Notifications_UpdateAvailable"),
                      string.Format(CultureInfo.CurrentCulture,
                          _loc.Get("Str_Notifications_UpdateAvailableDetail"), pending),
                      NotificationSeverity.Info,
                      "\uE895")
              };
        return Task.FromResult(items);
    }
}
