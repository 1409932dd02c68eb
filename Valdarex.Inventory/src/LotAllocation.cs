/*
 * Orders the lots by creation time and fills the sale from each lot's stock in turn. It then adds
 * any shortfall to the newest lot and returns lot and quantity pairs.
 */
namespace Valdarex.Inventory;

/// <summary>One lot's identity and the stock it holds at the location being read.</summary>
public readonly record struct LotStock(Guid LotId, DateTime CreatedAt, decimal Stock);

public static class LotAllocation
{
    /// <summary>
    /// FIFO across lots, by creation time. When the lots' stock does not cover
    /// the quantity the sale is still recorded - oversell is an allowed state - so
    /// the newest lot takes the rest. Empty when there are no lots at all: the
    /// caller reports that, it is not oversell.
    /// </summary>
    public static IReadOnlyList<(Guid LotId, decimal Quantity)> Allocate(IReadOnlyList<LotStock> lots, decimal quantity)
    {
        ArgumentNullException.ThrowIfNull(lots);
        if (quantity <= 0m) throw new ArgumentOutOfRangeException(nameof(quantity), quantity, "Quantity must be positive.");
        if (lots.Count == 0) return [];

        // Lot id breaks ties between lots created at the same instant, so the split is the same on
        // every run.
        var ordered = FifoOrder(lots).ToList();
        var allocations = new List<(Guid LotId, decimal Quantity)>();
        var remaining = quantity;

        foreach (var lot in ordered)
        {
            if (remaining <= 0m) break;
            // Lots with zero or negative stock are skipped while filling.
            if (lot.Stock <= 0m) continue;
            var take = Math.Min(lot.Stock, remaining);
            allocations.Add((lot.LotId, take));
            remaining -= take;
        }

        if (remaining > 0m)
        {
            // The newest lot takes the rest even when it has no stock. Lots of 5 (January) and 3
            // (February) selling 10 give 5 and 5; if February held 0, it is appended with 5.
            var newest = ordered[^1].LotId;
            var at = allocations.FindIndex(r => r.LotId == newest);
            if (at >= 0) allocations[at] = (newest, allocations[at].Quantity + remaining);
            else allocations.Add((newest, remaining));
        }
        return allocations;
    }

    /// <summary>The order lots are drawn in: oldest first, the lot id breaking ties.</summary>
    public static IEnumerable<LotStock> FifoOrder(IEnumerable<LotStock> lots)
        => lots.OrderBy(l => l.CreatedAt).ThenBy(l => l.LotId);
}
