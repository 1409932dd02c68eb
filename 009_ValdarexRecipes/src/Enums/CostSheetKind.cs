namespace Valdarex.Recipes.Enums;

using Valdarex.Recipes;
using Valdarex.Recipes.Abstractions;
using Valdarex.Recipes.ValueObjects;

public enum CostSheetKind
{
	Product,
	Complement
}
