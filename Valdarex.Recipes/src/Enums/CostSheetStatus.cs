/*
 * Sheet state; Published is 0, so an unset status reads as Published.
 */
namespace Valdarex.Recipes.Enums;

public enum CostSheetStatus
{
	Published,
	Draft
}
