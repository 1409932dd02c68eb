/*
 * Drives part of the cost sheet editor: it keeps which sections carry a not-applicable mark,
 * computes and applies an adjusted-price suggestion, counts and updates the sheets that depend on
 * a complement or expenses sheet, and builds the drawers where parameters and general data are
 * edited. Drawer fields receive setter callbacks, so a drawer writes straight into the editor's
 * text inputs. When a drawer closes, the editor refreshes derived texts, and it asks for an
 * auto-save only when the drawer was accepted. Not-applicable state is split between five
 * dedicated boolean properties and a generic flag field, and NotApplicableFlags merges them again
 * before persisting. The expenses table is a flat list rebuilt from reference rows, their
 * inherited rows and the sheet's own rows.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Valdarex.Audit;
using Valdarex.Auth;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Finance.Abstractions;
using Valdarex.Recipes;
using Valdarex.Recipes.Abstractions;
using Valdarex.Recipes.Entities;
using Valdarex.Recipes.Enums;
using Valdarex.Recipes.ValueObjects;
using Valdarex.Sync;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Services.Printing;

namespace Valdarex.Ui.Core.Views.CostSheets;

/// <summary>
/// Screen ViewModel for creating or editing a <see cref="CostSheet"/>. The form is raw text by design —
/// the sheet can be left in any intermediate state while it is being built (blank fields, an incomplete
/// material row) — and validated on save, so parsing is lenient and a blank numeric input counts as zero.
/// </summary>
public partial class CostSheetEditorViewModel : ObservableObject, ICostSheetRowHost, IDisposable, ICostSheetLineEditorSource
{
    /// <summary>
    /// Sets the not-applicable notice on <paramref name="section"/>. The five cost sections (labor /
    /// expenses / fuel / energy / water) are marked by their own flag property, the other sections by
    /// the generic set.
    /// </summary>
    internal void SetNotApplicable(CostSheetSections section, bool value)
    {
        // Sections with none of the low five bits set are stored in the generic _noticeMarks
        // field, and None is excluded so it never adds or clears anything there. Any value with a
        // low bit set falls through to the switch, and a value that matches none of its five cases
        // changes nothing.
        if (((int)section & 0x1F) == 0 && section != CostSheetSections.None)
        {
            // Sets or clears only the bits of section and leaves the other generic marks as they
            // are; clearing one of two set marks keeps the other set.
            _noticeMarks = value
                ? _noticeMarks | section
                : _noticeMarks & ~section;
            // Called only on the generic path; the five cost sections below go through their flag
            // properties instead.
            NotApplicableEdited();
            return;
        }

        switch (section)
        {
            // The five cost sections live in their own properties; IsMarked reads them back, and
            // NotApplicableFlags composes them over the generic bits, dropping any low bits left
            // in _noticeMarks.
            case CostSheetSections.Labor:
                LaborNotApplicable = value;
                break;
            case CostSheetSections.Expenses:
                ExpensesNotApplicable = value;
                break;
            case CostSheetSections.Fuel:
                FuelNotApplicable = value;
                break;
            case CostSheetSections.Energy:
                EnergyNotApplicable = value;
                break;
            case CostSheetSections.Water:
                WaterNotApplicable = value;
                break;
        }
    }

    /// <summary>Chip shown next to the Labor total when its notice is set.</summary>
    public string? LaborNotApplicableChipText => NotApplicableChip("Str_CostSheet_NotApplicableNameLabor");

    /// <summary>Chip shown next to the Expenses total when its notice is set.</summary>
    public string? ExpensesNotApplicableChipText => NotApplicableChip("Str_CostSheet_NotApplicableNameExpenses");

    /// <summary>
    /// Fills the localized chip template with the localized section name; it always returns the
    /// formatted text, and nothing here decides whether the chip is shown.
    /// </summary>
    private string? NotApplicableChip(string nameKey) => string.Format(
        CultureInfo.CurrentCulture, _loc.Get("Str_CostSheet_NotApplicableChip"), _loc.Get(nameKey));

    /// <summary>True when <paramref name="mark"/> has the not-applicable mark.</summary>
    internal bool IsMarked(CostSheetSections mark) => mark switch
    {
        CostSheetSections.Labor => LaborNotApplicable,
        CostSheetSections.Expenses => ExpensesNotApplicable,
        CostSheetSections.Fuel => FuelNotApplicable,
        CostSheetSections.Energy => EnergyNotApplicable,
        CostSheetSections.Water => WaterNotApplicable,
        _ => _noticeMarks.HasFlag(mark)
    };

    /// <summary>
    /// The marks to persist: the generic marks of the other sections, with the five cost flags composed on top.
    /// </summary>
    private CostSheetSections NotApplicableFlags() =>
        (CostSheetSections)((int)_noticeMarks & ~0x1F)
        | (LaborNotApplicable ? CostSheetSections.Labor : CostSheetSections.None)
        | (ExpensesNotApplicable ? CostSheetSections.Expenses : CostSheetSections.None)
        | (FuelNotApplicable ? CostSheetSections.Fuel : CostSheetSections.None)
        | (EnergyNotApplicable ? CostSheetSections.Energy : CostSheetSections.None)
        | (WaterNotApplicable ? CostSheetSections.Water : CostSheetSections.None);

    /// <summary>
    /// Reports only whether _volumeEdited is set; no other state is consulted.
    /// </summary>
    public bool VolumeIsShared => _volumeEdited;

    /// <summary>
    /// True when a suggestion is shown that differs from the typed adjusted price — gates the button,
    /// so the same suggestion does not keep being applied.
    /// </summary>
    public bool CanUseSuggestion =>
        HasAdjustedSuggestion && IsEditable && (ParseNumber(AdjustedUnitPriceInput) ?? -1m) != _suggestedAdjustedPrice;

    /// <summary>Drops the suggestion and its status texts.</summary>
    private void ClearAdjustedPrice()
    {
        // Clearing the stored price and HasAdjustedSuggestion together makes CanUseSuggestion
        // false.
        _suggestedAdjustedPrice = null;
        HasAdjustedSuggestion = false;
        AdjustedSuggestionText = string.Empty;
        AdjustedRealMarginText = string.Empty;
        // CanUseSuggestion is computed, so the command's enabled state has to be refreshed by
        // hand.
        UseSuggestedPriceCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Computes the adjusted-price suggestion and the real margin of the adjusted price.</summary>
    private async Task RefreshAdjustedPriceAsync(CostSheetCalculationResult result, CostSheet preview)
    {
        var culture = CultureInfo.CurrentCulture;
        // The defaults' rounding step and mode are passed in; a null result clears the stored
        // price, the flag and the suggestion text.
        var suggestion = await AdjustedPriceSuggestion.SuggestAsync(
            _calculator, preview, _formula, _defaults.PriceRoundingStep, _defaults.PriceRounding);
        _suggestedAdjustedPrice = suggestion?.Price;
        HasAdjustedSuggestion = suggestion != null;
        AdjustedSuggestionText = suggestion == null ? string.Empty : string.Format(
            culture, _loc.Get("Str_CostSheet_AdjustedSuggested"),
            suggestion.Price.ToString("N2", culture), suggestion.RealMarginPercent.ToString("0.0", culture));

        // The real-margin text is reset first and filled only when the adjusted price, the sheet
        // margin and the derived margin are all present; if any one of them is missing, the text
        // stays empty.
        AdjustedRealMarginText = string.Empty;
        if (result.Rows.AdjustedPrice is { } price
            && preview.MarginPercent is { } autoMargin
            && _calculator.DeriveMarginPercent(result.Rows.TotalCostAndExpenses, price, _formula) is { } realMargin)
        {
            // Shows the adjusted price, the margin it really yields and the sheet's own margin;
            // with "0.##" a margin of 20 reads "20" while 18.44 reads "18.4" in the "0.0" slot.
            AdjustedRealMarginText = string.Format(
                culture, _loc.Get("Str_CostSheet_AdjustedReal"),
                price.ToString("N2", culture), realMargin.ToString("0.0", culture), autoMargin.ToString("0.##", culture));
        }

        // CanUseSuggestion depends on the fields just set but raises no change of its own, so both
        // the property and the command are notified here.
        OnPropertyChanged(nameof(CanUseSuggestion));
        UseSuggestedPriceCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Puts the suggested price into the adjusted-price input.</summary>
    [RelayCommand(CanExecute = nameof(CanUseSuggestion))]
    private void UseSuggestedPrice()
    {
        // Writes the price in the current culture's N2 form, so 1234.5 becomes "1,234.50" under
        // en-US; CanUseSuggestion turns false afterwards only if ParseNumber reads this text back
        // to the same value.
        if (_suggestedAdjustedPrice is { } price)
        {
            AdjustedUnitPriceInput = price.ToString("N2", CultureInfo.CurrentCulture);
        }

        // The auto-save is requested even when no price was written.
        RequestAutoSave();
    }

    public bool IsComplement => Kind == CostSheetKind.Complement;

    public bool IsExpenses => Kind is not (CostSheetKind.Product or CostSheetKind.Complement);

    public bool IsProductSheet => Kind == CostSheetKind.Product;

    /// <summary>The Sheet tab is for product sheets only.</summary>
    public bool ShowSheetTab => IsProductSheet;

    /// <summary>Complements have no expenses of their own.</summary>
    public bool ShowExpensesTab => !IsComplement;

    /// <summary>Expenses sheets have no ingredients.</summary>
    public bool ShowMaterialTab => !IsExpenses;

    /// <summary>Expenses sheets have no labor.</summary>
    public bool ShowSalaryTab => !IsExpenses;

    /// <summary>Only product sheets can be published.</summary>
    public bool CanShowPublish => IsProductSheet;

    /// <summary>The total cost with the base currency code, or a dash while there is none.</summary>
    public string ComplementCostText => TotalCostText == "—" ? "—" : TotalCostText + " " + BaseCurrencyCode;

    /// <summary>
    /// Expenses sheets show the same total with the currency code as complements do.
    /// </summary>
    public string ExpensesPerUnitText => ComplementCostText;

    /// <summary>True when the shown complement or expenses sheet is used by other sheets.</summary>
    public bool HasComplementUsers => (IsComplement || IsExpenses) && ComplementUsers > 0;

    /// <summary>
    /// Built on each read from the current ComplementUsers count.
    /// </summary>
    public string ComplementInUseText => string.Format(
        CultureInfo.CurrentCulture, _loc.Get("Str_CostSheet_ComplementInUse"), ComplementUsers);

    /// <summary>
    /// Counts the distinct sheets that depend on the shown version or its predecessor — current ones and
    /// unversioned drafts — leaving the shown sheet itself out.
    /// </summary>
    private async Task RefreshComplementUsersAsync()
    {
        // Product sheets are never counted, and the count is zero while no sheet is loaded.
        if (_current == null || IsProductSheet)
        {
            ComplementUsers = 0;
            return;
        }

        // The predecessor's id is included, so sheets still pointing at the previous version also
        // count as users.
        var versions = new List<Guid> { _current.Id };
        if (_current.PreviousVersionId is { } previous)
        {
            versions.Add(previous);
        }

        var dependents = await _costSheets.GetDependentsOfVersionsAsync(versions);
        // A dependent counts when it is current, or when it is a draft that has never been
        // versioned; versioned drafts and old versions are left out. Distinct matters because a
        // sheet returned once for each of the two version ids must count once, not twice.
        ComplementUsers = dependents
            .Where(s => s.Id != _current.Id && (s.IsCurrent || (s.IsDraft && !s.PreviousVersionId.HasValue)))
            .Select(s => s.Id)
            .Distinct()
            .Count();
    }

    /// <summary>
    /// A new freezer is built from the editor's services on every access, so no freezer state
    /// carries over between calls.
    /// </summary>
    private CostSheetBaseFreezer Freezer => new(_costSheets, _calculator, _exchange, _audit, _loc);

    private Task FreezeComplementsAsync(CostSheet sheet) => Freezer.FreezeBasesOfAsync(sheet, _formula);

    public bool CanShowUpdateUsers => HasComplementUsers;

    /// <summary>
    /// Enabled only while the sheet is editable and some other sheet uses it.
    /// </summary>
    private bool CanUpdateUsers() => IsEditable && HasComplementUsers;

    /// <summary>
    /// Freezes a new version of this complement and pushes it to the sheets that use it; the status
    /// message reports how many were updated.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanUpdateUsers))]
    private async Task UpdateUsers()
    {
        // Product sheets have no users to update, and nothing happens without a loaded sheet.
        if (IsProductSheet || _current == null) return;

        // Pending saves are awaited and validation runs before IsLoading is set, so an invalid
        // form returns without leaving the loading state on.
        await WhenSavedAsync();
        if (!ValidateForSave()) return;
        await WhenIdleAsync();
        // IsLoading is raised only after WhenIdleAsync, and the finally block below always lowers
        // it.
        IsLoading = true;
        try
        {
            // A draft is saved first and the saved sheet is the one frozen.
            var sheet = _current is { IsDraft: true }
                ? await SaveDraftAsync(true, true)
                : _current;

            // The sheet passed in is the saved one, and the returned sheet is what the cascade
            // below pushes to the users.
            var updatedTo = await Freezer.FreezePendingAsync(sheet, _formula);

            // When the update produced a new active version, the editor moves onto it.
            if (!updatedTo.IsDraft && !ReferenceEquals(_published, updatedTo))
            {
                // The comparison is by reference: any returned non-draft instance other than the
                // published one moves the editor onto it, reloading its rates without refreshing
                // system rates, then the version list and the draft state.
                _current = updatedTo;
                _published = updatedTo;
                IsReadOnly = false;
                LoadRates(updatedTo, false);
                await ReloadVersionsAsync();
                NotifyDraftState();
            }

            // The runner receives a factory for the print preparer rather than a preparer, and
            // runs without asking first.
            var result = await new CostSheetCascadeRunner(_costSheets, _calculator, _dialogs, _loc,
                () => new CostSheetPrintPreparer(_costSheets, _calculator, _products, _unitRepo, _currencies, _settings,
                    _positionRepo), _printing, _tagRepo).RunAsync(updatedTo, _defaults, _formula, false);

            // Reports the number of updated sheets when the cascade changed anything, and
            // otherwise that all users were already up to date.
            StatusMessage = result.Any
                ? string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_CostSheet_UsersUpdated"), result.Updated.Count)
                : _loc.Get("Str_CostSheet_UsersUpToDate");
            // The users are counted again after the cascade, and listeners get the resulting sheet
            // through Saved.
            await RefreshComplementUsersAsync();
            Saved?.Invoke(updatedTo);
        }
        finally
        {
            // Runs on every exit from the try, including a failed save, freeze or cascade.
            IsLoading = false;
        }
    }

    /// <summary>The parameter key of a cost sheet row number, or empty when the row has none.</summary>
    private static string ParamKeyOf(string number) => number switch
    {
        "2" => "vacations",
        "4" => "production",
        "6" => "admin",
        "7" => "distribution",
        "4.1" or "6.1" or "7.1" => "salaryshare",
        "10" => "taxes",
        "13" => "margin",
        "14" => "suggested",
        "15" => "adjusted",
        _ => string.Empty
    };

    /// <summary>The summary text of a parameter, built from the current input fields.</summary>
    private string ParamTextOf(string key)
    {
        // Blank inputs show as a dash and others are trimmed, so "  15 " shows as "15".
        static string P(string input) => string.IsNullOrWhiteSpace(input) ? "—" : input.Trim();
        string F(string key, params object[] args) => string.Format(CultureInfo.CurrentCulture, _loc.Get(key), args);
        // Production, admin and distribution share one template, each with its own value; taxes
        // fill two slots; and the adjusted text appends the suggestion after a middle dot while
        // one is shown. An unknown key gives an empty string.
        return key switch
        {
            "vacations" => F("Str_CostSheet_ParamText_Vacations", P(VacationPercentInput)),
            "production" => F("Str_CostSheet_ParamText_OfDirectSalary", P(ProductionOverheadPercentInput)),
            "admin" => F("Str_CostSheet_ParamText_OfDirectSalary", P(AdminOverheadPercentInput)),
            "distribution" => F("Str_CostSheet_ParamText_OfDirectSalary", P(DistributionOverheadPercentInput)),
            "salaryshare" => F("Str_CostSheet_ParamText_SalaryShare", P(OverheadSalarySharePercentInput)),
            "taxes" => F("Str_CostSheet_ParamText_Taxes",
                P(PayrollTaxPercentInput), P(SalesTaxPercentInput)),
            "margin" => F("Str_CostSheet_ParamText_Margin", P(MarginPercentInput)),
            "suggested" => F("Str_CostSheet_ParamText_Suggested", P(SuggestedPriceInput)),
            "adjusted" => F("Str_CostSheet_ParamText_Adjusted", P(AdjustedUnitPriceInput))
                + (HasAdjustedSuggestion ? " · " + AdjustedSuggestionText : string.Empty),
            _ => string.Empty
        };
    }

    /// <summary>One line per sheet currency: its fixed rate, else the system rate, else a no-rate note.</summary>
    public string RatesText => string.Join("\n", SheetRates.Select(row =>
        string.IsNullOrWhiteSpace(row.RateInput)
            // No own rate: the exchange's system rate.
            ? _systemRates.TryGetValue(row.CurrencyId, out var systemRate) && systemRate > 0
                ? string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_CostSheet_HeaderRateSystem"),
                    row.Code, systemRate.ToString("0.####", CultureInfo.CurrentCulture))
                : string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_CostSheet_HeaderRateNone"), row.Code)
            : string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_CostSheet_HeaderRateFixed"), row.Code, row.RateInput.Trim())));

    /// <summary>The monthly volume typed, or a dash while it is empty.</summary>
    public string VolumeDisplayText => string.IsNullOrWhiteSpace(MonthlyVolumeInput) ? "—" : MonthlyVolumeInput.Trim();

    /// <summary>The capacity utilization typed with its percent sign, or a dash.</summary>
    public string UtilizationDisplayText =>
        string.IsNullOrWhiteSpace(CapacityUtilizationInput) ? "—" : CapacityUtilizationInput.Trim() + " %";

    /// <summary>
    /// Opens the drawer of one parameter group ("header" for the general data), warns when the name
    /// changed to one already taken, and asks for an auto-save when the drawer is accepted.
    /// </summary>
    private async Task OpenParamAsync(string key, string? rowLabel = null, string? focusKey = null)
    {
        // A read-only sheet opens no drawer at all.
        if (IsReadOnly) return;

        // "header" builds the general data drawer with the focus key, and every other key goes to
        // BuildParamEditor, which gives null for unknown keys.
        CostSheetParamEditorViewModel? drawer = key == "header"
            ? BuildGeneralDataDrawer(focusKey)
            : BuildParamEditor(key, rowLabel, focusKey);
        if (drawer == null) return;

        // The name is captured first because the general data drawer writes it through its setter
        // callback.
        var nameBefore = Name;
        var accepted = await _dialogs.ShowCustomDrawerAsync(drawer.Title, drawer);
        // The name check runs after the drawer closes, whether it was accepted or not, and only
        // when the name changed.
        if (Name != nameBefore) await WarnIfNameIsTakenAsync();
        // These texts and the labor fixed rows are refreshed on every close, accepted or not.
        OnPropertyChanged(nameof(RatesText));
        OnPropertyChanged(nameof(GeneralDataSummaryText));
        UpdateLaborFixedRows();
        if (accepted) RequestAutoSave();
    }

    /// <summary>
    /// A null key from the view does nothing.
    /// </summary>
    [RelayCommand]
    private Task OpenParam(string? key) => key == null ? Task.CompletedTask : OpenParamAsync(key);

    /// <summary>The general data drawer.</summary>
    public CostSheetParamEditorViewModel? BuildGeneralDataDrawer(string? focusKey = null)
        => BuildParamEditor("header", null, focusKey);

    /// <summary>The Rename action — the general data drawer, opened on the name field.</summary>
    [RelayCommand]
    private Task RenameSheet() => OpenParamAsync("header", focusKey: "param:name");

    /// <summary>
    /// Advisory only: alerts when another sheet already has the typed name; the name stays as typed.
    /// </summary>
    private async Task WarnIfNameIsTakenAsync()
    {
        // The trimmed name is used both for the search and for the comparison.
        var name = Name.Trim();
        // Only the first page of 20 current sheets matching the name is examined.
        var existing = (await _costSheets.GetCurrentPageAsync(_session.OrganizationId, 0, 20, name)).Items;
        // The shown sheet and its base sheet are skipped, and the comparison ignores case and
        // surrounding spaces, so "Bread " matches "bread"; a sheet with no name never matches.
        if (existing.Any(s => s.Id != _current?.Id && s.Id != _baseSheetId
                              && string.Equals(s.Name?.Trim(), name, StringComparison.OrdinalIgnoreCase)))
        {
            await _dialogs.AlertAsync(_loc.Get("Str_CostSheet_NameTakenTitle"),
                string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_CostSheet_NameTaken"), name),
                _loc.Get("Str_Common_Accept"));
        }
    }

    public ObservableCollection<CostSheetLineRow> ExpenseReferenceRows { get; }

    public ObservableCollection<CostSheetLineRow> ExpenseTableRows { get; }

    /// <summary>Own expense rows, referenced expense sheets and the rows inherited from them.</summary>
    public int ExpenseTableItemCount =>
        ExpenseRows.Count + ExpenseReferenceRows.Count
        + ExpenseReferenceRows.Sum(r => _inheritedExpenseRows.GetValueOrDefault(r.Id)?.Count ?? 0);

    /// <summary>
    /// Rebuilds the expenses table: each referenced sheet followed by its inherited rows, then the own rows.
    /// </summary>
    private void RebuildExpenseTable()
    {
        // The whole table is rebuilt each time: references A and B, with two and zero inherited
        // rows, plus three own rows give A, A1, A2, B, then the own rows, seven in all, matching
        // ExpenseTableItemCount's 3 + 2 + 2.
        ExpenseTableRows.Clear();
        foreach (var reference in ExpenseReferenceRows)
        {
            ExpenseTableRows.Add(reference);
            // A reference with no entry in the inherited map is listed on its own.
            if (_inheritedExpenseRows.TryGetValue(reference.Id, out var inherited))
            {
                foreach (var row in inherited)
                {
                    ExpenseTableRows.Add(row);
                }
            }
        }

        foreach (var row in ExpenseRows)
        {
            ExpenseTableRows.Add(row);
        }

        // The counts, the row flag and the extract command depend on the rebuilt rows, so they are
        // notified here.
        OnPropertyChanged(nameof(ExpenseTableItemCount));
        OnPropertyChanged(nameof(HasExpenseRows));
        OnPropertyChanged(nameof(CanExtractExpenses));
        ExtractExpensesCommand.NotifyCanExecuteChanged();
    }
}
