/*
 * Five wizard steps: basics, material, labor, expenses, then review.
 */
namespace Valdarex.Ui.Core.Views.CostSheets;

/// <summary>
/// The wizard's steps, in order.
/// </summary>
public enum CostSheetWizardStep
{
    Basics,
    Material,
    Labor,
    Expenses,
    Review,
}
