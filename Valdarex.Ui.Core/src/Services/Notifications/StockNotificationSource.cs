/*
 * Counts the products that hold stock and are either out of stock or below their minimum, and
 * turns each non-zero count into one notification row. One scope is opened with the session and
 * shared by the product, lot movement and mute repositories. Products are loaded first, their ids
 * feed a single stock sum query, and then the muted ids are read once for each key. Out of stock
 * is tested before low, so a product is counted at most once, and a mute only suppresses the count
 * that matches its key.
 */
using Valdarex.Catalog.Abstractions;
using Valdarex.Inventory.Abstractions;
using Microsoft.Extensions.DependencyInjection;

namespace Valdarex.Ui.Core.Services.Notifications;

/// <summary>
/// "Sin stock" and "stock bajo" made notifications, built from one product list,
/// one stock sum per product and the muted ids of each key. Stock at or below
/// zero counts as out of stock; positive stock at or below a positive minimum
/// counts as low. Each row carries its own mute key so a device can hide itself
/// from either one.
/// </summary>
public sealed class StockNotificationSource : INotificationSource
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ISessionService _session;
    private readonly Localization.ILocalizationService _loc;

    /// <summary>
    /// Serves both as the row key and as the key the mute lookup filters on, so any change to
    /// either value stops existing mutes from matching.
    /// </summary>
    public const string LowKey = "low-stock";
    public const string OutKey = "out-of-stock";

    public StockNotificationSource(IServiceScopeFactory scopeFactory,
                                   ISessionService session,
                                   Localization.ILocalizationService loc)
    {
        _scopeFactory = scopeFactory;
        _session = session;
        _loc = loc;
    }

    public string RequiredPermission => "inventory.view";

    /// <summary>
    /// Each entry pairs a mute key with the Product entity name and a localization key, the same
    /// pairs the mute queries below use.
    /// </summary>
    public IReadOnlyList<EntityMute> Mutables =>
    [
        new(LowKey, nameof(Valdarex.Catalog.Entities.Product),
            "Str_Products_NotifyLowStock"),
        new(OutKey, nameof(Valdarex.Catalog.Entities.Product),
            "Str_Products_NotifyOutOfStock")
    ];

    public async Task<IReadOnlyList<NotificationItem>> GetAsync(CancellationToken ct = default)
    {
        using var scope = _scopeFactory.CreateScopeWithSession(_session);
        var products = await scope.ServiceProvider.GetRequiredService<IProductRepository>()
            .GetAllAsync(_session.OrganizationId, false, ct);

        // Returning early here means the stock sum is never asked for with an empty id list.
        if (products.Count == 0)
            return [];

        var stock = await scope.ServiceProvider.GetRequiredService<ILotMovementRepository>()
            .SumQuantityByProductsAsync(_session.OrganizationId,
                products.Select(p => p.Id).ToList(), ct);

        var mutes = scope.ServiceProvider.GetRequiredService<INotificationMuteRepository>();
        var mutedLow = await mutes.GetMutedEntityIdsAsync(_session.OrganizationId, LowKey,
            nameof(Valdarex.Catalog.Entities.Product), ct);
        var mutedOut = await mutes.GetMutedEntityIdsAsync(_session.OrganizationId, OutKey,
            nameof(Valdarex.Catalog.Entities.Product), ct);

        int lowCount = 0, outCount = 0;
        foreach (var p in products)
        {
            // A product that does not hold stock, or that has no entry in the stock sum, is
            // skipped, so a product with no movements is never reported.
            if (!p.HoldsStock || !stock.TryGetValue(p.Id, out decimal qty))
                continue;

            // Negative stock counts as out of stock as well, and it never reaches the low test.
            if (qty <= 0m)
            {
                if (!mutedOut.Contains(p.Id)) outCount++;
            }
            else if (p.MinStock > 0m && qty <= p.MinStock)
            {
                // Only positive stock with a positive minimum gets here: with MinStock 5, qty 5
                // counts as low and qty 6 does not, while a MinStock of 0 turns the low check off.
                if (!mutedLow.Contains(p.Id)) lowCount++;
            }
        }

        // There are at most two rows, and the out-of-stock row is always added before the low one.
        var items = new List<NotificationItem>(2);
        if (outCount > 0)
        {
            // The detail shows the number of products, formatted into the localized string with
            // the current culture.
            items.Add(new NotificationItem(
                OutKey,
                _loc.Get("Str_Notifications_OutOfStock"),
                string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    _loc.Get("Str_Notifications_OutOfStockDetail"), outCount),
                NotificationSeverity.Danger, "\uE711"));
        }
        if (lowCount > 0)
        {
            items.Add(new NotificationItem(
                LowKey,
                _loc.Get("Str_Notifications_LowStock"),
                string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    _loc.Get("Str_Notifications_LowStockDetail"), lowCount),
                NotificationSeverity.Warning, "\uE7BA"));
        }
        return items;
    }
}
