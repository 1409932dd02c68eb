/*
 * Backs the cost-sheet editor screen: property-change hooks react to edits such as product pick,
 * sheet kind, not-applicable flags, signers, and tab or panel state, while relay commands carry
 * out sheet actions through the service. Save, publish, restore, update-from-system and the
 * inventory price refresh share one path: send an edit DTO built from the current state, take the
 * returned sheet as Loaded, dispose and replace the line collection, regenerate headers, reload
 * the material, expenses and purchases tabs, rebuild the view, then clear IsDirty and show
 * success; any exception goes to the error display instead. Per-user tab and panel choices sit in
 * static dictionaries keyed by the session user id, so they outlive a single editor instance.
 * Several hooks skip work while IsLoading is set, so populating a stored sheet does not count as a
 * user edit.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdarex.Auth.Enums;
using Valdarex.Catalog.Dtos.Products;
using Valdarex.Inventory.Dtos;
using Valdarex.Purchasing.Dtos;
using Valdarex.Recipes.Dtos;
using Valdarex.Recipes.Enums;
using Valdarex.Ui.Core.Controls;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.ViewModels;

namespace Valdarex.Ui.Core.Views.CostSheets;

/// <summary>
/// CostSheetEditor ViewModel with dynamic headers support.
/// </summary>
public partial class CostSheetEditorViewModel
	: ObservableObject, ICostSheetRowHost, IDisposable, ICostSheetLineEditorSource
	
{
  /// <summary>
  /// Parameter inputs whose change triggers a recalculation.
  /// </summary>
  private static readonly HashSet<string> ParametersThatRecalculate = new()
  {
    "VacationPercentInput",
    "ProductionOverheadPercentInput",
    "AdminOverheadPercentInput",
    "DistributionOverheadPercentInput",
    "OverheadSalarySharePercentInput",
    "PayrollTaxPercentInput",
    "SalesTaxPercentInput",
    "AdjustedUnitPriceInput",
  };

  /// <summary>
  /// Last active tab per signed-in user.
  /// </summary>
  private static readonly ConcurrentDictionary<Guid, CostSheetTab> LastTabByUser = new();

  /// <summary>
  /// Folded state of the general-data header per signed-in user.
  /// </summary>
  private static readonly ConcurrentDictionary<Guid, bool> GeneralDataFoldedByUser = new();

  /// <summary>
  /// Expanded state of the missing-fields list per signed-in user.
  /// </summary>
  private static readonly ConcurrentDictionary<Guid, bool> MissingExpandedByUser = new();

  partial void OnSelectedProductChanged(CostSheetProductOption? value)
  {
    // Keeps the product id in step with the picker; a null selection clears the id and shows the
    // localized unassigned label instead of a name.
    _productId = value?.Id;
    ProductName = value?.Name ?? _loc.Get("Str_CostSheets_Unassigned");
    OnPropertyChanged(nameof(HasProduct));

    // The sheet name is filled from the product only on a user pick while the name is still blank,
    // so an existing name is never overwritten: a blank name plus a pick of "Bread" gives "Bread",
    // but a name of "Rolls" stays.
    if (!IsLoading && value?.Id is not null && string.IsNullOrWhiteSpace(Name))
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
    // Switching to a Material sheet while on the Sheet or Expenses tab moves the user to Material;
    // other tabs, such as Salary, are left as they are.
    if (value == CostSheetKind.Material
        && (CurrentTab == CostSheetTab.Sheet || CurrentTab == CostSheetTab.Expenses))
    {
      CurrentTab = CostSheetTab.Material;
      return;
    }

    // A Service sheet always lands on the Expenses tab, whatever tab was open.
    if (value == CostSheetKind.Service)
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

  /// <summary>
  /// Executes the extract expenses command.
  /// </summary>
  [RelayCommand(CanExecute = nameof(CanExtractExpenses))]
  private async Task ExtractExpenses()
  {
    // Returns without opening a dialog when the manual-expense block cannot offer one; a null id
    // from the dialog means the user cancelled, and nothing moves.
    if (!ManualExpenses.CanOpenMoveDialog)
    {
      return;
    }

    var targetId = await ManualExpenses.OpenMoveDialogAsync();
    if (targetId.HasValue)
    {
      await ExpensesTab.MoveAsync(targetId.Value);
    }
  }

  /// <summary>
  /// Executes the update base command.
  /// </summary>
   [RelayCommand(CanExecute = nameof(IsEditable))]
  private void UpdateBase(CostSheetLineRow? row)
  {
    // A missing command parameter, a sub-component or an additional-cost row is ignored; only
    // top-level material rows get a base quantity.
    if (row is null || row.IsSubComponent || row.IsAdditionalCost)
    {
      return;
    }

    // The row's current quantity becomes its base, and the sheet is then marked edited.
    ApplyBaseQuantity(row, row.Quantity);
    NotifyDocumentEdited();
  }

  /// <summary>
  /// Executes the update all bases command.
  /// </summary>
   [RelayCommand(CanExecute = nameof(IsEditable))]
  private void UpdateAllBases()
  {
    // Uses the same filter as UpdateBase but raises only one edit notification after all rows are
    // done, rather than one per row.
    foreach (var row in Material.MaterialRows.Where(r =>
      !r.IsSubComponent && !r.IsAdditionalCost))
    {
      ApplyBaseQuantity(row, row.Quantity);
    }

    NotifyDocumentEdited();
  }

  /// <summary>
  /// Executes the add purchase cost line command.
  /// </summary>
  [RelayCommand(CanExecute = nameof(CanAddPurchaseCost))]
  private async Task AddPurchaseCostLine()
  {
    var lines = await PurchaseCostEntry.CaptureLinesAsync();
    // An empty capture adds nothing, so no empty product row is ever created.
    if (lines.Count == 0)
    {
      return;
    }

    var productRow = Material.AddProductRow();
    foreach (var line in lines)
    {
      productRow.PurchaseCostLines.Add(line);
    }

    // The row cost is the computed total of the captured lines, so lines of 3.00 and 4.50 give a
    // cost of 7.50.
    productRow.Cost = productRow.PurchaseCostLines.ComputedTotal;
    NotifyDocumentEdited();
  }

  /// <summary>
  /// Uses the current weighted-average cost of inventory raw materials (stock value÷on
  /// hand over qty-on-hand>0) as each material's unit cost, labelled VALUATION (carried
  /// cost from existing stock). Saves the draft WITHOUT publishing, mirroring SaveCommand's
  /// success contract (dirty reset + success toast).
  /// </summary>
  [RelayCommand(CanExecute = nameof(IsEditable))]
  private async Task UpdatePricesFromPurchases()
  {
    try
    {
      // The service recalculates prices from inventory and saves in one call, and the returned
      // sheet replaces the local state.
      var outcome = await _service.UpdatePricesFromInventoryMaterialsAsync(BuildEditDto());

      Loaded = outcome.Sheet;
      IsPublished = outcome.Sheet.IsPublished;
      // The previous line collection is disposed before its replacement, and headers are
      // regenerated before the tabs reload against the new sheet.
      _lines?.Dispose();
      _lines = new NotifyingItems<CostSheetLineDto>();
      GenerateHeaders();
      // Each tab load is awaited in turn, so RebuildEditorView sees the freshly loaded rows.
      await MaterialTab.LoadAsync();
      await ExpensesTab.LoadAsync();
      await PurchasesTab.LoadAsync();
      RebuildEditorView();

      IsDirty = false;
      _loading.ShowSaveSuccess();
    }
    catch (Exception ex)
    {
      // If the service call itself throws, Loaded and IsDirty are untouched, so the user's edits
      // remain in the editor.
      _loading.ShowError(ex);
    }
  }

  /// <summary>
  /// Executes the save command asynchronously.
  /// Persists the sheet (preserving publication status).
  /// </summary>
   [RelayCommand(CanExecute = nameof(IsEditable))]
  private async Task Save()
  {
    try
    {
      // Once the sheet has anchored its own unit price, every save first copies the current
      // suggestion into the adjusted price; if no suggestion exists, a message is shown and
      // nothing is sent.
      if (UseSheetUnitPriceOverrideFlag)
      {
        if (!CanUseSuggestion)
        {
          _loading.ShowMessage(_loc.Get("Str_CostSheets_BreakdownMissingPrice"));
          return;
        }

        AdjustedUnitPriceInput = SuggestedUnitPrice!;
      }

      var dto = BuildEditDto();
      // The DTO is built after the adjusted price is rewritten, so the saved sheet carries the
      // refreshed price.
      var sheet = await _service.UpdateAsync(dto);

      Loaded = sheet;
      IsPublished = sheet.IsPublished;
      _lines?.Dispose();
      _lines = new NotifyingItems<CostSheetLineDto>();
      GenerateHeaders();
      // Unlike the other refresh paths, these loads and the vacation refresh are started without
      // being awaited, so RebuildEditorView runs as soon as they have begun.
      _ = MaterialTab.LoadAsync();
      _ = ExpensesTab.LoadAsync();
      _ = PurchasesTab.LoadAsync();
      _ = LaborTab.RefreshVacationReference();
      RebuildEditorView();

      IsDirty = false;
      _loading.ShowSaveSuccess();
    }
    catch (Exception ex)
    {
      _loading.ShowError(ex);
    }
  }

  /// <summary>
  /// Executes the publish command asynchronously.
  /// </summary>
   [RelayCommand(CanExecute = nameof(IsEditable))]
  private async Task Publish()
  {
    // Declining the confirmation returns before any service call.
    if (!await _dialogs.ConfirmAsync(_loc.Get("Str_CostSheets_Publish"), _loc.Get("Str_CostSheets_PublishConfirm")))
      return;

    try
    {
      // Persist the latest edits before publishing
      await _service.UpdateAsync(BuildEditDto());
      // The preceding update saves the on-screen edits first; if that save throws, publishing is
      // never attempted.
      var sheet = await _service.PublishAsync(_sheetId);

      Loaded = sheet;
      IsPublished = sheet.IsPublished;
      _lines?.Dispose();
      _lines = new NotifyingItems<CostSheetLineDto>();
      GenerateHeaders();
      await MaterialTab.LoadAsync();
      await ExpensesTab.LoadAsync();
      await PurchasesTab.LoadAsync();
      RebuildEditorView();

      IsDirty = false;
      _loading.ShowSaveSuccess();
    }
    catch (Exception ex)
    {
      _loading.ShowError(ex);
    }
  }

  /// <summary>
  /// Executes the restore command asynchronously.
  /// </summary>
  [RelayCommand(CanExecute = nameof(CanRestore))]
  private async Task Restore()
  {
    try
    {
      // The signed-in user id is passed along with the sheet id to the restore call.
      var sheet = await _service.RestoreAsync(_sheetId, _session.UserId);

      Loaded = sheet;
      IsPublished = sheet.IsPublished;
      _lines?.Dispose();
      _lines = new NotifyingItems<CostSheetLineDto>();
      GenerateHeaders();
      await MaterialTab.LoadAsync();
      await ExpensesTab.LoadAsync();
      await PurchasesTab.LoadAsync();
      RebuildEditorView();

      IsDirty = false;
      _loading.ShowSaveSuccess();
    }
    catch (Exception ex)
    {
      _loading.ShowError(ex);
    }
  }

  /// <summary>
  /// Closes the ViewModel, stops listening to parameter changes and notifies the host.
  /// </summary>
  [RelayCommand]
  private void Close()
  {
    // The handler is detached before Closed is raised, so parameter changes stop reaching this
    // instance once the host lets it go.
    _parameters.Changed -= OnParametersChanged;
    Closed?.Invoke(this, EventArgs.Empty);
  }

  /// <summary>
  /// Executes the print command asynchronously.
  /// </summary>
  [RelayCommand]
  private async Task Print()
  {
    try
    {
      // A null result means the print dialog was cancelled, and the receipt is fetched only after
      // options have been chosen.
      var options = await _printDialog.PickAsync();
      if (options is null)
      {
        return;
      }

      // The receipt is loaded from the stored sheet by its id, so unsaved edits are not part of
      // the printout.
      var receipt = await _service.GetReceiptAsync(_sheetId);
      SalaryBreakdownReceiptPdfService.Print(receipt, options);
    }
    catch (Exception ex)
    {
      _loading.ShowError(ex);
    }
  }

  /// <summary>
  /// Marks a missing item as not applicable.
  /// </summary>
  [RelayCommand]
  private void MarkNotApplicable(CostSheetMissingItem? item)
  {
    if (item is null) return;
    _notApplicable.Mark(item);
    // Marking an item changes which items still count as missing, so totals and the view are
    // rebuilt straight away.
    RecalculateAndRebuild();
  }

  /// <summary>
  /// Un-silences an N/A missing item.
  /// </summary>
  [RelayCommand]
  private void Unsilence(CostSheetMissingItem? item)
  {
    if (item is null) return;
    _notApplicable.Unsilence(item);
    RecalculateAndRebuild();
  }

  /// <summary>
  /// Clears a whole un-extractable block as not applicable (missing → N/A reason, no
  /// amount); the persisted sheet re-seeds the flag from the reason.
  /// </summary>
  [RelayCommand]
  private void ClearNotApplicable(object? block)
  {
    // The block arrives as an untyped command parameter and is matched by its string form against
    // the flag property names; any other value returns without recalculating.
    switch (block?.ToString())
    {
      case nameof(LaborNotApplicable):
        LaborNotApplicable = true;
        break;
      case nameof(ExpensesNotApplicable):
        ExpensesNotApplicable = true;
        break;
      case nameof(FuelNotApplicable):
        FuelNotApplicable = true;
        break;
      case nameof(EnergyNotApplicable):
        EnergyNotApplicable = true;
        break;
      case nameof(WaterNotApplicable):
        WaterNotApplicable = true;
        break;
      default:
        return;
    }

    RecalculateAndRebuild();
  }

  /// <summary>
  /// Executes the use suggested price command.
  /// </summary>
  [RelayCommand(CanExecute = nameof(CanUseSuggestion))]
  private void UseSuggestedPrice()
  {
    // One-time anchoring: row overrides and this flag are the sheet's own from now on,
    // so a later Update from system can never reseed (breakdown untouched).
    UseSheetUnitPriceOverrideFlag = true;
    // The null-forgiving access relies on the CanUseSuggestion guard on this command.
    AdjustedUnitPriceInput = SuggestedUnitPrice!;
  }

  /// <summary>
  /// Executes the update users command asynchronously.
  /// </summary>
  [RelayCommand(CanExecute = nameof(CanUpdateUsers))]
  private async Task UpdateUsers()
  {
    try
    {
      // Unlike Save, this path only takes the returned sheet and its flags; lines, headers and
      // tabs are not reloaded, but IsDirty is still cleared.
      var outcome = await _service.UpdateUsersAsync(BuildUserUpdateDto());
      Loaded = outcome.Sheet;
      IsPublished = outcome.Sheet.IsPublished;
      IsDirty = false;

      // Labor rows that could not be updated are listed on a new line, so missing names A and B
      // are shown after the label as "A, B".
      var missing = outcome.MissingRowNames.Count > 0
        ? "\n" + _loc.Get("Str_CostSheets_LaborMissingRows") + " " + string.Join(", ", outcome.MissingRowNames)
        : "";
      _loading.ShowMessage(_loc.Get("Str_CostSheets_UpdateUsersDone") + missing);
    }
    catch (Exception ex)
    {
      _loading.ShowError(ex);
    }
  }

  /// <summary>
  /// Opens the parent system's parameters page (Settings/Configuration).
  /// </summary>
  [RelayCommand]
  private async Task OpenParam(string? key)
  {
    // The settings URI is chosen by parameter key and system code; unknown keys, and "recipe"
    // outside its one matched code, yield null.
    var uri = (key, _systemCode) switch
    {
      ("vacation", "TheRose") => "panaderia://settings/vacationsearnings",
      ("vacation", _) => "indok://settings/overheads",
      ("overheads", "TheRose") => "panaderia://settings/overheads",
      ("overheads", _) => "indok://settings/overheads",
      ("payroll", "TheRose") => "panaderia://settings/taxes",
      ("payroll", _) => "indok://settings/taxes",
      ("recipe", "TheRose") => "panaderia://settings/recipeindirectexpenses",
      ("recipe", _) => null,
      _ => null,
    };

    // When no page matches, the user is told to open the settings themselves instead.
    if (uri is null)
    {
      _loading.ShowMessage(_loc.Get("Str_CostSheets_OpenSettings"));
      return;
    }

    await _launcher.OpenAsync(uri, _session.UserId);
  }

  /// <summary>
  /// Renames the cost sheet.
  /// </summary>
   [RelayCommand]
  private async Task RenameSheet()
  {
    var newName = await _dialogs.PromptAsync(_loc.Get("Str_CostSheets_RenameTitle"), _loc.Get("Str_Name"), Name);
    // A blank or unchanged name is ignored, so no service call is made.
    if (string.IsNullOrWhiteSpace(newName) || newName == Name)
      return;

    try
    {
      await _service.RenameAsync(_sheetId, newName);
      // The local name changes only after the service accepts the rename; on failure the old name
      // stays.
      Name = newName;
    }
    catch (Exception ex)
    {
      _loading.ShowError(ex);
    }
  }

  /// <summary>
  /// Opens the instructions window explaining how to use the cost-sheet editor.
  /// </summary>
   [RelayCommand]
  private void Guide()
  {
    // The localized guide title is passed for both title arguments, and the HTML follows the
    // display language.
    _dialogs.ShowScrollableHtml(
      _loc.Get("Str_CostSheets_GuideTitle"),
      _loc.Get("Str_CostSheets_GuideTitle"),
      GuideContent.Html(DisplayLanguage),
      Application.Current?.MainPage?.Navigation);
  }

  /// <summary>
  /// Appends a fresh editable row to the focused block (base cost lines or an
  /// own-price-policy N/A raw-material product); the rows' default zeros drive the
  /// typing-time prompts. No-op on blocks with no table to append to.
  /// </summary>
  [RelayCommand(CanExecute = nameof(IsEditable))]
  private async Task AddManualInput()
  {
    // Material is tried first, then purchases, and short-circuiting means at most one block
    // receives a row; only if neither appended does the expenses tab get its turn.
    if (Material.AddManualInput() || Purchases.AddManualInput())
    {
      NotifyDocumentEdited();
      return;
    }

    await ExpensesTab.AddManualInputAsync();
  }

  /// <summary>
  /// Appends a fresh employee (name + daily-salary 0) and anchors its salary row.
  /// </summary>
  [RelayCommand(CanExecute = nameof(IsEditable))]
  private Task AddLaborRow() => LaborTab.AddLaborRowAsync();

  /// <summary>
  /// Appends a fresh manual expense row (default zeros).
  /// </summary>
  [RelayCommand(CanExecute = nameof(IsEditable))]
  private async Task AddManualExpense()
  {
    // AddRow returning false means no row was added, so nothing is refreshed and the sheet is not
    // marked edited.
    if (Expenses.AddRow())
    {
      await ExpensesTab.RefreshVisibleRowsAsync();
      RebuildEditorView();
      NotifyDocumentEdited();
    }
  }

  /// <summary>
  /// Moves an expense row between manual and overhead blocks.
  /// </summary>
  [RelayCommand]
  private void ReorderLine(RowMoveRequest? move)
  {
    // Requests whose row is not a line row are ignored.
    if (move?.Row is not CostSheetLineRow row)
    {
      return;
    }

    // The row leaves its source block before insertion, and the target index is clamped to the
    // target block's row count: index 9 into a three-row block inserts at 3, the end, and -1
    // inserts at 0.
    if (move.ToManual)
    {
      Expenses.Remove(row);
      ManualExpenses.InsertRow(
        Math.Clamp(move.ToIndex, 0, ManualExpenses.ExpenseRows.Count), row);
    }
    else
    {
      ManualExpenses.Remove(row);
      Expenses.InsertRow(Math.Clamp(move.ToIndex, 0, Expenses.ExpenseRows.Count), row);
    }

    _ = ExpensesTab.RefreshVisibleRowsAsync();
    RebuildEditorView();
    NotifyDocumentEdited();
  }

  /// <summary>
  /// Scrolls to a next-to-publish placeholder; empty labor blocks have no per-row
  /// model, so block-level entries just flash the block header.
  /// </summary>
  [RelayCommand]
  private async void GoToMissing(CostSheetMissingItem? item)
  {
    if (item is null)
    {
      return;
    }

    // Labor maps to Salary, the four expense-type blocks map to Expenses, and every other block
    // maps to Material.
    CurrentTab = item.Block switch
    {
      CostSheetBlock.Labor => CostSheetTab.Salary,
      CostSheetBlock.Expenses or CostSheetBlock.Fuel or CostSheetBlock.Energy
        or CostSheetBlock.Water => CostSheetTab.Expenses,
      _ => CostSheetTab.Material,
    };

    // Items without a row model only scroll to their block header, aligned to the top.
    if (item.Row is not null)
    {
      await _scroll.ScrollToAsync(item.Row);
    }
    else
    {
      _scroll.ScrollTo(BlockHeaderFor(item.Block), position: ScrollToPosition.Start);
    }
  }

  /// <summary>
  /// Executes the update from system command.
  /// </summary>
  [RelayCommand(CanExecute = nameof(CanUpdateFromSystem))]
  private async Task UpdateFromSystem()
  {
    try
    {
      var dto = BuildEditDto();
      var sheet = await _service.UpdateFromSystemAsync(dto);

      Loaded = sheet;
      IsPublished = sheet.IsPublished;
      _lines?.Dispose();
      _lines = new NotifyingItems<CostSheetLineDto>();
      GenerateHeaders();
      await MaterialTab.LoadAsync();
      await ExpensesTab.LoadAsync();
      await PurchasesTab.LoadAsync();
      RebuildEditorView();

      IsDirty = false;

      _loading.ShowSaveSuccess();
    }
    catch (Exception ex)
    {
      _loading.ShowError(ex);
    }
  }

  /// <summary>
  /// Switches the active tab (MAUI Switch in ControlTemplate cannot carry a TabId bool).
  /// </summary>
  [RelayCommand]
  private void SetTab(string? tabId)
  {
    // Null or unrecognised ids fall back to the Sheet tab.
    CurrentTab = tabId switch
    {
      "Material" => CostSheetTab.Material,
      "Salary" => CostSheetTab.Salary,
      "Expenses" => CostSheetTab.Expenses,
      "Purchases" => CostSheetTab.Purchases,
      "Snapshot" => CostSheetTab.Snapshot,
      _ => CostSheetTab.Sheet,
    };
  }

  /// <summary>
  /// Toggles the header's folded state: fold/unfold the whole general-data body (caption,
  /// kind, product, costo-unidad by-level be hidden when folded; the tab strip remains).
  /// A user toggle is remembered per signed-in user and reused next time the sheet opens.
  /// </summary>
  [RelayCommand]
  private void ToggleGeneralData()
  {
    // The change handler runs during this assignment, before the temporary flag is cleared, so a
    // toggle made out of a temporary fold is not stored, while later toggles are.
    IsGeneralDataFolded = !IsGeneralDataFolded;
    _foldIsTemporary = false;
  }

  /// <summary>
  /// Toggles the inline missing-fields expansion (the toggle text follows via the property change).
  /// </summary>
  [RelayCommand]
  private void ToggleMissing()
  {
    MissingExpanded = !MissingExpanded;
  }

  /// <summary>
  /// Formats a localized resource with the current culture.
  /// </summary>
  private string Localize(string resource, params object[] args)
  {
    // Formatting with the current culture means numeric arguments use the local decimal separator.
    return string.Format(CultureInfo.CurrentCulture, _loc.Get(resource), args);
  }

  /// <summary>
  /// Finds the signer with the given id, or adds one built from the stored name and position.
  /// </summary>
  private SigningUser? ResolveSigner(Guid? id, string? name, string? position)
  {
    // Without an id there is no signer, even if a name was stored.
    if (id is not Guid userId)
    {
      return null;
    }

    // An existing signer is reused, so the picker keeps pointing at the same instance.
    var existing = Signers.FirstOrDefault(s => s.Id == userId);
    if (existing is not null)
    {
      return existing;
    }

    // An unknown id with no stored name cannot be rebuilt, so the selection is left empty.
    if (string.IsNullOrWhiteSpace(name))
    {
      return null;
    }

    // The rebuilt signer is added to Signers, so a later call with the same id finds and returns
    // this same instance.
    var signer = new SigningUser(userId, name, position);
    Signers.Add(signer);
    return signer;
  }
}
