using System;
using System.Globalization;

namespace Valdarex.Ui.Core.Views.Reports;

#region  MODELOS — Entrada / Fila

/// <summary>
/// Configuración de la tabla que llega desde la UI.
/// </summary>
/// <param name="ByCategory">
/// Añade sub-fila de categoría bajo cada producto.
/// </param>
/// <param name="WithCost">
/// Incluir coste, beneficio y margen (el coste es el precio de compra, dato confidencial).
/// </param>
/// <param name="Compare">Añadir comparación contra un período previo.</param>
/// <param name="Unsold">Incluir los productos sin venta en el rango.</param>
/// <param name="SortBy">Columna de orden.</param>
public sealed record SalesByProductRequest(
    Guid OrganizationId,
    DateTime FromDay, DateTime ToDay,
    Guid? ShiftId = null, Guid? CashierId = null,
    Guid? LocationId = null, Guid? CategoryId = null,
    bool ByCategory = false, bool WithCost = false, bool Compare = false, bool Unsold = false,
    string SortBy = "net", bool Descending = true,
    CultureInfo? Culture = null);

/// <summary>
/// Fila agregada por producto.
/// </summary>
/// <remarks>
/// <c>QuantityChange</c>/<c>NetChange</c> son NULL salvo que se pidiera comparar.
/// <c>Cost</c>, <c>Profit</c> y <c>Margin</c> son NULL salvo que se pidiera el coste.
/// <c>Stock</c> y <c>CoverageDays</c> pueden ser NULL.
/// </remarks>
public sealed record SalesByProductRow(
    Guid? Key, string Code, string Name, string? Category, string Unit,
    decimal Quantity, int Tickets, decimal Net, decimal Share,
    decimal? Cost, decimal? Profit, decimal? Margin,
    decimal? PreviousNet, decimal? NetChange, decimal? QuantityChange, bool IsNew,
    decimal? Stock, decimal? CoverageDays, bool IsFreeLines);

#endregion
