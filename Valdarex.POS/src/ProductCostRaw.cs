/*
 * One cost row for a product, weighted as Quantity × UnitCost × Rate when combined.
 */
namespace Valdarex.POS;

public sealed record ProductCostRaw(
	Guid ProductId,
	decimal UnitCost,
	decimal Rate,
	decimal Quantity );
