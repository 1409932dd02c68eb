/*
 * Turns stock lots and their movements into an inventory valuation report. Build nets movements
 * per lot, optionally for one location, and rolls the lots up per stocked product. It values each
 * product at cost through CostOf and at sale price, then groups the rows by category with
 * subtotals and overall totals. Sort later reorders rows inside each group through the private
 * Order helper and returns a new result without recomputing any total. Both entry points default
 * to a current-culture, case-insensitive comparer, so passing the same comparer to both keeps name
 * ordering consistent.
 */
using Valdarex.Catalog.Entities;
using Valdarex.Inventory.Entities;

namespace Valdarex.Ui.Core.Views.Reports;

/// <summary>
/// Compone las filas del informe "Valorización de inventario" a partir de los productos que llevan control
/// de inventario y de la existencia por lote. La existencia por lote es la suma de sus movimientos,
/// filtrados por ubicación si se indica una.
///
/// Existencia por producto = suma de las existencias de SUS lotes. El costo se valoriza al costo efectivo
/// de cada lote (FinalUnitCost × tasa aplicada) y el valor de venta al precio del producto. Las filas se
/// agrupan por categoría, con la categoría vacía al final.
/// </summary>
public static class InventoryValueReport
{
    /// <summary>
    /// Products whose net quantity is exactly zero get no row. A negative total keeps its row,
    /// flagged negative, with both cost and price valued at zero.
    /// </summary>
    public static InventoryValueResult Build(
        IEnumerable<Product> products,
        IEnumerable<Lot> lots,
        IEnumerable<LotMovement> movements,
        IReadOnlyDictionary<Guid, decimal> prices,
        Guid? locationId,
        string noCategoryLabel,
        IComparer<string>? comparer = null)
    {
        comparer ??= StringComparer.CurrentCultureIgnoreCase;

        var lotsByProduct = lots.GroupBy(l => l.ProductId).ToDictionary(g => g.Key, g => g.ToList());
        // A null locationId keeps every movement. Lots that have no kept movements later read as
        // quantity 0 through GetValueOrDefault.
        var quantityByLot = movements
            .Where(m => !locationId.HasValue || m.LocationId == locationId)
            .GroupBy(m => m.LotId)
            .ToDictionary(g => g.Key, g => g.Sum(m => m.Quantity));

        var rows = new List<InventoryValueRow>();
        foreach (var product in products.Where(p => p.HoldsStock))
        {
            // A product with no lots gets an empty list, so its quantity is 0 and it is skipped.
            var perLot = (lotsByProduct.GetValueOrDefault(product.Id) ?? [])
                .Select(l => (Lot: l, Qty: quantityByLot.GetValueOrDefault(l.Id)))
                .ToList();

            var quantity = perLot.Sum(x => x.Qty);
            if (quantity == 0)
                continue;

            var negative = quantity < 0;
            var costTotal = CostOf(perLot);
            // A product with no entry in prices is valued at 0; for example, quantity 3 at price
            // 10 gives 30.
            var priceTotal = negative ? 0 : quantity * prices.GetValueOrDefault(product.Id);

            // Sin costo: algún lote con existencia positiva tiene costo efectivo cero.
            var noCost = !negative && perLot.Any(x => x.Qty > 0 && x.Lot.FinalUnitCost * x.Lot.AppliedRate == 0);

            // A null or empty category name falls back to noCategoryLabel.
            rows.Add(new InventoryValueRow(
                product.Id,
                product.Barcode ?? string.Empty,
                product.Name,
                (product.Category?.Name is { Length: > 0 } cat) ? cat : noCategoryLabel,
                product.UnitOfMeasure?.Name ?? string.Empty,
                quantity,
                costTotal,
                priceTotal,
                noCost,
                negative));
        }

        // The noCategoryLabel group sorts after all others. A real category whose name equals that
        // label lands in the same group.
        var groups = rows
            .GroupBy(r => r.Category)
            .OrderBy(g => g.Key == noCategoryLabel ? 1 : 0)
            .ThenBy(g => g.Key, comparer)
            .Select(g =>
            {
                var ordered = g.OrderBy(r => r.Name, comparer).ToList();
                return new InventoryValueGroup(g.Key, ordered, ordered.Sum(r => r.CostValue), ordered.Sum(r => r.PriceValue));
            })
            .ToList();

        // Grand totals are sums of the group subtotals. The counts cover every row, whichever
        // group it is in.
        return new InventoryValueResult(
            groups,
            groups.Sum(g => g.Cost),
            groups.Sum(g => g.Price),
            rows.Count,
            rows.Count(r => r.Negative),
            rows.Count(r => r.NoCost));
    }

    static IReadOnlyList<InventoryValueRow> Order(
        IReadOnlyList<InventoryValueRow> rows,
        Func<InventoryValueRow, decimal>? number,
        bool descending,
        IComparer<string> comparer)
    {
        // With no numeric key, rows sort by name in the requested direction. With a key, ties on
        // the number are always broken by ascending name.
        IEnumerable<InventoryValueRow> ordered = number is null
            ? (descending ? rows.OrderByDescending(r => r.Name, comparer) : rows.OrderBy(r => r.Name, comparer))
            : (descending
                ? rows.OrderByDescending(number).ThenBy(r => r.Name, comparer)
                : rows.OrderBy(number).ThenBy(r => r.Name, comparer));
        return [.. ordered];
    }

    /// <summary>CostoTotal = ∑(Cantidad × FinalUnitCost × AppliedRate) sobre todos los lotes del producto.
    /// Cero si la existencia total no es positiva. Jamás negativo.</summary>
    public static decimal CostOf(IReadOnlyCollection<(Lot Lot, decimal Qty)> perLot)
    {
        // Example: lots of 5 at effective cost 4 and −2 at cost 6 net to 3 > 0, giving 20 − 12 =
        // 8. With 5 at cost 1 and −2 at cost 10 the sum is −15, which Math.Max clamps to 0.
        if (perLot.Sum(x => x.Qty) <= 0)
            return 0;
        return Math.Max(perLot.Sum(x => x.Qty * x.Lot.FinalUnitCost * x.Lot.AppliedRate), 0);
    }

    /// <summary>Reordena las filas dentro de cada categoría por la columna elegida:
    /// <paramref name="sortBy"/> puede ser "quantity", "cost", "price" o "margin"; cualquier otro
    /// valor ordena por nombre. Los empates se ordenan por nombre.
    /// Devuelve una copia sin tocar el original y sin volver a calcular nada.</summary>
    public static InventoryValueResult Sort(InventoryValueResult result, string sortBy, bool descending, IComparer<string>? comparer = null)
    {
        comparer ??= StringComparer.CurrentCultureIgnoreCase;
        // Keys match exactly and case-sensitively, so "Cost" sorts by name.
        Func<InventoryValueRow, decimal>? number = sortBy switch
        {
            "quantity" => r => r.Quantity,
            "cost" => r => r.CostValue,
            "price" => r => r.PriceValue,
            "margin" => r => r.Margin,
            // "name" u otra: null → orden por nombre.
            _ => null
        };
        // Group subtotals, grand totals and counts are carried over as they are, because only row
        // order changes.
        return result with { Groups = [.. result.Groups.Select(g => g with { Rows = Order(g.Rows, number, descending, comparer) })] };
    }
}
