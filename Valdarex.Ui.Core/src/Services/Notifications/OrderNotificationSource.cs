/*
 * Counts open orders that are overdue on the local day and reports them as one warning row. The
 * count is skipped when the orders feature is off or an orders switch exists and is inactive.
 */
using Valdarex.Licensing.Abstractions;
using Valdarex.POS.Abstractions;
using Valdarex.Ui.Core.Formatting;
using Microsoft.Extensions.DependencyInjection;

namespace Valdarex.Ui.Core.Services.Notifications;

/// <summary>
/// "N orders overdue" made notification — open orders that are overdue on the
/// local day. Nothing is queried or shown when the orders feature is disabled or
/// the orders switch is off.
/// </summary>
public sealed class OrderNotificationSource : INotificationSource
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IFeatureService _features;
    private readonly ISessionService _session;
    private readonly Localization.ILocalizationService _loc;
    /// <summary>
    /// Optional, and when no switch is registered only the feature flag gates the source.
    /// </summary>
    private readonly OrdersSwitch? _ordersSwitch;

    public const string OverdueKey = "orders-overdue";

    public OrderNotificationSource(IServiceScopeFactory scopeFactory,
                                   IFeatureService features,
                                   ISessionService session,
                                   Localization.ILocalizationService loc,
                                   OrdersSwitch? ordersSwitch = null)
    {
        _scopeFactory = scopeFactory;
        _features = features;
        _session = session;
        _loc = loc;
        _ordersSwitch = ordersSwitch;
    }

    public string RequiredPermission => "orders.view";

    public async Task<IReadOnlyList<NotificationItem>> GetAsync(CancellationToken ct = default)
    {
        // Both gates are checked before a scope is created, so a disabled source queries nothing.
        if (!_features.IsEnabled("orders")
            || _ordersSwitch is { IsActive: false })
            return [];

        using var scope = _scopeFactory.CreateScopeWithSession(_session);
        var open = await scope.ServiceProvider.GetRequiredService<ISaleRepository>()
            .GetOpenAsync(_session.OrganizationId, ct);

        // With no open orders it returns before it works out the local date.
        if (open.Count == 0)
            return [];

        var today = DateOnly.FromDateTime(LocalDay.Today);
        // Each sale decides for itself whether it is overdue on the given date.
        var overdue = open.Count(sale => sale.IsOverdueOn(today));
        // An empty list is returned when open orders exist but none are overdue.
        var items = new List<NotificationItem>(1);
        if (overdue > 0)
        {
            items.Add(new NotificationItem(
                OverdueKey,
                _loc.Get("Str_Notifications_OrdersOverdue"),
                string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    _loc.Get("Str_Notifications_OrdersOverdueDetail"), overdue),
                NotificationSeverity.Warning, "\uE8C1"));
        }
        return items;
    }
}
