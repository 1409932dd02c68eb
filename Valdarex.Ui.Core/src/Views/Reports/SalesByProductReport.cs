/*
 * Builds a sales-by-product report. It loads the organization's products, categories and units
 * into lookups, fetches combined sales lines for the requested local-day range, and turns them
 * into rows with share, profit, margin, stock and days of cover. BuildAsync drives the flow: its
 * local Group function rolls lines up by category when asked, and the same filter builder is
 * reused for the preceding period when comparison is on. The unsold view branches off early into
 * UnsoldAsync, which lists stocked or recently purchased products that do not appear in the sales.
 * Both paths end in the public Sort, which orders the rows and adds name and code as tie breakers.
 */
namespace Valdarex.Ui.Core.Views.Reports;

using System.Globalization;

using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Inventory.Abstractions;
using Valdarex.Inventory.Entities;
using Valdarex.POS;
using Valdarex.POS.Abstractions;
using Valdarex.Sync;
using Valdarex.Ui.Core.Formatting;

using System.Linq;

/// <summary>
/// <b>Ventas por producto y categoría</b>: lo buscado, agrupado por artículo o
/// por categoría, con opción de comparar el periodo anterior de igual duración
/// y de filtrar por sucursal, turno o cajero. El cálculo del periodo
/// precedente sale de <see cref="ComparisonPeriod"/>, sobre días locales. En
/// vista <b>sin movimiento</b> lista en su lugar los productos con stock que
/// no se vendieron.
/// </summary>
public class SalesByProductReport
{
    private readonly ISaleRepository sales;
    private readonly IProductRepository products;
    private readonly ICategoryRepository categories;
    private readonly IUnitOfMeasureRepository units;
    /// <summary>
    /// Source of the per-product stock sums, either company-wide or for one location, through
    /// StockOfAsync.
    /// </summary>
    private readonly ILotMovementRepository movements;
    /// <summary>
    /// Read only by UnsoldAsync, to find products with a lot created in the recent-purchase window.
    /// </summary>
    private readonly ILotRepository lotRepo;

    /// <summary>
    /// Ventana en días de <b>Comprado</b>: productos con un lote creado en ese
    /// lapso.
    /// </summary>
    public const int RecentPurchaseDays = 30;

    public SalesByProductReport(
        ISaleRepository sales,
        IProductRepository productRepo,
        ICategoryRepository categoryRepo,
        IUnitOfMeasureRepository unitRepo,
        ILotMovementRepository movementRepo,
        ILotRepository lotRepo)
    {
        this.sales = sales;
        this.products = productRepo;
        this.categories = categoryRepo;
        this.units = unitRepo;
        this.movements = movementRepo;
        this.lotRepo = lotRepo;
    }

