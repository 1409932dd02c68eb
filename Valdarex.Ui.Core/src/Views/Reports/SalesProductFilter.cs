/*
 * Narrows sales to those with at least one item line whose product id is in a set fixed when the
 * filter is created: either one product id, or the ids of every catalog product in a category.
 * Filter keeps whole matching sales, while LineTotals adds up only the matching lines. PaymentsOf
 * then picks the payments of whatever sales were shown, usually the result of Filter. Only Create
 * builds instances, and a null from it means the report is not narrowed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Valdarex.POS;
using Valdarex.POS.Entities;

namespace Valdarex.Ui.Core.Views.Reports;

/// <summary>
/// Limits a sales report to one product, or to every product of one category. Built from
/// the product catalog.
/// </summary>
public sealed class SalesProductFilter
{
    private readonly HashSet<Guid> _products;

    private SalesProductFilter(HashSet<Guid> products, bool single)
    {
        _products      = products;
        SingleProduct  = single;
    }

    /// <summary>
    /// True when the filter names one product, so the report can name the product
    /// outright. False for a category, where each row names its own product.
    /// </summary>
    public bool SingleProduct { get; }

    /// <summary>
    /// None when neither choice was made: no filter, report whole. A product wins over a
    /// category when both are given. A category matches through the category each
    /// product carries in the list given here.
    /// </summary>
    public static SalesProductFilter? Create(Guid? productId,
                                             Guid? categoryId,
                                             IEnumerable<(Guid Id, Guid? CategoryId)> products)
    {
        // When a product id is given, the category id and the product list are ignored entirely.
        if (productId is { } id) return new SalesProductFilter(new HashSet<Guid> { id }, single: true);
        // The category's members are captured once, here. An empty result gives a filter that
        // matches nothing, not null. Example: A in X, B in Y and C with no category, with X
        // chosen, give {A}.
        if (categoryId is { } category)
            return new SalesProductFilter(
                products.Where(x => x.CategoryId == category).Select(x => x.Id).ToHashSet(), single: false);
        return null;
    }

    private bool Matches(SaleItem item)
    {
        // Item lines without a product id never match, even under a category filter.
        if (item.ProductId is not { } productId) return false;

        return _products.Contains(productId);
    }

    /// <summary>
    /// A sale with no items never matches.
    /// </summary>
    public bool Matches(Sale sale) => sale.Items.Any(Matches);

    /// <summary>Narrow a sales list to the selected product / category.</summary>
    public IReadOnlyList<Sale> Filter(IEnumerable<Sale> sales)
    {
        var list = new List<Sale>();
        list.AddRange(sales.Where(Matches));

        return new AddOnlyList<Sale>(list);
    }

    /// <summary>
    /// Quantity and money of the selected product across a set of sales — counting only
    /// the item lines that chose it, not each whole sale. A sale that carries the product
    /// alongside others must not count the others.
    /// </summary>
    public (decimal Quantity, decimal Money) LineTotals(IEnumerable<Sale> sales)
    {
        // Only sales passed through SaleReporting.Delivered count. Example: lines A (quantity 2,
        // subtotal 10) and B (quantity 1, subtotal 5) with filter {A} give (2, 10).
        var items = SaleReporting.Delivered(sales).SelectMany(s => s.Items).Where(Matches).ToList();

        return (items.Sum(i => i.StockQuantity), items.Sum(i => i.Subtotal));
    }

    /// <summary>
    /// The payments belonging to these sales.
    /// </summary>
    public static IReadOnlyList<SalePayment> PaymentsOf(IEnumerable<SalePayment> payments,
                                                        IEnumerable<Sale> shown)
    {
        // Payments are matched by SaleId, so a payment whose sale is not in the shown list is
        // dropped.
        var ids = shown.Select(s => s.Id).ToHashSet();
        var list = new List<SalePayment>();
        list.AddRange(payments.Where(p => ids.Contains(p.SaleId)));

        return new AddOnlyList<SalePayment>(list);
    }
}
