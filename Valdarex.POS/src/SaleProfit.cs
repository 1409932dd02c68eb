/*
 * Sums cost and revenue over delivered sales, one product group of each sale's lines at a time. A
 * group's cost comes from a positive historical sheet unit cost at delivery when there is one.
 * Otherwise it comes from the lot movements that reference the sale. A group with neither adds
 * nothing and is only counted. PerSale calls Compute once per delivered sale with only that sale's
 * movements, so per-sale and aggregate figures follow the same rules.
 */
using Valdarex.Inventory.Entities;
using Valdarex.POS.Entities;

namespace Valdarex.POS;

/// <summary>
/// Computes, over a set of sales, what the delivered ones cost the business and what they brought in.
///
/// <para>
/// The revenue of a line is its <c>Subtotal</c> (sale currency) times the sale's
/// <c>AppliedExchangeRate</c>. The cost of a product's lines comes from a historical sheet's unit cost
/// at the sale's delivery, when one is supplied and positive, times the lines' stock quantity.
/// Otherwise it comes from the lot movements the sale booked for that product:
/// <c>-Quantity · Lot.FinalUnitCost · Lot.AppliedRate</c> for each movement.
/// </para>
///
/// <para>
/// Lines whose cost can't be located — no product, no matching movements, or a lot at zero cost —
/// are left out of both cost and revenue and counted as missing.
/// </para>
/// </summary>
public static class SaleProfit
{
    /// <summary>
    /// Every delivered sale's profit, keyed by sale <see cref="Sale.Id"/>, grouping the supplied sale
    /// stock-movements by the sale each references in one pass. Each sale is costed via
    /// <see cref="Compute"/>.
    /// </summary>
    public static IReadOnlyDictionary<Guid, SaleProfitResult> PerSale(
        IEnumerable<Sale> sales,
        IEnumerable<LotMovement> saleMovements,
        ISheetUnitCosts? sheetCosts = null)
    {
        // Movements with no ReferenceId can't belong to any sale and are dropped; a sale with no
        // movements gets an empty group from the lookup rather than an error.
        var movementsBySale = saleMovements
            .Where(m => m.ReferenceId.HasValue)
            .ToLookup(m => m.ReferenceId!.Value);

        // Each call to Compute gets a one-sale array and that sale's movements only; a repeated
        // sale Id makes ToDictionary throw.
        return SaleReporting.Delivered(sales)
            .ToDictionary(s => s.Id,
                s => Compute(new[] { s }, movementsBySale[s.Id], sheetCosts));
    }

    /// <summary>
    /// The aggregated profit of the given sales, summing each delivered sale's cost and revenue per
    /// product group of its lines.
    /// </summary>
    public static SaleProfitResult Compute(
        IEnumerable<Sale> sales,
        IEnumerable<LotMovement> saleMovements,
        ISheetUnitCosts? sheetCosts = null)
    {
        var movementsBySale = saleMovements
            .Where(m => m.ReferenceId.HasValue)
            .ToLookup(m => m.ReferenceId!.Value);

        // Running totals across all delivered sales; lines counts costed lines and
        // salesMissingCost counts uncosted lines, not sales.
        decimal baseCost = 0m;
        decimal baseRevenue = 0m;
        int lines = 0;
        int salesMissingCost = 0;

        // Delivered sales only (`SaleReporting.Delivered` — never Pending, Preparing or Cancelled).
        foreach (var sale in SaleReporting.Delivered(sales))
        {
            var movements = movementsBySale[sale.Id].ToList();

            foreach (var g in sale.Items.GroupBy(i => i.ProductId))
            {
                var groupItems = g.ToList();
                // All four conditions must hold; a product-less line, an undelivered timestamp, no
                // sheetCosts, or a zero or negative cost sends the group to the lot path.
                if (g.Key is Guid productId &&
                    sale.DeliveredAt is { } deliveredAt &&
                    sheetCosts?.UnitCostAt(productId, deliveredAt) is { } historicalCost &&
                    historicalCost > decimal.Zero)
                {
                    // The historical sheet's unit cost at the sale's delivery.
                    baseCost += groupItems.Sum(QuantityOf) * historicalCost;
                    // Lines with stock quantities 3 and 1 at a unit cost of 2.50 cost 10, and
                    // subtotals 12 and 4 at a rate of 1.2 bring in 19.2.
                    baseRevenue += groupItems.Sum(i => i.Subtotal) * sale.AppliedExchangeRate;
                    lines += groupItems.Count;
                    continue;
                }

                // No usable historical cost: the cost of these lines off the lot movements the sale
                // booked for the product. Lines without a product have no matching movements.
                var matching = g.Key is Guid id
                    ? movements.Where(m => m.Lot != null && m.Lot.ProductId == id).ToList()
                    : new List<LotMovement>();
                // One zero-cost lot makes the whole product group uncosted, even if its other lots
                // have costs.
                if (matching.Count == 0 ||
                    // a lot at zero cost gives no data rather than a known zero cost
                    matching.Any(m => m.Lot.FinalUnitCost <= 0m))
                {
                    salesMissingCost += groupItems.Count;
                    continue;
                }

                // Sale movements carry negative quantities, so negating gives a positive cost: a
                // quantity of -3 from a lot at 2 with rate 1.5 costs 9.
                baseCost += matching.Sum(m => -m.Quantity * m.Lot.FinalUnitCost * m.Lot.AppliedRate);

                // The revenue of these lines: `Subtotal` is in sale currency and `AppliedExchangeRate`
                // converts it.
                baseRevenue += groupItems.Sum(i => i.Subtotal) * sale.AppliedExchangeRate;
                lines += groupItems.Count;
            }
        }

        // No delivered sales gives all zeros.
        return new SaleProfitResult(baseRevenue, baseCost, lines, salesMissingCost);
    }

    /// <summary>A sale line's dispatch quantity — its <see cref="SaleItem.StockQuantity"/>, the quantity
    /// the historical unit cost is multiplied by.</summary>
    private static decimal QuantityOf(SaleItem item) => item.StockQuantity;
}
