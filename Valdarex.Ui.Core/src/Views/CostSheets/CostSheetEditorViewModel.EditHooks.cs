/*
 * The cost-sheet editor's property-change hooks: they react to edits such as the product pick,
 * the sheet kind, the not-applicable flags, the signers, and the tab or panel state. Per-user tab
 * and panel choices sit in static dictionaries keyed by the session user id, so they outlive a
 * single editor instance. Several hooks skip work while IsLoading is set, so populating a stored
 * sheet does not count as a user edit.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdarex.Recipes.Enums;
using Valdarex.Ui.Core.Controls;
using Valdarex.Ui.Core.Services;

namespace Valdarex.Ui.Core.Views.CostSheets;

/// <summary>
/// CostSheetEditor ViewModel with dynamic headers support.
/// </summary>
public partial class CostSheetEditorViewModel
	: ObservableObject, ICostSheetRowHost, IDisposable, ICostSheetLineEditorSource
	
{

  partial void OnSelectedProductChanged(CostSheetProductOption? value)
  {
    // Keeps the product id in step with the picker; a null selection clears the id and shows the
    // localized unassigned label instead of a name.
    _productId = value?.Id;
    var previousProductName = ProductName;
    ProductName = value?.Name ?? _loc.Get("Str_CostSheets_Unassigned");
    OnPropertyChanged(nameof(HasProduct));

    // On a user pick the sheet name follows the product while it is blank or still the previous
    // product's name: "Bread" then "Cake" gives "Cake", but a typed name of "Rolls" stays.
    if (!IsLoading && value?.Id is not null
        && (string.IsNullOrWhiteSpace(Name) || Name == previousProductName))
    {
      Name = value.Name;
    }

    // Follow-up work for the pick runs through Track rather than inside the setter, and is skipped
    // during loading so restoring the stored product does not trigger it.
    if (!IsLoading)
    {
      Track(OnProductPickedAsync());
    }
  }

  partial void OnAdjustedUnitPriceInputChanged(string value)
  {
    // The suggestion button's state depends on the adjusted price, so both the computed property
    // and the command's CanExecute are raised on every change.
    OnPropertyChanged(nameof(CanUseSuggestion));
    UseSuggestedPriceCommand.NotifyCanExecuteChanged();
  }

  partial void OnIsArchivedChanged(bool value)
  {
    // Restore availability goes through CanRestore, so the command is re-queried whenever the
    // archived state flips.
    RestoreCommand.NotifyCanExecuteChanged();
  }

  /// <summary>
  /// All five not-applicable flags share one handler, whether they are set from the UI or by
  /// ClearNotApplicable.
  /// </summary>
  partial void OnLaborNotApplicableChanged(bool value) => NotApplicableEdited();

  partial void OnExpensesNotApplicableChanged(bool value) => NotApplicableEdited();

  partial void OnFuelNotApplicableChanged(bool value) => NotApplicableEdited();

  partial void OnEnergyNotApplicableChanged(bool value) => NotApplicableEdited();

  partial void OnWaterNotApplicableChanged(bool value) => NotApplicableEdited();

  partial void OnKindChanged(CostSheetKind value)
  {
    // Switching to a complement while on the Sheet or Expenses tab moves the user to Material;
    // other tabs, such as Salary, are left as they are.
    if (value == CostSheetKind.Complement
        && (CurrentTab == CostSheetTab.Sheet || CurrentTab == CostSheetTab.Expenses))
    {
      CurrentTab = CostSheetTab.Material;
      return;
    }

    // An expenses sheet always lands on the Expenses tab, whatever tab was open.
    if (value is not (CostSheetKind.Product or CostSheetKind.Complement))
    {
      CurrentTab = CostSheetTab.Expenses;
    }
  }

  partial void OnNewMaterialChanged(CostSheetMaterialOption? value)
  {
    // A cleared picker or an assignment made during loading is ignored, so only a real user pick
    // adds a material row.
    if (value is null || IsLoading)
    {
      return;
    }

    Track(AddMaterialRowAsync(value));
  }

  partial void OnHasSystemUpdatesChanged(bool value)
  {
    UpdateFromSystemCommand.NotifyCanExecuteChanged();
  }

  partial void OnCurrentTabChanged(CostSheetTab value)
  {
    // The four tab flags are derived from CurrentTab and have no setters of their own, so their
    // changes must be raised here.
    OnPropertyChanged(nameof(IsSheetTab));
    OnPropertyChanged(nameof(IsMaterialTab));
    OnPropertyChanged(nameof(IsSalaryTab));
    OnPropertyChanged(nameof(IsExpensesTab));

    // Guid.Empty means no signed-in user, and nothing is remembered then; otherwise the last tab
    // is stored per user and shared across editor instances.
    if (_session.UserId != Guid.Empty)
    {
      LastTabByUser[_session.UserId] = value;
    }
  }

  partial void OnIsGeneralDataFoldedChanged(bool value)
  {
    // Folds marked as temporary are not stored, so only a user's own choice becomes the preference
    // restored next time.
    if (_session.UserId != Guid.Empty && !_foldIsTemporary)
    {
      GeneralDataFoldedByUser[_session.UserId] = value;
    }
  }

  partial void OnMissingExpandedChanged(bool value)
  {
    // The toggle caption is derived from MissingExpanded, so it is refreshed before the per-user
    // choice is stored.
    OnPropertyChanged(nameof(MissingToggleText));

    if (_session.UserId != Guid.Empty)
    {
      MissingExpandedByUser[_session.UserId] = value;
    }
  }

  partial void OnSelectedPreparedByChanged(SigningUser? value) => SignerEdited();

  partial void OnSelectedApprovedByChanged(SigningUser? value) => SignerEdited();
}
