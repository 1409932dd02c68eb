/*
 * Turns the ledger's per-product movement totals into current stock for a list of products. Each
 * pack is mapped to the product it packs. One sum query runs for the distinct source ids, either
 * chain-wide or for one location. Each requested product then reads its source's total, and packs
 * are converted to whole packs.
 */
using Valdarex.Catalog;
using Valdarex.Catalog.Entities;
using Valdarex.Inventory.Abstractions;

namespace Valdarex.Inventory;

/// <summary>
/// One rule for "what the ledger says a product currently has".
///
/// One ledger query for a whole list, with the product↔pack conversion applied
/// once here so no caller forgets a pack is a container and stock is measured
/// in products.
/// </summary>
public static class ProductStock
{
    /// <summary>
    /// Current stock, keyed by product id. Packs are answered from the movements of
    /// the product they pack, in whole packs. When <paramref name="locationId"/> is
    /// set, every quantity is SCOPED to that location; otherwise it covers the whole
    /// chain. Products without movements are left out.
    /// </summary>
    public static async Task<IReadOnlyDictionary<Guid, decimal>> SumForAsync(
        this ILotMovementRepository movements, Guid organizationId,
        IReadOnlyCollection<Product> products, Guid? locationId = null,
        CancellationToken ct = default)
    {
        // A pack and the product it packs share one source id, so Distinct queries that product
        // once while both still receive a figure.
        var sourceIds = products.Select(p => p.PackOfProductId ?? p.Id).Distinct().ToList();
        var sums = locationId is { } loc
            ? await movements.SumQuantityByProductsInLocationAsync(organizationId, sourceIds,
                loc, ct)
            : await movements.SumQuantityByProductsAsync(organizationId, sourceIds, ct);
        var result = new Dictionary<Guid, decimal>();
        foreach (var p in products)
        {
            // A product whose source has no entry in the sums is omitted from the result rather
            // than reported as zero.
            if (!sums.TryGetValue(p.PackOfProductId ?? p.Id, out var raw)) continue;
            // The pack's figure is derived from the same raw total as its product, through
            // ProductPackRule.WholePacks with the pack's UnitsPerPack. The result stays keyed by
            // the pack's own id.
            result[p.Id] = p.IsPack
                ? ProductPackRule.WholePacks(raw, p.UnitsPerPack)
                : raw;
        }
        return result;
    }
}
