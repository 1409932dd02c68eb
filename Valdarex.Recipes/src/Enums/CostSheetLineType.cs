/*
 * Kinds of cost sheet line. The aliases at the end reuse the numeric values of earlier members, so
 * for example Input equals Ingredient and Sundry equals Other.
 */
namespace Valdarex.Recipes.Enums;

using Valdarex.Recipes;
using Valdarex.Recipes.Abstractions;
using Valdarex.Recipes.ValueObjects;

public enum CostSheetLineType
{
	Ingredient,
	Labor,
	Utility,
	Other,
	Purchase,
	Transport,
	Rent,
	Fuel,
	Energy,
	Water,
	Financial,
	Tax,
	Administration,
	ProductionIndirect,
	DistributionSale,
	Component,

	// Other names callers use for the same stored values.
	Material = Ingredient,
	Input = Ingredient,
	Container = Purchase,
	PurchaseCost = Purchase,
	HrLabor = Labor,
	Sundry = Other
}
