namespace Valdarex.Recipes;

using Valdarex.Recipes.Enums;

public interface IProductCostResolver
{
	// Costo de un producto en la moneda base (mayorista de venta con margen de la
	// fórmula); null si el producto no tiene ficha publicada.
	Task<decimal?> ResolveAsync(
		Guid organizationId,
		Guid productId,
		CostMarginFormula formula,
		CancellationToken ct = default);

	// Costo de reposición público estimado desde los lotes vigentes de stock
	// (promedio ponderado del costo promedio en la moneda base). Null si no hay
	// lotes con stock.
	Task<decimal?> ResolveFromLotAsync(
		Guid organizationId,
		Guid productId,
		CancellationToken ct = default);

	// El mismo costo estimado, pero en la moneda de el/los lote/s (la de costeo,
	// con TC del DÍA — igual que Parámetros y Productos): para markupear en esa
	// moneda y recién al precio de venta pasar a Gs. El ponderado se hace en la
	// moneda base porque cada lote tiene distinto TC. Null si no hay lotes.
	Task<(decimal Amount, Guid CurrencyId)?> ResolveFromLotInLotCurrencyAsync(
		Guid organizationId,
		Guid productId,
		CancellationToken ct = default);

	Task<IReadOnlyDictionary<Guid, decimal>> ResolveManyAsync(
		Guid organizationId,
		IReadOnlyList<Guid> productIds,
		CostMarginFormula formula,
		CancellationToken ct = default);

	// Cadena completa del costo efectivo (insumo del costeo): última compra desde
	// el lote + costo a mano de la ficha publicada.
	Task<ProductCostBreakdown?> ResolveBreakdownAsync(
		Guid organizationId,
		Guid productId,
		CostMarginFormula formula,
		CancellationToken ct = default);
}
