/*
 * Changes how products sit on the sales grid and writes an audit entry for each change.
 * TogglePinAsync checks the organization's pinned limit setting only when pinning. It then flips
 * IsPinned, saves the product and audits the new state. ApplyMoveAsync passes the visible tiles'
 * order to PosGridOrder.Move, writes the changed DisplayOrder values onto the matching products
 * and saves them in one call. EnsureOrderAsync reports whether the repository assigned any display
 * orders.
 */
using Valdarex.Audit;
using Valdarex.Audit.Abstractions;
using Valdarex.Catalog;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Ui.Core.Localization;

namespace Valdarex.Ui.Core.Services;

/// <summary>
/// Pinned is the product's state after the call. Error is empty on success and holds the localized
/// limit message on refusal.
/// </summary>
public sealed record PinOutcome(bool Pinned, string Error);

public class ProductGridArranger : IProductGridArranger
{
    private IProductRepository productRepo;
    private ISettingsRepository settingsRepo;
    private IAuditLogger auditLogger;
    private ISessionService session;
    private ILocalizationService loc;
    public ProductGridArranger(IProductRepository productRepo, ISettingsRepository settingsRepo, IAuditLogger auditLogger, ISessionService session, ILocalizationService loc)
    {
        this.productRepo = productRepo;
        this.settingsRepo = settingsRepo;
        this.auditLogger = auditLogger;
        this.session = session;
        this.loc = loc;
    }

    public async Task<PinOutcome> TogglePinAsync(Product product, CancellationToken ct = default)
    {
        Guid orgId = session.OrganizationId;
        if (!product.IsPinned)
        {
            // Unpinning skips this check, so it always goes through.
            int pinned = await productRepo.CountPinnedAsync(orgId, ct);
            int limit = PosGridOrder.ParsePinnedLimit((await settingsRepo.GetAsync(orgId, "app", "pos_pinned_limit", Catalog.Enums.SettingScope.Organization, ct: ct))?.Payload);
            if (!PosGridOrder.CanPin(pinned, limit))
            {
                // Refused: the product is left unchanged and nothing is saved or audited.
                return new PinOutcome(product.IsPinned, string.Format(System.Globalization.CultureInfo.CurrentCulture, loc.Get("Str_Products_PinLimitReached"), limit));
            }
        }

        // Flips the instance the caller passed in. The audit key and message both follow the new
        // state.
        product.IsPinned = !product.IsPinned;
        await productRepo.SaveAsync(product, ct);
        await auditLogger.LogAsync(product.IsPinned ? "product.pinned" : "product.unpinned", AuditCategory.Data, string.Format(System.Globalization.CultureInfo.CurrentCulture, loc.Get(product.IsPinned ? "Str_Audit_ProductPinned" : "Str_Audit_ProductUnpinned"), product.Name), nameof(Product), product.Id, ct: ct);
        return new PinOutcome(product.IsPinned, string.Empty);
    }

    public async Task<bool> EnsureOrderAsync(CancellationToken ct = default)
    {
        return await productRepo.EnsureDisplayOrderAsync(session.OrganizationId, ct) > 0;
    }

    public async Task<IReadOnlyDictionary<Guid, int>> ApplyMoveAsync(IReadOnlyList<IGridTile> visibleInCurrentOrder, Guid movedId, Guid targetId, CancellationToken ct = default)
    {
        // Tiles without a DisplayOrder are left out; Move receives the id, order and pin state of
        // the rest.
        List<(Guid Id, int DisplayOrder, bool IsPinned)> current = [.. visibleInCurrentOrder.Where(p => p.DisplayOrder.HasValue).Select(p => (p.Id, p.DisplayOrder!.Value, p.IsPinned))];
        IReadOnlyDictionary<Guid, int> changes = PosGridOrder.Move(current, movedId, targetId);
        if (changes.Count == 0)
        {
            return changes;
        }

        // Only tiles that are Product instances get updated, so ids in the returned changes may
        // not all have been saved. Duplicate product ids make ToDictionary throw.
        Dictionary<Guid, Product> byId = visibleInCurrentOrder.OfType<Product>().ToDictionary(p => p.Id);
        List<Product> toSave = new(changes.Count);
        foreach (KeyValuePair<Guid, int> kv in changes)
        {
            (Guid id, int value) = kv;
            if (byId.TryGetValue(id, out Product? product))
            {
                product.DisplayOrder = value;
                toSave.Add(product);
            }
        }

        await productRepo.SaveDisplayOrderAsync(toSave, ct);
        // One audit entry is written, for the moved tile only, and none if that tile is not in the
        // list.
        IGridTile? moved = visibleInCurrentOrder.FirstOrDefault(p => p.Id == movedId);
        if (moved is not null)
        {
            await auditLogger.LogAsync("product.reordered", AuditCategory.Data, string.Format(System.Globalization.CultureInfo.CurrentCulture, loc.Get("Str_Audit_ProductReordered"), moved.Name), nameof(Product), movedId, ct: ct);
        }

        return changes;
    }
}
