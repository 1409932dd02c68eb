using Valdarex.Catalog.Abstractions;
using Valdarex.Inventory.Abstractions;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Valdarex.Ui.Core.Services.Notifications;

/// <summary>
/// The stock family of bell notifications: the low-stock count and the
/// stocked-out count, each mutable per product.
///
/// Both read the same products x stock sums — one sum query, not one
/// per product — applying each product's configured threshold
/// (TracksStock, MinStock). Muted products are left out of the counts.
/// </summary>
public sealed class StockNotificationSource : INotificationSource
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ISessionService _session;
    private readonly ILocalizationService _loc;

    public const string LowKey = "low-stock";
    public const string OutKey = "out-of-stock";

    public StockNotificationSource(IServiceScopeFactory scopeFactory,
        ISessionService session, ILocalizationService loc)
    {
        _scopeFactory = scopeFactory;
        _session = session;
        _loc = loc;
    }

    // The screens that raise these counts already demand this.
    public string RequiredPermission => "inventory.view";

    public IReadOnlyList<EntityMute> Mutables => new[]
    {
        new EntityMute(LowKey, "Product", "Str_Products_NotifyLowStock"),
        new EntityMute(OutKey, "Product", "Str_Products_NotifyOutOfStock"),
    };

    public async Task<IReadOnlyList<NotificationItem>> GetAsync(CancellationToken ct = default)
    {
        using var scope = _scopeFactory.CreateScopeWithSession(_session);
        var products = await scope.ServiceProvider.GetRequiredService<IProductRepository>()
            .GetAllAsync(_session.OrganizationId, ct: ct);
        if (products.Count == 0) return Array.Empty<NotificationItem>();

        var stock = await scope.ServiceProvider.GetRequiredService<ILotMovementRepository>()
            .SumQuantityByProductsAsync(_session.OrganizationId,
                products.Select(p => p.Id).ToList(), ct);

        // A muted product neither counts nor nudges.
        var muteRepo = scope.ServiceProvider.GetRequiredService<INotificationMuteRepository>();
        var mutedLow = await muteRepo.GetMutedEntityIdsAsync(
            _session.OrganizationId, LowKey, "Product", ct);
        var mutedOut = await muteRepo.GetMutedEntityIdsAsync(
            _session.OrganizationId, OutKey, "Product", ct);

        int low = 0, outOf = 0;
        foreach (var p in products)
        {
            if (!p.TracksStock) continue;
            if (!stock.TryGetValue(p.Id, out var q)) continue;

            if (q <= 0) { if (!mutedOut.Contains(p.Id)) outOf++; continue; }
            if (p.MinStock > 0 && q <= p.MinStock && !mutedLow.Contains(p.Id)) low++;
        }

        var items = new List<NotificationItem>(2);
        if (outOf > 0)
            items.Add(new NotificationItem(OutKey, _loc.Get("Str_Notifications_OutOfStock"),
                string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    _loc.Get("Str_Notifications_OutOfStockDetail"), outOf),
                NotificationSeverity.Danger, "\uE711")); // Segoe MDL2 E711
        if (low > 0)
            items.Add(new NotificationItem(LowKey, _loc.Get("Str_Notifications_LowStock"),
                string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    _loc.Get("Str_Notifications_LowStockDetail"), low),
                NotificationSeverity.Warning, "\uE7BA")); // Segoe MDL2 E7BA
        return items;
    }
}
