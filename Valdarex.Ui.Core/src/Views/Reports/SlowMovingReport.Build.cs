/*
 * Flags stocked products that did not sell, or whose stock would take longer than a threshold to
 * sell, and totals them by class. Stock and cost come from the inventory valorization. Sales come
 * from Sell and Return movements. Rows are built once and then ordered by the shared Sort method.
 */
using Valdarex.Catalog.Entities;
using Valdarex.Inventory.Entities;
using Valdarex.Inventory.Enums;

namespace Valdarex.Ui.Core.Views.Reports;

/// <summary>Slow-moving / dead-stock analysis, built on the inventory valorization so the
/// two reports reconcile to the peso.</summary>
public static class SlowMovingReport
{
    public const int DefaultThresholdDays = 60;
    public const int DefaultAnalysisDays = 90;

    public static SlowMovingResult Build(
        IEnumerable<Product> products,
        IEnumerable<Lot> lots,
        IEnumerable<LotMovement> movements,
        DateTime fromUtc,
        DateTime toUtc,
        int days,
        int thresholdDays,
        Guid? locationId,
        TimeZoneInfo zone,
        bool orderByValue,
        IComparer<string>? comparer = null)
    {
        comparer ??= StringComparer.CurrentCultureIgnoreCase;
        var lotList = lots.ToList();
        var moveList = movements.ToList();

        // Stock "as of now" for EVERY active product, straight from the valorization engine —
        // so stock and cost reconcile to the peso with the other inventory reports.
        var valuation = InventoryValueReport.Build(
            products, lotList, moveList, new Dictionary<Guid, decimal>(),
            locationId, string.Empty, comparer);

        // A lot id that appears twice makes ToDictionary throw.
        var productOfLot = lotList.ToDictionary(l => l.Id, l => l.ProductId);

        // Movements for lots not in the list are dropped here, so the later productOfLot lookups
        // cannot miss.
        var inLocation = moveList.Where(m =>
            (!locationId.HasValue || m.LocationId == locationId.Value) &&
            productOfLot.ContainsKey(m.LotId)).ToList();

        // Sold = stock that left by sale — Sale/Cancellation only, never Transfer
        // (a 500-unit branch move must not read as "sold") and never Entries.
        var soldByProduct = inLocation
            .Where(m => (m.Type == LotMovementType.Sale ||
                         m.Type == LotMovementType.Cancellation)
                        && m.CreatedAt >= fromUtc && m.CreatedAt <= toUtc)
            .GroupBy(m => productOfLot[m.LotId])
            .ToDictionary(g => g.Key, g => (decimal)-g.Sum(m => m.Quantity));

        // The last sale ignores the date window and Cancellation rows, so it can fall before fromUtc.
        var lastSale = inLocation
            .Where(m => m.Type == LotMovementType.Sale)
            .GroupBy(m => productOfLot[m.LotId])
            .ToDictionary(g => g.Key, g => g.Max(m => m.CreatedAt));

        var rows = new List<SlowMovingRow>();
        // Clamping to at least one day keeps the rate division from failing when days is zero or
        // negative.
        int d = Math.Max(1, days);

        // Only valorization rows with stock on hand are analysed; their CostValue is the
        // same "current stock" value the valorization report shows.
        foreach (var v in valuation.AllRows.Where(r => r.Quantity > 0))
        {
            // The sum was negated and is clamped here, so returns that outweigh sales count as no
            // sales.
            decimal sold = Math.Max(soldByProduct.GetValueOrDefault(v.ProductId), 0m);
            decimal rate = sold / d;
            // Coverage is stock divided by the daily rate. For example, 120 on hand with 30 sold
            // over 90 days gives a rate of about 0.333 and a coverage of 360 days.
            decimal? coverage = sold > 0 ? v.Quantity / rate : null;

            // With no sales, the row is NoMovement. With coverage above the threshold (360 > 60),
            // it is Slow. Otherwise the product is moving normally and is skipped.
            SlowMovingClass? cls =
                sold <= 0 ? SlowMovingClass.NoMovement :
                coverage > thresholdDays ? SlowMovingClass.Slow : null;

            if (cls is null) continue;

            rows.Add(new SlowMovingRow(v.ProductId, v.Code, v.Name, v.Category, v.Unit,
                v.Quantity, sold, rate, coverage,
                lastSale.TryGetValue(v.ProductId, out var last)
                    ? TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(last, DateTimeKind.Utc), zone).Date
                    : (DateTime?)null,
                v.CostValue, cls.Value));
        }

        // Descending coverage puts NoMovement rows last, because Sort reads their missing coverage
        // as -1.
        var resultRows = Sort(rows, orderByValue ? "value" : "coverage", true, comparer);

        // The totals are the count and cost sum for each class, taken from the rows already
        // filtered above.
        return new SlowMovingResult(
            resultRows,
            resultRows.Count(r => r.Class == SlowMovingClass.NoMovement),
            resultRows.Where(r => r.Class == SlowMovingClass.NoMovement).Sum(r => r.CostValue),
            resultRows.Count(r => r.Class == SlowMovingClass.Slow),
            resultRows.Where(r => r.Class == SlowMovingClass.Slow).Sum(r => r.CostValue));
    }

    public static IReadOnlyList<SlowMovingRow> Sort(IEnumerable<SlowMovingRow> rows, string sortBy, bool descending,
        IComparer<string>? comparer = null)
    {
        comparer ??= StringComparer.CurrentCultureIgnoreCase;
        IOrderedEnumerable<SlowMovingRow> ByNumber(Func<SlowMovingRow, decimal> key) =>
            descending ? rows.OrderByDescending(key) : rows.OrderBy(key);

        // An unknown sortBy falls back to sorting by name. For lastSale, rows without a sale come
        // last in both directions.
        var ordered = sortBy switch
        {
            "value" => ByNumber(r => r.CostValue).ThenByDescending(r => r.CoverageDays ?? -1m),
            "coverage" => ByNumber(r => r.CoverageDays ?? -1m),
            "stock" => ByNumber(r => r.Stock),
            "sold" => ByNumber(r => r.Sold),
            "lastSale" => descending
                ? rows.OrderBy(r => r.LastSale is null).ThenByDescending(r => r.LastSale)
                : rows.OrderBy(r => r.LastSale is null).ThenBy(r => r.LastSale),
            _ => descending ? rows.OrderByDescending(r => r.Name, comparer) : rows.OrderBy(r => r.Name, comparer)
        };

        var list = new List<SlowMovingRow>();
        // Name is the final tie-breaker for every key, so equal values keep a stable alphabetical
        // order.
        list.AddRange(ordered.ThenBy(r => r.Name, comparer));
        return list.AsReadOnly();
    }
}

/// <summary>The "Estado" filter choices as a real type (replaces the parses of a localized
/// control's free text — the Français "Toutes" trap).</summary>
public sealed record SlowClassChoice(SlowMovingFilter Value, string Label);