    /// <summary>
    /// Returns per-product rows, or per-category rows when ByCategory is set. The totals in the
    /// result are taken over all grouped lines, not over the sorted rows.
    /// </summary>
    public async Task<SalesByProductResult> BuildAsync(
        SalesByProductRequest r,
        CancellationToken ct = default)
    {
        var culture = r.Culture ?? CultureInfo.CurrentCulture;
        // Inclusive count of local days: from the 1st to the 7th gives 6 + 1 = 7. A reversed range
        // gives a negative difference, which is clamped to 1, so the daily rate below never
        // divides by zero.
        var days = Math.Max(
            1, (r.ToDay.Date - r.FromDay.Date).Days + 1);

        var filter = FilterFor(r, r.FromDay, r.ToDay);

        // These lookups keyed by Id are shared by Group, the row builder, the name helpers and
        // UnsoldAsync.
        var parents = await this.products.GetAllAsync(r.OrganizationId, true, ct);
        var products = parents.ToDictionary(p => p.Id);
        var cats = await this.categories.GetAllAsync(r.OrganizationId, true, ct);
        var categories = cats.ToDictionary(c => c.Id);
        var uoms = await this.units.GetAllAsync(r.OrganizationId, true, ct);
        var units = uoms.ToDictionary(u => u.Id);

        // Sales are fetched before the unsold branch because UnsoldAsync needs them to know what
        // was sold.
        var soldLines = ProductSalesCombiner.Combine(
            await this.sales.GetProductSalesAsync(filter, r.WithCost, ct));

        // The unsold view returns here, so comparison, grouping and totals are never computed for
        // it.
        if (r.Unsold)
            return await this.UnsoldAsync(
                r, soldLines, products, categories, units, days, culture, ct);

        var grouped = Group(soldLines);

        Dictionary<Guid, ProductSalesLine>? previous = null;
        if (r.Compare)
        {
            // The preceding period comes from ComparisonPeriod, and its sales are fetched without
            // cost because only net and quantity are compared.
            var (prevFrom, prevTo) = ComparisonPeriod.Previous(r.FromDay, r.ToDay);
            var prevFilter = FilterFor(r, prevFrom, prevTo);
            var prevLines = ProductSalesCombiner.Combine(
                await this.sales.GetProductSalesAsync(prevFilter, false, ct));
            // Lines without a product id are keyed by Guid.Empty, the same fallback the lookup
            // below uses. In category view the key is the category id that Group stored in
            // ProductId.
            previous = Group(prevLines)
                .ToDictionary(l => l.ProductId ?? Guid.Empty);
        }

        // Share denominator: the net over every grouped line, whether costed or not.
        var totalNet = grouped.Sum(l => l.Net);

        var counted = grouped
            .Where(l => l.Cost is not null)
            .ToList();

        // Cost totals use only lines that carry a cost, and profit and margin are measured against
        // countedNet, the net of those same lines. Example: 100 net with cost 60 plus 50 net
        // without cost gives totalNet 150, totalCost 60, profit 40 and margin 40 / 100 = 0.4. With
        // WithCost off, or with no costed line, all three stay null.
        decimal? totalCost = counted.Count > 0 && r.WithCost
            ? counted.Sum(l => l.Cost!.Value)
            : null;
        var countedNet = counted.Sum(l => l.Net);

        IReadOnlyDictionary<Guid, decimal> stockById = new Dictionary<Guid, decimal>();
        // Stock is looked up only in per-product view; category rows carry no stock.
        if (!r.ByCategory)
        {
            var ids = grouped
                .Where(l => l.ProductId.HasValue)
                .Select(l => l.ProductId!.Value)
                .ToList();
            stockById = await this.StockOfAsync(r, ids, ct);
        }

        var list = grouped.Select(l =>
        {
            decimal? prevNet = null;
            decimal? netChange = null;
            decimal? qtyChange = null;
            var isNew = false;
            if (previous is not null)
            {
                // Change is a fraction of the previous net: 150 now against 100 before gives (150
                // - 100) / 100 = 0.5. Quantity change is left null when the previous quantity was
                // not positive.
                if (previous.TryGetValue(
                        l.ProductId ?? Guid.Empty, out var p) && p.Net > 0)
                {
                    prevNet = p.Net;
                    netChange = (l.Net - p.Net) / p.Net;
                    qtyChange = p.Quantity > 0
                        ? (l.Quantity - p.Quantity) / p.Quantity
                        : null;
                }
                else
                {
                    // A line missing from the previous period, or whose previous net was zero or
                    // negative, is flagged new only if it moved something now. Its prevNet and
                    // changes then stay null.
                    isNew = l.Net > 0 || l.Quantity > 0;
                }
            }

            decimal? stock = null;
            decimal? cover = null;
            if (!r.ByCategory && l.ProductId is { } pid
                && stockById.TryGetValue(pid, out var s))
            {
                stock = s;
            }
            else if (!r.ByCategory && l.ProductId is not null)
            {
                // A product with no entry in the stock sums is shown with zero stock rather than
                // none.
                stock = 0;
            }

            if (stock is { } sv && l.Quantity > 0)
            {
                // Days of cover at the average daily rate: 70 units over 7 days is 10 per day, so
                // 45 in stock covers 4.5 days. Negative stock is clamped to zero, which gives zero
                // cover. Zero or negative sales leave cover null.
                var daily = l.Quantity / days;
                cover = Math.Max(sv, 0) / daily;
            }

            if (r.ByCategory)
            {
                // In category view, ProductId carries the category id set by Group, and lines with
                // no category fall to Guid.Empty. The category name goes into the row's name slot.
                categories.TryGetValue(l.ProductId ?? Guid.Empty, out var cat);
                return new SalesByProductRow(
                    l.ProductId,
                    string.Empty,
                    cat?.Name ?? string.Empty,
                    string.Empty,
                    string.Empty,
                    l.Quantity,
                    l.Tickets,
                    l.Net,
                    Share(l.Net, totalNet),
                    l.Cost,
                    l.Profit,
                    l.Margin,
                    prevNet,
                    netChange,
                    qtyChange,
                    isNew,
                    null,
                    null,
                    false);
            }

            // Lines with no product id, or whose product is not in the lookup, get empty
            // descriptive text and no stock or cover. Their last argument is set to true, which no
            // other row gets.
            if (l.ProductId is not { } pid2
                || !products.TryGetValue(pid2, out var product))
            {
                return new SalesByProductRow(
                    l.ProductId,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    l.Quantity,
                    l.Tickets,
                    l.Net,
                    Share(l.Net, totalNet),
                    l.Cost,
                    l.Profit,
                    l.Margin,
                    prevNet,
                    netChange,
                    qtyChange,
                    isNew,
                    null,
                    null,
                    true);
            }

            return new SalesByProductRow(
                    pid2,
                    product.Barcode ?? string.Empty,
                    product.Name,
                    CategoryName(product, categories),
                    UnitName(product, units),
                    l.Quantity,
                    l.Tickets,
                    l.Net,
                    Share(l.Net, totalNet),
                    l.Cost,
                    l.Profit,
                    l.Margin,
                    prevNet,
                    netChange,
                    qtyChange,
                    isNew,
                    stock,
                    cover,
                    false);
        }).ToList();

        // Sorting happens after the totals are taken, so it never changes them.
        var sorted = Sort(list, r.SortBy, r.Descending, culture);

        return new SalesByProductResult(
            sorted,
            totalNet,
            totalCost,
            totalCost is { } cost ? countedNet - cost : null,
            totalCost is { } c && countedNet > 0
                ? (countedNet - c) / countedNet
                : null,
            days,
            grouped.Sum(l => l.AtCostNet));

        // Captures r and products from BuildAsync. It is called for both the current and the
        // previous period, so their keys match.
        IReadOnlyList<ProductSalesLine> Group(IReadOnlyList<ProductSalesLine> source)
        {
            // Per-product view passes the lines through unchanged.
            if (!r.ByCategory)
            {
                return source;
            }

            var list = new List<ProductSalesLine>();
            // Lines are keyed by their product's CategoryId. Lines with no product id, an unknown
            // product or an uncategorized product share the null key. A category's cost is summed
            // only when every line in it has one, so a single uncosted line makes the whole
            // category cost null.
            list.AddRange(source
                .GroupBy(l => l.ProductId is { } pid
                    && products.TryGetValue(pid, out var product)
                    ? product.CategoryId
                    : (Guid?)null)
                .Select(g => new ProductSalesLine(
                    g.Key,
                    g.Sum(l => l.Quantity),
                    g.Sum(l => l.Tickets),
                    g.Sum(l => l.Net),
                    g.All(l => l.Cost is not null)
                        ? g.Sum(l => l.Cost!.Value)
                        : null,
                    g.Sum(l => l.AtCostNet))));

            IReadOnlyList<ProductSalesLine> grouped = new ReportCollection<ProductSalesLine>(list);

            return grouped;
        }
    }

