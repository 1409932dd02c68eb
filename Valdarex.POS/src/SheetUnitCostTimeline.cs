/*
 * Gives the unit cost that applied to a product at a given delivery time. The constructor groups
 * the published versions by product and sorts each group by PublishedAt once, so each lookup only
 * walks a short sorted array. Draft costs are kept only for products with no published version,
 * and a product with neither yields null.
 */
namespace Valdarex.POS;

/// <summary>
/// The computing-cost timeline of the sheets, consulted by <b>delivery date</b>: the unit
/// cost of a published sheet at the time of a given act. Built from the versions in the
/// cloud (that is why the cost at a month's close is deterministic), enriched with the
/// unpublished drafts of the shelves in use. A draft never published has no cost at any
/// act: it is priceless, it is not free.
/// </summary>
public sealed class SheetUnitCostTimeline : ISheetUnitCosts
{
    private readonly Dictionary<Guid, SheetCostVersion[]> _byProduct;
    private readonly Dictionary<Guid, decimal> _drafts;

    public SheetUnitCostTimeline(
        IEnumerable<SheetCostVersion> versions,
        IReadOnlyDictionary<Guid, decimal>? draftCosts = null)
    {
        _byProduct = versions
            .GroupBy(v => v.ProductId)
            .ToDictionary(
                g => g.Key,
                g => g.OrderBy(v => v.PublishedAt).ToArray());

        // This reads _byProduct, so it must run after the versions are grouped. A draft for a
        // product that already has a published version is dropped, so published costs always win.
        _drafts = draftCosts is null
            ? new Dictionary<Guid, decimal>()
            : draftCosts.Where(d => !_byProduct.ContainsKey(d.Key))
                        .ToDictionary(d => d.Key, d => d.Value);
    }

    /// <summary>
    /// There are no duplicates here, because drafts never share a key with published products.
    /// </summary>
    public IReadOnlyCollection<Guid> ProductIds =>
        [.. _byProduct.Keys, .. _drafts.Keys];

    /// <summary>The cost that was in force at the moment of the act.</summary>
    public decimal? UnitCostAt(Guid productId, DateTime deliveredAtUtc)
    {
        if (_byProduct.TryGetValue(productId, out var versions))
        {
            // Nothing was published yet at that moment: the first known is used.
            decimal cost = versions[0].UnitCost;
            // The loop relies on ascending PublishedAt so it can stop early. With versions Jan 1 →
            // 10 and Mar 1 → 12, a delivery on Feb 15 gets 10, one exactly on Mar 1 gets 12
            // because the test is strict, and one before Jan 1 keeps the first cost, 10.
            foreach (var version in versions)
            {
                if (version.PublishedAt > deliveredAtUtc)
                    break;
                cost = version.UnitCost;
            }
            return cost;
        }

        // Null here means no cost is known, which is different from a cost of zero.
        return _drafts.TryGetValue(productId, out var draft) ? draft : null;
    }
}
