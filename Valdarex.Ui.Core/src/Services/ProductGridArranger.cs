/*
 * Changes a product's place in the point-of-sale grid in two ways: pinning and unpinning against
 * an organization-wide pinned limit, and moves that renumber display orders. Each change is saved
 * through the product repository, and a localized audit entry is written afterwards. The ordering
 * rules come from PosGridOrder. This class loads their inputs, applies the returned changes to the
 * products and saves them.
 */
using Valdarex.Audit;
using Valdarex.Audit.Abstractions;
using Valdarex.Catalog;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Catalog.Enums;
using Valdarex.Ui.Core.Localization;

namespace Valdarex.Ui.Core.Services;

/// <inheritdoc cref="IProductGridArranger"/>
public class ProductGridArranger : IProductGridArranger
{
    private readonly IProductRepository _productRepo;
    private readonly ISettingsRepository _settingsRepo;
    private readonly IAuditLogger _auditLogger;
    private readonly ISessionService _session;
    private readonly ILocalizationService _loc;

    public ProductGridArranger(
        IProductRepository productRepo,
        ISettingsRepository settingsRepo,
        IAuditLogger auditLogger,
        ISessionService session,
        ILocalizationService loc)
    {
        _productRepo = productRepo;
        _settingsRepo = settingsRepo;
        _auditLogger = auditLogger;
        _session = session;
        _loc = loc;
    }

    public async Task<PinOutcome> TogglePinAsync(Product product, CancellationToken ct = default)
    {
        var organizationId = _session.OrganizationId;

        // Check pinned limit before pinning (not when unpinning)
        if (!product.IsPinned)
        {
            // Only pinning checks the limit, so unpinning always proceeds. The limit comes from
            // the organization's pos_pinned_limit setting, parsed by PosGridOrder, and CanPin
            // compares it with the current pinned count.
            var pinned = await _productRepo.CountPinnedAsync(organizationId, ct);
            var limitSetting = await _settingsRepo.GetAsync(organizationId, "app", "pos_pinned_limit", SettingScope.Organization, null, ct);
            var limit = PosGridOrder.ParsePinnedLimit(limitSetting?.Payload);
            if (!PosGridOrder.CanPin(pinned, limit))
            {
                // On refusal the product is neither changed nor saved. The outcome carries its
                // current unpinned state and the limit formatted into the localized message.
                return new PinOutcome(
                    product.IsPinned,
                    string.Format(System.Globalization.CultureInfo.CurrentCulture,
                        _loc.Get("Str_Products_PinLimitReached"), limit));
            }
        }

        // The flag is flipped on the caller's instance before saving. The audit action and message
        // then follow the new value.
        product.IsPinned = !product.IsPinned;
        await _productRepo.SaveAsync(product, ct);

        await _auditLogger.LogAsync(
            product.IsPinned ? "product.pinned" : "product.unpinned",
            AuditCategory.Data,
            string.Format(System.Globalization.CultureInfo.CurrentCulture,
                _loc.Get(product.IsPinned ? "Str_Audit_ProductPinned" : "Str_Audit_ProductUnpinned"),
                product.Name),
            "Product", product.Id, ct: ct);

        return new PinOutcome(product.IsPinned, string.Empty);
    }

    /// <summary>
    /// True when EnsureDisplayOrderAsync reports a count above zero.
    /// </summary>
    public async Task<bool> EnsureOrderAsync(CancellationToken ct = default)
        => (await _productRepo.EnsureDisplayOrderAsync(_session.OrganizationId, ct)) > 0;

    public async Task<IReadOnlyDictionary<Guid, int>> ApplyMoveAsync(
        IReadOnlyList<Product> visibleInCurrentOrder,
        Guid movedId,
        Guid targetId,
        CancellationToken ct = default)
    {
        // Products without a DisplayOrder are left out of the entries passed to PosGridOrder.Move.
        var entries = visibleInCurrentOrder
            .Where(p => p.DisplayOrder is not null)
            .Select(p => (p.Id, p.DisplayOrder!.Value, p.IsPinned))
            .ToList();

        var changes = PosGridOrder.Move(entries, movedId, targetId);
        // An empty change set returns at once, with no saves and no audit entry.
        if (changes.Count == 0) return changes;

        foreach (var (id, order) in changes)
        {
            // Each changed id is looked up among the visible products. An id not found there is
            // not saved, although it stays in the returned map.
            var product = visibleInCurrentOrder.FirstOrDefault(p => p.Id == id);
            if (product is not null)
            {
                product.DisplayOrder = order;
                await _productRepo.SaveAsync(product, ct);
            }
        }

        // One audit entry is written for the moved product, not one for each renumbered product.
        var moved = visibleInCurrentOrder.FirstOrDefault(p => p.Id == movedId);
        if (moved is not null)
        {
            await _auditLogger.LogAsync(
                "product.reordered",
                AuditCategory.Data,
                string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    _loc.Get("Str_Audit_ProductReordered"), moved.Name),
                "Product", movedId, ct: ct);
        }

        return changes;
    }
}