    /// <summary>
    /// Artículos con existencia y sin venta en el rango: los productos activos
    /// que rastrean stock y no son insumos, menos los vendidos, con su
    /// existencia (empresa o sucursal). Los productos sin existencia que se
    /// compraron en los últimos 30 días también aparecen.
    /// </summary>
    private async Task<SalesByProductResult> UnsoldAsync(
        SalesByProductRequest r,
        IReadOnlyList<ProductSalesLine> soldLines,
        Dictionary<Guid, Product> products,
        Dictionary<Guid, Category> categories,
        Dictionary<Guid, UnitOfMeasure> units,
        int days,
        CultureInfo culture,
        CancellationToken ct)
    {
        // A product counts as sold only under the same filter as the report, so a product sold
        // only by another cashier, shift or location still counts as unsold here.
        var sold = soldLines
            .Where(l => l.ProductId is not null)
            .Select(l => l.ProductId!.Value)
            .ToHashSet();

        // Candidates also honour the request's category filter, which the sales filter has already
        // applied to the sold lines.
        var candidates = products.Values
            .Where(p => p.Active
                && p.TracksStock
                && !p.IsSupply
                && !sold.Contains(p.Id)
                && (r.CategoryId is null || p.CategoryId == r.CategoryId))
            .ToList();

        var stock = await this.StockOfAsync(
            r, candidates.Select(p => p.Id).ToList(), ct);

        // «Comprado»: producto con un lote creado dentro de RecentPurchaseDays.
        var recentFrom = LocalDay.ToUtc(r.ToDay.Date.AddDays(1)).AddDays(
            -RecentPurchaseDays);
        // The window ends at the UTC start of the day after ToDay and reaches back
        // RecentPurchaseDays days. Every lot of the organization is loaded and then filtered in
        // memory.
        var recent = await this.lotRepo.GetAllAsync(r.OrganizationId, ct);
        var recentlyBought = recent
            .Where(l => l.CreatedAt >= recentFrom)
            .Select(l => l.ProductId)
            .ToHashSet();

        // A candidate is kept when its summed stock is positive or it had a recent lot. Products
        // without a stock entry count as zero.
        var list = candidates
            .Where(p => stock.GetValueOrDefault(p.Id) > 0
                || recentlyBought.Contains(p.Id))
            .Select(p => new SalesByProductRow(
                p.Id,
                p.Barcode ?? string.Empty,
                p.Name,
                CategoryName(p, categories),
                UnitName(p, units),
                0,
                0,
                0,
                0,
                null,
                null,
                null,
                null,
                null,
                null,
                false,
                stock.GetValueOrDefault(p.Id),
                null,
                false))
            .ToList();

        // Unsold results carry zero net and no cost, profit or margin totals.
        return new SalesByProductResult(
            Sort(list, r.SortBy, r.Descending, culture),
            0,
            null,
            null,
            null,
            days);
    }

