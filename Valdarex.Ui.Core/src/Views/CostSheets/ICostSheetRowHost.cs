/*
 * Callbacks a cost-sheet row makes on its sheet: edits, removal, reset, positions, a chosen
 * official row that may be null, and opening the row or its base. IsEditable tells the row whether
 * editing is allowed.
 */
using Valdarex.Recipes.Enums;

namespace Valdarex.Ui.Core.Views.CostSheets;

/// <summary>What a cost-sheet row asks of the sheet holding it.</summary>
public interface ICostSheetRowHost
{
    void RowEdited(CostSheetLineRow row);

    void RemoveRow(CostSheetLineRow row);

    void ResetRow(CostSheetLineRow row);

    void CreatePosition(CostSheetLineRow row, string? prefill);

    void EditPosition(CostSheetLineRow row);

    void RowChosen(CostSheetLineRow row, OfficialRow? choice);

    void OpenRow(CostSheetLineRow row);

    void OpenBase(CostSheetLineRow row);

    bool IsEditable { get; }
}
