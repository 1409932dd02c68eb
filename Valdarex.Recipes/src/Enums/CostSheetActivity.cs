/*
 * The activity a cost sheet belongs to: production or services.
 */
namespace Valdarex.Recipes.Enums;

public enum CostSheetActivity
{
	Production,
	Services
}
