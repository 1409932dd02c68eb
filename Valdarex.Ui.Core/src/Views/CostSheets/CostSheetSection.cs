/*
 * The three sections cost-sheet lines are grouped into: recipe, labor and expense.
 */
namespace Valdarex.Ui.Core.Views.CostSheets;

public enum CostSheetSection
{
    Recipe,
    Labor,
    Expense
}
