/*
 * Origin of a cost sheet line: manual, purchase, expense or position.
 */
namespace Valdarex.Recipes.Enums;

public enum CostSheetLineSource
{
	Manual,
	Purchase,
	Expense,
	Position
}
