using Valdarex.Ui.Core.Localization;

namespace Valdarex.Ui.Core.Services.Notifications;

/// <summary>
/// The bell over the customer-payment approval queue: one aggregate
/// nudge with the count, not one per registration. Shown to those who
/// may confirm payments.
/// </summary>
public sealed class PendingPaymentsNotificationSource : INotificationSource
{
    private readonly IPendingPaymentsMonitor _monitor;
    private readonly ILocalizationService _loc;

    public const string Key = "pending-payments";

    public PendingPaymentsNotificationSource(IPendingPaymentsMonitor monitor, ILocalizationService loc)
    {
        _monitor = monitor;
        _loc = loc;
    }

    public string RequiredPermission => "payments.confirm";

    public Task<IReadOnlyList<NotificationItem>> GetAsync(CancellationToken ct = default)
    {
        var count = _monitor.Count;
        if (count == 0)
            return Task.FromResult((IReadOnlyList<NotificationItem>)Array.Empty<NotificationItem>());

        IReadOnlyList<NotificationItem> items = new[]
        {
            new NotificationItem(Key, _loc.Get("Str_Notifications_PendingPayments"),
                string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    _loc.Get("Str_Notifications_PendingPaymentsDetail"), count),
                NotificationSeverity.Warning, "\uE823") // Segoe MDL2 E823
        };
        return Task.FromResult(items);
    }
}
