using System.Collections.Generic;
using System.Linq;
using Valdarex.POS;
using Valdarex.POS.Entities;

namespace Valdarex.Ui.Core.Views.Reports;

/// <summary>Figures for the sales reports: the totals of the delivered
/// sales and of <see cref="Profit"/>, plus the per-sale breakdown keyed
/// by sale id for the detail view.</summary>
public sealed record PeriodSalesFigures(IReadOnlyList<Sale> Delivered, SaleProfitResult Profit)
{
    /// <summary>Per-sale result, keyed by sale id — the detail columns.</summary>
    public IReadOnlyDictionary<System.Guid, SaleProfitResult> PerSale { get; init; } =
        new Dictionary<System.Guid, SaleProfitResult>();

    /// <summary>The period's value sold: the delivered sales' totals.</summary>
    public decimal Sales => Delivered.Sum(s => s.Total);

    /// <summary>The cost from the profit figures.</summary>
    public decimal Cost => Profit.Cost;

    /// <summary>Sales less cost.</summary>
    public decimal GrossProfit => Sales - Cost;
}
