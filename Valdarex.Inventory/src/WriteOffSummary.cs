using Valdarex.Inventory.Entities;

namespace Valdarex.Inventory;

/// <summary>One row of the write-offs summary — a product, a reason, or a period.</summary>
public sealed record WriteOffSummaryRow(string Key, int Documents, decimal Quantity, decimal Cost);

/// <summary>
/// Shrinkage grouped three ways — by product, by reason, by period. Cancelled documents
/// wrote nothing off, so they are out of the lists.
/// </summary>
public static class WriteOffSummary
{
    public static IReadOnlyList<WriteOffSummaryRow> By(IEnumerable<StockWriteOff> documents, Func<StockWriteOff, string> key)
        => documents.Where(d => !d.IsCancelled)
            .GroupBy(key)
            .Select(g => new WriteOffSummaryRow(
                g.Key,
                g.Count(),
                g.Sum(d => d.Lines.Sum(l => l.Quantity)),
                g.Sum(d => d.TotalCost)))
            .OrderByDescending(r => r.Cost)
            .ThenBy(r => r.Key, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
}
