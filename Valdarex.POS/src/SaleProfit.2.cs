using Valdarex.Inventory.Entities;
using Valdarex.POS.Entities;

namespace Valdarex.POS;

/// <summary>
/// What a group of sales earned, from the actual stock they consumed — exact, because the
/// ledger records which lot each unit left.
///
/// Kept on <see cref="LotMovement.ReferenceId"/> rather than a new column: the reference names
/// the transaction that produced the movement, so a movement whose reference is a sale's id is
/// that sale's off-take. Each off-take is costed at its own lot's unit cost and rate, so a mix
/// of lots nets out exactly.
/// </summary>
public static class SaleProfit
{
    /// <summary>Profit for each delivered sale, keyed by sale id. Cancelled and undelivered sales
    /// are left out, and a sale with no stock off-take (a service sale, nothing sold) comes back
    /// with <see cref="SaleProfitResult.HasData"/> false, so a caller can show nothing rather
    /// than a break-even.</summary>
    public static IReadOnlyDictionary<Guid, SaleProfitResult> PerSale(
        IEnumerable<Sale> sales, IEnumerable<LotMovement> saleMovements)
    {
        var movementsBySale = saleMovements
            .Where(m => m.ReferenceId.HasValue)
            .ToLookup(m => m.ReferenceId!.Value);
        return SaleReporting.Delivered(sales).ToDictionary(
            s => s.Id,
            s => Compute(new[] { s }, movementsBySale[s.Id]));
    }

    /// <summary>One profit number for a group of sales, keeping each line with the unit cost of
    /// the lot it left — so a mix of lots nets out exactly and nothing is averaged away.
    /// <paramref name="saleMovements"/> may carry other references (transfers, adjustments):
    /// only a movement whose lot is the sold product and whose reference is one of these sales
    /// counts. A sale line with no such movement (a service line, or a sale whose stock was
    /// never off-taken) is left out of both revenue and cost.</summary>
    public static SaleProfitResult Compute(
        IEnumerable<Sale> sales, IEnumerable<LotMovement> saleMovements)
    {
        var movementsBySale = saleMovements
            .Where(m => m.ReferenceId.HasValue)
            .ToLookup(m => m.ReferenceId!.Value);
        decimal cost = 0m, cogs = 0m;
        int counted = 0, uncosted = 0;
        foreach (var sale in SaleReporting.Delivered(sales))
        {
            var movements = movementsBySale[sale.Id].ToList();
            foreach (var product in sale.Items.GroupBy(i => i.ProductId))
            {
                var lines = product.ToList();
                var own = product.Key is { } id
                    ? movements.Where(m => m.Lot?.ProductId == id).ToList()
                    : new List<LotMovement>();
                if (own.Count == 0 || own.Any(m => m.Lot.FinalUnitCost <= 0m))
                {
                    // A product with no own off-take (a service line, or a sale whose stock was
                    // never off-taken), or one that sold with a no-cost lot still on it: there is
                    // nothing honest to count against, so it stays out of both numbers rather
                    // than pulling the margin off.
                    uncosted += lines.Count;
                    continue;
                }

                cogs += own.Sum(m => -m.Quantity * m.Lot.FinalUnitCost * m.Lot.AppliedRate);
                cost += lines.Sum(i => i.Subtotal) * sale.AppliedExchangeRate;
                counted += lines.Count;
            }
        }

        return new SaleProfitResult(cost, cogs, counted, uncosted);
    }
}

/// <summary>What a group of sales earned. <see cref="Profit"/> is revenue minus the cost of
/// the lots actually sold; <see cref="Revenue"/> is right in money and wrong as a profit,
/// because it takes no cost out.
/// Revenue is the sale subtotals converted at each sale's own rate, cost is the lot cost
/// times the lot's applied rate.</summary>
public sealed record SaleProfitResult(
    decimal Revenue,
    decimal Cost,
    int LinesCounted,
    int LinesLeftOut)
{
    public decimal Profit => Revenue - Cost;

    /// <summary>Profit as a share of revenue; null when there was no revenue to divide by.</summary>
    public decimal? Margin => Revenue > 0 ? Profit / Revenue : null;

    public bool HasData => LinesCounted > 0;
}
