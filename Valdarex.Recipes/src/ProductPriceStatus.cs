namespace Valdarex.Recipes;

/// <summary>
/// recipes.md — Alerta de precio. Estado costo ↔ precio de un producto, para el estado colapsado
/// de la columna Costo/Precio de su tabla. <see cref="Differs"/> alimenta el punto de alerta.
/// </summary>
/// <param name="Stored">Precio minorista final actual del producto.</param>
/// <param name="Calculated">Precio que corresponde a su costo actual; null si no hay costo al que
/// referenciarlo (sin ficha ni lote).</param>
/// <param name="SourceCurrencyId">Moneda del último lote, si alguna vez hubo. null en un
/// producto que nunca se compró ni se cargó a mano.</param>
/// <param name="SourceAmount">Precio de compra de ese lote, en su propia moneda; null en el mismo
/// caso.</param>
public sealed record ProductPriceStatus(
    Guid ProductId, decimal Stored, decimal? Calculated, Guid? SourceCurrencyId, decimal? SourceAmount)
{
    /// <summary>
    /// recipes.md — Alerta de precio. Hay diferencia solo si el precio actual no coincide con el
    /// que corresponde recalcular. Sin <see cref="Calculated"/> no hay nada contra qué comparar.
    /// </summary>
    public bool Differs => Calculated is { } calculated && calculated != Stored;
}
