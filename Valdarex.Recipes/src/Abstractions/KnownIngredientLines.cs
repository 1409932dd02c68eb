namespace Valdarex.Recipes.Abstractions;

using Valdarex.Recipes.Entities;

// Padrón de insumos: las líneas de TODAS las fichas publicadas vigentes (fuente de
// verdad en minúsculas).
public sealed record KnownIngredientLines(
	IReadOnlyList<CostSheetLine> Lines,
	IReadOnlyDictionary<Guid, string> SheetNames)
{
	public static readonly KnownIngredientLines Empty = new
	(
		Array.Empty<CostSheetLine>(),
		new Dictionary<Guid, string>()
	);
}
