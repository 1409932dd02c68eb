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
	Component
}
