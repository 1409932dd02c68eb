/*
 * What a line editor needs from the sheet it edits. It gives option lists to bind to and async
 * actions that fill a working CostSheetLineRow from a chosen material or expense base. It also
 * offers a unit-cost preview, creating materials and job positions, and Track for handing the
 * sheet a task.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Valdarex.Catalog.Entities;
using Valdarex.Recipes.Entities;

namespace Valdarex.Ui.Core.Views.CostSheets;

/// <summary>What a cost-sheet line editor needs from the sheet it edits.</summary>
public interface ICostSheetLineEditorSource
{
    ObservableCollection<Currency> Currencies { get; }

    ObservableCollection<UnitOfMeasure> Units { get; }

    ObservableCollection<JobPosition> Positions { get; }

    ObservableCollection<ExpenseRowOption> ExpenseRowOptions { get; }

    /// <summary>
    /// Materials and ExpenseBases share the CostSheetMaterialOption type, so one option type serves
    /// both pickers.
    /// </summary>
    ObservableCollection<CostSheetMaterialOption> Materials { get; }

    ObservableCollection<CostSheetMaterialOption> ExpenseBases { get; }

    bool CanAddCommonExpenses { get; }

    Task<string?> ApplyExpenseBaseAsync(CostSheetLineRow working, CostSheetMaterialOption option);

    IngredientSuggestion? SuggestIngredient(string description);

    JobPositionFormViewModel PositionForm { get; }

    /// <summary>
    /// Unlike ApplyExpenseBaseAsync, this returns no text; asPurchase defaults to false.
    /// </summary>
    Task ApplyMaterialAsync(CostSheetLineRow working, CostSheetMaterialOption material, bool asPurchase = false);

    Task<bool> PrefillVariableContentAsync(CostSheetLineRow working);

    void Track(Task task);

    void RequestOpenBase(Guid sheetId);

    Task<string> PreviewUnitCostAsync(CostSheetLineRow working);

    Task<CostSheetMaterialOption> CreateMaterialAsync(string name);

    void BeginPositionEdit(CostSheetLineRow target, string? prefill, bool editing);
}
