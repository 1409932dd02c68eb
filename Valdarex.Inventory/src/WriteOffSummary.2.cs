using System.Collections.Generic;
using System.Linq;
using Valdarex.Inventory.Entities;

namespace Valdarex.Inventory;

/// <summary>One row of the breakdown: everything written off under one key.</summary>
/// <remarks>Cancelled write-offs are left out and Cost is the cost of the lots taken out.</remarks>
public sealed record WriteOffSummaryRow(string Key, int Documents, decimal Quantity, decimal Cost);

/// <summary>Totals sorted the way a report asks: spend ranks.</summary>
public static class WriteOffSummary
{
    /// <summary>Totals one dimension: what is kept spent.</summary>
    /// <remarks>Cancelled write-offs are left out and Cost is the cost of the lots taken out.</remarks>
    public static IReadOnlyList<WriteOffSummaryRow> By(
        IEnumerable<StockWriteOff> documents,
        Func<StockWriteOff, string> key)
    {
        return documents.Where(d => !d.IsCancelled)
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
}
