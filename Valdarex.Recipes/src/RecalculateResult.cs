namespace Valdarex.Recipes;

/// <summary>
/// recipes.md — Alerta de precio → "Recalcular". Resultado de recalcular la lista de precios
/// después de que una cotización o un tipo de cambio quedan guardados.
/// </summary>
/// <param name="Updated">Productos a los que se recalculó y guardó el precio minorista final.</param>
/// <param name="Skipped">Productos sin costo del que derivar el precio (sin ficha de costo ni lote):
/// se muestran igual, pero su precio no se toca.</param>
public sealed record RecalculateResult(int Updated, int Skipped);
