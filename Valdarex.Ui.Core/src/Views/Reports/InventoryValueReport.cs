/*
 * Result shapes for a stock valuation report. Each row is one presentation with its quantity and
 * its value at cost and at price, and rows are grouped by category with group totals. The overall
 * result adds grand totals and counts of products, negative-stock products and products without a
 * cost. Margins are computed each time they are read and are never stored.
 */
using Valdarex.Catalog.Entities;
using Valdarex.Inventory.Entities;

namespace Valdarex.Ui.Core.Views.Reports;

/// <summary>
/// Fila del reporte "Valor del inventario": una presentación con lo que le
/// queda en mano y lo que vale.
/// </summary>
public sealed record InventoryValueRow(
    Guid ProductId,
    string Code,
    string Name,
    string Category,
    string Unit,
    decimal Quantity,
    decimal CostValue,
    decimal PriceValue,
    bool NoCost,
    bool Negative)
{
    /// <summary>Margen potencial del stock = valor a precio − valor a costo.</summary>
    public decimal Margin => PriceValue - CostValue;
}

/// <summary>Un grupo del reporte (una categoría) con sus filas y sus totales.</summary>
public sealed record InventoryValueGroup(
    string Category,
    IReadOnlyList<InventoryValueRow> Rows,
    decimal Cost,
    decimal Price);

/// <summary>Resultado completo del reporte: grupos y totales generales.</summary>
public sealed record InventoryValueResult(
    IReadOnlyList<InventoryValueGroup> Groups,
    decimal Cost,
    decimal Price,
    int Products,
    int NegativeProducts,
    int NoCostProducts)
{
    /// <summary>
    /// This can be negative when the price value is below the cost value.
    /// </summary>
    public decimal Margin => Price - Cost;

    /// <summary>Margen como fracción del valor a precio; null si no hay stock valuado.</summary>
    public decimal? MarginPercent => Price > 0 ? Margin / Price : null;

    /// <summary>
    /// Rows come out in group order, and each read enumerates the groups again.
    /// </summary>
    public IEnumerable<InventoryValueRow> AllRows => Groups.SelectMany(g => g.Rows);
}
