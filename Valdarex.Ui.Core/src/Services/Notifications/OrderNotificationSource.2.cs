/*
 * Counts the organisation's open sales into at most two bell items: past-promised as a warning and
 * ready-for-pickup as info, each showing its count through a localised format string. No query
 * runs when the orders feature is off or an orders switch is present and inactive. An empty open
 * list yields no items, and the overdue item is always added before the ready one.
 */
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Infrastructure.Data;
using Valdarex.Licensing.Abstractions;
using Valdarex.POS.Abstractions;
using Valdarex.POS.Enums;
using Microsoft.Extensions.DependencyInjection;

namespace Valdarex.Ui.Core.Services.Notifications;

/// <summary>
/// The orders module's bell presence: ready-for-pickup and past-promised
/// counts over the organization's open sales.
/// </summary>
public sealed class OrderNotificationSource : INotificationSource
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IFeatureService _features;
    private readonly ISessionService _session;
    private readonly ILocalizationService _loc;
    private readonly OrdersSwitch? _ordersSwitch;

    public const string ReadyKey = "orders-ready";
    public const string OverdueKey = "orders-overdue";

    public OrderNotificationSource(IServiceScopeFactory scopeFactory, IFeatureService features,
        ISessionService session, ILocalizationService loc, OrdersSwitch? ordersSwitch = null)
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
        // A missing switch does not block; only one that exists and reports inactive does.
        if (!_features.IsEnabled("orders") || _ordersSwitch is { IsActive: false })
            return Array.Empty<NotificationItem>();
        using var scope = _scopeFactory.CreateScopeWithSession(_session);
        var open = await scope.ServiceProvider.GetRequiredService<ISaleRepository>()
            .GetOpenAsync(_session.OrganizationId, ct);
        if (open.Count == 0) return Array.Empty<NotificationItem>();
        // Today is taken once, so every sale is judged against the same day.
        var today = DateOnly.FromDateTime(Formatting.LocalDay.Today);
        int ready = 0, overdue = 0;
        // Each sale counts at most once and overdue wins: with five open sales, two overdue (one
        // of them also ready), two ready and one neither, the result is overdue 2 and ready 2.
        foreach (var s in open)
        {
            if (s.IsOverdueOn(today)) overdue++;
            else if (s.Fulfilment == SaleFulfilment.Ready) ready++;
        }
        // The capacity of 2 matches the two possible items, and each item is added only when its
        // count is above zero.
        var items = new List<NotificationItem>(2);
        if (overdue > 0) items.Add(new NotificationItem(OverdueKey,
            _loc.Get("Str_Notifications_OrdersOverdue"),
            string.Format(System.Globalization.CultureInfo.CurrentCulture,
                _loc.Get("Str_Notifications_OrdersOverdueDetail"), overdue),
            NotificationSeverity.Warning, "")); // Segoe MDL2 E823
        if (ready > 0) items.Add(new NotificationItem(ReadyKey,
            _loc.Get("Str_Notifications_OrdersReady"),
            string.Format(System.Globalization.CultureInfo.CurrentCulture,
                _loc.Get("Str_Notifications_OrdersReadyDetail"), ready),
            NotificationSeverity.Info, "")); // Segoe MDL2 E7BA
        return items;
    }
}
