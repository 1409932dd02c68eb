namespace Valdarex.Recipes.Enums;

using Valdarex.Recipes;
using Valdarex.Recipes.Abstractions;
using Valdarex.Recipes.ValueObjects;

public enum CostSheetKind
{
	Product,
	Complement,

	// Another name callers use for the same stored value.
	Normal = Product
}
