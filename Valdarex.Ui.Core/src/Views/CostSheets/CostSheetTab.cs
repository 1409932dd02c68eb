/*
 * The cost-sheet screen's four tabs, with the sheet first.
 */
namespace Valdarex.Ui.Core.Views.CostSheets;

public enum CostSheetTab
{
    Sheet,
    Material,
    Salary,
    Expenses
}
