/*
 * Groups the database's sale rows and cost batches by product, then folds each sale group into one
 * ProductSalesLine. Quantity, tickets and rate-converted revenue are summed from the sale rows,
 * while cost comes only from that product's batches and is all-or-nothing.
 */
using Valdarex.POS.Entities;

namespace Valdarex.POS;

/// <summary>
/// Turns the per-product totals a database reports into the per-product totals the idea
/// of a product implies. Pure transformation with no hidden state.
/// </summary>
public static class ProductSalesCombiner
{
    /// <summary>
    /// Combines the sales figures with the costs into one line per product.
    /// </summary>
    /// <param name="data">The per-product totals as a database reports them.</param>
    /// <returns>
    /// One <see cref="ProductSalesLine"/> for every product that was sold. The cost is
    /// known only when every costed batch of the product has a unit cost above zero;
    /// otherwise it is left <c>null</c> rather than counted at a price nobody determined.
    /// </returns>
    public static IReadOnlyList<ProductSalesLine> Combine(ProductSalesData data)
    {
        // The batches are indexed by product once, so each sale group finds its batches with one
        // lookup instead of rescanning the list.
        var costs = data.Costs.GroupBy(c => c.ProductId).ToDictionary(g => g.Key, g => g.ToList());
        var lines = new List<ProductSalesLine>();

        // Lines come only from sale groups, so a product that has batches but no sales gets no
        // line.
        lines.AddRange(data.Sales.GroupBy(s => s.ProductId).Select(g =>
        {
            decimal? cost = null;
            // A null product id never gets a cost, and neither does a product with no batches or
            // with any batch at zero or below.
            if (g.Key is { } productId && costs.TryGetValue(productId, out var batches)
                && batches.Count > 0
                && batches.All(b => b.UnitCost > 0))
            {
                // For example, batches of 3 at 2.00 and 1 at 4.00, both at rate 1, give a cost of
                // 10.00.
                cost = batches.Sum(b => b.Quantity * b.UnitCost * b.Rate);
            }

            // AtCostNet sums only the rows whose AtCost is true, so it can be less than
            // Net for the same product.
            return new ProductSalesLine(
                ProductId: g.Key,
                Quantity: g.Sum(s => s.Quantity),
                Tickets: g.Sum(s => s.Tickets),
                Net: g.Sum(s => s.Subtotal * s.Rate),
                Cost: cost,
                AtCostNet: g.Where(s => s.AtCost).Sum(s => s.Subtotal * s.Rate));
        }));

        return lines;
    }
}
