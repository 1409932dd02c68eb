namespace Valdarex.POS;

/// <summary>
/// Filtro para la agregación post-venta (capa 5). Un rango de fechas y,
/// opcionalmente, ciertas dimensiones adicionales. Si una dimensión es null, no
/// se filtra por ella (e.g. CashierId nulo = todos los cajeros de la org).
/// </summary>
public sealed record ProductSalesFilter(
    Guid OrganizationId,
    DateTime FromUtc,
    DateTime ToUtc,
    Guid? ShiftId = null,
    Guid? CashierId = null,
    Guid? LocationId = null,
    Guid? CategoryId = null);

/// <summary>
/// Resultado del raw SQL de montos exactos: una fila por (ítem del ticket,
/// ticket) que cumple el filtro. La agregación definitiva por producto se hace
/// en el aggregator.
/// </summary>
public sealed record ProductSalesRaw(
    Guid? ProductId,
    decimal Rate,
    decimal Quantity,
    decimal Subtotal,
    int Tickets,
    bool AtCost = false);

/// <summary>
/// Ventas y líneas de costo para COGS, cruzadas después por producto.
/// </summary>
public sealed record ProductSalesData(
    IReadOnlyList<ProductSalesRaw> Sales,
    IReadOnlyList<ProductCostRaw> Costs);

/// <summary>
/// Costo de un lote consumido por una línea de venta de ProductSales.
/// Unidades vendidas × costo por unidad.
/// </summary>
public sealed record ProductCostRaw(
    Guid ProductId,
    decimal UnitCost,
    decimal Rate,
    decimal Quantity);

/// <summary>
/// Una fila computada por producto, in-memory (sin EF tracking).
/// Cost es null cuando el costo está incompleto;
/// el caller decide cómo presentarlo.
/// </summary>
public sealed record ProductSalesLine(
    Guid? ProductId,
    decimal Quantity,
    int Tickets,
    decimal Net,
    decimal? Cost,
    decimal AtCostNet = 0m)
{
    /// <summary>Parte de <see cref="Net"/> que genera margen (Net menos lo vendido al costo).</summary>
    public decimal MarginNet => Net - AtCostNet;

    /// <summary>Profit = MarginNet - Cost. Null si costo faltante.</summary>
    public decimal? Profit => Cost is { } c ? (MarginNet - c) : null;

    /// <summary>Margen = (MarginNet - Cost) / MarginNet. Null si costo faltante o margen ≤ 0.</summary>
    public decimal? Margin => Cost is { } c && MarginNet > 0 ? (MarginNet - c) / MarginNet : null;
}
