/*
 * Rebuilds the stock value at several cutoffs by replaying lot movements in time order. Movements
 * are applied to running per-lot quantities while the cutoffs are visited from earliest to latest,
 * so each movement is read once. Each result is written back at its cutoff's original index. At
 * every cutoff, the lots of each stock-holding product are valued together through
 * InventoryValueReport.CostOf.
 */
using Valdarex.Catalog.Entities;
using Valdarex.Inventory.Entities;
using Valdarex.Sync;

namespace Valdarex.Ui.Core.Views.Reports;

/// <summary>
/// The stock value the business held on a set of days, replayed from the lot movements
/// recorded up to each day and valued per product with
/// <see cref="InventoryValueReport.CostOf"/>.
/// </summary>
public static class InventoryValueTimeline
{
    /// <summary>
    /// What the business held at each cutoff, one value per cutoff, in the cutoffs' order.
    /// Only products that hold stock count. A location narrows it to the movements
    /// recorded there.
    /// </summary>
    public static IReadOnlyList<decimal> ValueAt(
        IEnumerable<Product> products,
        IEnumerable<Lot> lots,
        IEnumerable<LotMovement> movements,
        Guid? locationId,
        IReadOnlyList<DateTime> cutoffsUtc)
    {
        var holding = products.Where(p => p.HoldsStock).Select(p => p.Id).ToHashSet();
        // The lots are grouped by product; each group is valued together.
        var eligible = lots.Where(l => holding.Contains(l.ProductId))
            .GroupBy(l => l.ProductId).Select(g => g.ToList()).ToList();
        // Movements on lots outside this set, such as lots of products that hold no stock, are
        // ignored.
        var considered = eligible.SelectMany(l => l).Select(l => l.Id).ToHashSet();
        // With no location, movements from every location count.
        var events = movements
            .Where(m => considered.Contains(m.LotId)
                && (locationId is not { } id || m.LocationId == id))
            .OrderBy(m => m.CreatedAt).ToList();

        var quantity = new Dictionary<Guid, decimal>();
        var result = new decimal[cutoffsUtc.Count];
        var at = 0;
        // Cutoffs are visited in time order but stored by their original index. Cutoffs given as
        // 31 March, 31 January, 28 February are visited in the order 1, 2, 0.
        foreach (var index in Enumerable.Range(0, cutoffsUtc.Count).OrderBy(i => cutoffsUtc[i]))
        {
            // A movement dated exactly at the cutoff counts. Quantities are running sums, so each
            // cutoff inherits everything applied for the earlier ones.
            while (at < events.Count && events[at].CreatedAt <= cutoffsUtc[index])
            {
                quantity[events[at].LotId] = quantity.GetValueOrDefault(events[at].LotId)
                    + events[at].Quantity;
                at++;
            }
            decimal value = 0;
            // Every group is valued at every cutoff. A lot with no movement yet is passed to
            // CostOf with quantity 0.
            foreach (var group in eligible)
                value += InventoryValueReport.CostOf([.. group.Select(l =>
                    (l, quantity.GetValueOrDefault(l.Id)))]);
            result[index] = value;
        }
        return result;
    }

    /// <summary>
    /// The rate a period was closed at — the last one recorded on a lot bought in
    /// <paramref name="currencyId"/> by <paramref name="cutoffUtc"/>. <see langword="null"/>
    /// where there is none.
    /// </summary>
    public static decimal? RateAt(IEnumerable<Lot> lots, Guid currencyId, DateTime cutoffUtc)
        => lots.Where(l => l.CostCurrencyId == currencyId
                && l.AppliedRate > 0 && l.CreatedAt <= cutoffUtc)
            .OrderByDescending(l => l.CreatedAt).ThenByDescending(l => l.Id)
            .Select(l => (decimal?)l.AppliedRate).FirstOrDefault();
}