    /// <summary>
    /// Skips the repository when there are no ids. Otherwise it sums per product at the request's
    /// location when one is set, or across the organization.
    /// </summary>
    private async Task<IReadOnlyDictionary<Guid, decimal>> StockOfAsync(
        SalesByProductRequest r, List<Guid> ids, CancellationToken ct)
        => ids.Count is 0
            ? new Dictionary<Guid, decimal>()
            : r.LocationId is { } loc
                ? await this.movements.SumQuantityByProductsInLocationAsync(
                    r.OrganizationId, ids, loc, ct)
                : await this.movements.SumQuantityByProductsAsync(
                    r.OrganizationId, ids, ct);

    private static ProductSalesFilter FilterFor(
        SalesByProductRequest r, DateTime from, DateTime to)
    {
        // LocalDay.RangeUtc turns the local-day bounds into UTC bounds. Shift, cashier, location
        // and category pass through unchanged.
        var (fromUtc, toUtc) = LocalDay.RangeUtc(from, to);

        return new ProductSalesFilter(
            OrganizationId: r.OrganizationId,
            FromUtc: fromUtc,
            ToUtc: toUtc,
            ShiftId: r.ShiftId,
            CashierId: r.CashierId,
            LocationId: r.LocationId,
            CategoryId: r.CategoryId);
    }

    /// <summary>
    /// Returns zero when the total is zero or negative, so it never divides by such a total.
    /// </summary>
    private static decimal Share(decimal net, decimal total)
        => total > 0 ? net / total : 0;

    /// <summary>
    /// Empty when the product has no category id or the id is not in the lookup. UnitName below
    /// does the same for units, using the abbreviation.
    /// </summary>
    private static string CategoryName(
        Product p, Dictionary<Guid, Category> categories)
        => p.CategoryId is { } cid && categories.TryGetValue(cid, out var c)
            ? c.Name
            : string.Empty;

    private static string UnitName(
        Product p, Dictionary<Guid, UnitOfMeasure> units)
        => p.UnitOfMeasureId is { } uid && units.TryGetValue(uid, out var u)
            ? u.Abbreviation
            : string.Empty;

    public static IReadOnlyList<SalesByProductRow> Sort(
        IEnumerable<SalesByProductRow> rows,
        string sortBy,
        bool descending,
        CultureInfo culture)
    {
        // Text keys compare with the report culture, ignoring case.
        var text = StringComparer.Create(culture, ignoreCase: true);

        // Rows with a null key go last in both directions, because false orders before true and
        // the direction applies only in the ThenBy.
        IOrderedEnumerable<SalesByProductRow> ByNumber(
            Func<SalesByProductRow, decimal?> key)
            => descending
                ? rows.OrderBy(x => key(x) is null).ThenByDescending(key)
                : rows.OrderBy(x => key(x) is null).ThenBy(key);

        IOrderedEnumerable<SalesByProductRow> ByText(
            Func<SalesByProductRow, string> key)
            => descending
                ? rows.OrderByDescending(key, text)
                : rows.OrderBy(key, text);

        // An unrecognized sortBy falls back to net. For change, new rows use decimal.MaxValue, so
        // they rank above any real change.
        var ordered = sortBy switch
        {
            "code" => ByText(x => x.Code),
            "name" => ByText(x => x.Name),
            "category" => ByText(x => x.Category),
            "unit" => ByText(x => x.Unit),
            "quantity" => ByNumber(x => x.Quantity),
            "tickets" => ByNumber(x => x.Tickets),
            "cost" => ByNumber(x => x.Cost),
            "profit" => ByNumber(x => x.Profit),
            "margin" => ByNumber(x => x.Margin),
            "change" => ByNumber(x => x.IsNew ? decimal.MaxValue : x.NetChange),

            _ => ByNumber(x => x.Net),
        };

        var list = new List<SalesByProductRow>();
        // Ties are broken by name and then by code, always ascending whatever the main direction.
        list.AddRange(ordered.ThenBy(x => x.Name, text).ThenBy(x => x.Code, text));

        return new ReportCollection<SalesByProductRow>(list);
    }
}
