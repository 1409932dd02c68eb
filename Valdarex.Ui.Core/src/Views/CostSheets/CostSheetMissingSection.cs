/*
 * Where a cost-sheet gap sits: recipe, labor, expenses, or the sheet itself.
 */
namespace Valdarex.Ui.Core.Views.CostSheets;

public enum CostSheetMissingSection
{
    Recipe,
    Labor,
    Expenses,
    Sheet
}
