/*
 * Keeps the cost sheet editor's derived state and commands in step with what the user edits. It
 * builds the draft-versus-published notice, the per-currency exchange rate rows, the
 * not-applicable marks, the adjusted price suggestion, the complement usage count and the
 * parameter drawers. It also publishes any draft complements a sheet depends on. Three pieces of
 * state are shared: `_loadingParameters` mutes edit callbacks during bulk loads, `_noticeMarks`
 * holds the marks that have no chapter property, and `_suggestedAdjustedPrice` feeds both the
 * accept command and its enablement. Computed properties such as `RatesText`,
 * `GeneralDataSummaryText` and `CanUseSuggestion` have no setters, so each change raises their
 * notifications by hand.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Valdarex.Audit;
using Valdarex.Audit.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Finance.Abstractions;
using Valdarex.Recipes;
using Valdarex.Recipes.Abstractions;
using Valdarex.Recipes.Entities;
using Valdarex.Recipes.Enums;
using Valdarex.Recipes.ValueObjects;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
namespace Valdarex.Ui.Core.Views.CostSheets;

public partial class CostSheetEditorViewModel : ObservableObject, ICostSheetRowHost, IDisposable, ICostSheetLineEditorSource
{
    /// <summary>
    /// Sets `UnpublishedSummary` from the preview. Complements get nothing. A draft with no
    /// published version gets the never-published notice. Otherwise the preview is compared with
    /// the published version.
    /// </summary>
    private async Task RefreshDraftDifferenceAsync(CostSheet preview)
    {
        if (IsComplement)
        {
            UnpublishedSummary = string.Empty;
            return;
        }

        if (_published is null)
        {
            // A sheet that is neither published nor a draft gets an empty summary here.
            UnpublishedSummary = IsDraft ? _loc.Get("Str_CostSheet_DraftNeverPublished") : string.Empty;
            return;
        }

        var culture = CultureInfo.CurrentCulture;

        try
        {
            // The comparison may run the calculator on the preview. An `InvalidOperationException`
            // from it drops to the catch, which shows only the content notice without figures.
            var comparison = await CostSheetVersioning.CompareAsync(_calculator, _formula, preview, _published);
            if (!comparison.Differs)
            {
                UnpublishedSummary = string.Empty;
                return;
            }

            // When figures differ, the message carries four values in N2 format, cost from/to and
            // price from/to. For example, a cost of 12.5 becoming 13 shows as "12.50" and "13.00"
            // in a culture that uses a dot for decimals.
            UnpublishedSummary = comparison.FiguresDiffer
                ? string.Format(
                    culture,
                    _loc.Get("Str_CostSheet_DraftDiffersFigures"),
                    _published.VersionNumber,
                    comparison.CostFrom.ToString("N2", culture),
                    comparison.CostTo.ToString("N2", culture),
                    comparison.PriceFrom.ToString("N2", culture),
                    comparison.PriceTo.ToString("N2", culture))
                : string.Format(culture, _loc.Get("Str_CostSheet_DraftDiffers"), _published.VersionNumber);
        }
        catch (InvalidOperationException)
        {
            // La ficha en edición no calcula tal cual; el aviso de contenido basta.
            UnpublishedSummary = string.Format(culture, _loc.Get("Str_CostSheet_DraftDiffers"), _published.VersionNumber);
        }
    }

    /// <summary>
    /// Una fila por divisa extranjera, con la cotización fijada en la ficha
    /// o, como referencia, la del sistema.
    /// </summary>
    public ObservableCollection<CostSheetRateRow> SheetRates { get; } = new();

    /// <summary>
    /// Stays false for complements even when rate rows exist.
    /// </summary>
    public bool HasSheetRates => SheetRates.Count > 0 && !IsComplement;

    /// <summary>
    /// Rebuilds one row per non-base currency, ordered by `SortOrder` and then ordinally by code.
    /// The input comes from the stored rate if there is one, otherwise from the system rate when
    /// `proposeSystemRate` is set and that rate is above zero, otherwise it is left blank. The date
    /// is the stored one or today.
    /// </summary>
    private void LoadRates(CostSheet sheet, bool proposeSystemRate)
    {
        // The previous flag value is kept so a caller that is already loading stays muted after
        // this returns.
        var wasLoading = _loadingParameters;
        _loadingParameters = true;
        try
        {
            SheetRates.Clear();

            foreach (var currency in Currencies
                .Where(currency => currency.Id != _baseCurrencyId)
                .OrderBy(currency => currency.SortOrder).ThenBy(currency => currency.Code, StringComparer.Ordinal))
            {
                var stored = sheet.Rates.FirstOrDefault(rate => rate.CurrencyId == currency.Id);
                var row = new CostSheetRateRow(currency.Id, currency.Code)
                {
                    RateDate = stored?.RateDate ?? Today()
                };

                // A missing entry leaves `systemRate` at 0, which is treated the same as having no
                // system rate.
                _systemRates.TryGetValue(currency.Id, out var systemRate);
                row.RateInput = stored is not null
                    ? FormatNumber(stored.Rate)
                    : proposeSystemRate && systemRate > 0 ? FormatNumber(systemRate) : string.Empty;
                // Shows the system rate with up to four decimals, so 1.23456 shows as "1.2346".
                row.SystemRateText = systemRate > 0
                    ? string.Format(
                        CultureInfo.CurrentCulture,
                        _loc.Get("Str_CostSheet_RateSystem"),
                        currency.Code,
                        systemRate.ToString("0.####", CultureInfo.CurrentCulture))
                    : string.Format(
                        CultureInfo.CurrentCulture,
                        _loc.Get("Str_CostSheet_RateNoSystem"),
                        currency.Code);
                // The callback is attached after the initial input and date are set.
                row.Edited = OnRateEdited;
                SheetRates.Add(row);
            }
        }
        finally
        {
            _loadingParameters = wasLoading;
        }

        // Raised once per load, outside the muted section.
        OnPropertyChanged(nameof(HasSheetRates));
        OnPropertyChanged(nameof(RatesText));
        OnPropertyChanged(nameof(GeneralDataSummaryText));
    }

    /// <summary>
    /// Ignored while parameters are loading. Otherwise it stamps today's date and triggers a
    /// recalculation, but not an autosave.
    /// </summary>
    private void OnRateEdited(CostSheetRateRow row)
    {
        if (_loadingParameters)
            return;

        // Cada vez que se toca, la tasa pasa a tener la fecha de hoy.
        row.RateDate = Today();
        OnPropertyChanged(nameof(RatesText));
        OnPropertyChanged(nameof(GeneralDataSummaryText));
        RequestRecalculation();
    }

    /// <summary>
    /// Copies every row into the sheet, passing the `ParseNumber` result for the input text
    /// together with the row's date.
    /// </summary>
    private void ReadRatesInto(CostSheet sheet)
    {
        foreach (var row in SheetRates)
            CostSheetRates.Set(sheet, row.CurrencyId, ParseNumber(row.RateInput), row.RateDate);
    }

    /// <summary>
    /// Pide recalcular y guardar en cuanto cambia una marca de no aplica.
    /// </summary>
    private void NotApplicableEdited()
    {
        // Marks changed during a load cause neither a recalculation nor a save.
        if (_loadingParameters)
            return;

        RequestRecalculation();
        RequestAutoSave();
    }

    /// <summary>
    /// Marca el capítulo de un faltante como no aplica.
    /// </summary>
    [RelayCommand]
    private void MarkNotApplicable(CostSheetMissingItem? item)
    {
        // Does nothing when the sheet is not editable or the item, or its `Silences` section, is
        // null.
        if (!IsEditable || item?.Silences is not { } section)
            return;

        SetNotApplicable(section, true);
    }

    /// <summary>Quita una marca de no aplica hecha con «silenciar».</summary>
    [RelayCommand]
    private void Unsilence(CostSheetMissingItem? item)
    {
        if (!IsEditable || item?.Silences is not { } section)
            return;

        SetNotApplicable(section, false);
    }

    /// <summary>
    /// Quita la marca de no aplica indicada por su sección o por su nombre.
    /// </summary>
    [RelayCommand]
    private void ClearNotApplicable(object? mark)
    {
        if (!IsEditable)
            return;

        // Accepts either a section value or its name, matched without regard to case. Anything
        // else maps to the zero value, which the next check ignores.
        var section = mark switch
        {
            CostSheetSections value => value,
            string text when Enum.TryParse(text, true, out CostSheetSections parsed) => parsed,
            _ => default
        };

        if (section != default)
            SetNotApplicable(section, false);
    }

    /// <summary>
    /// Routes a mark by its bits. A non-zero section with none of the low five bits set (mask
    /// `0x1F`) is a notice mark kept in `_noticeMarks`. For example, a flag of 32 masked with 31
    /// gives 0. All other values go through the five chapter properties.
    /// </summary>
    internal void SetNotApplicable(CostSheetSections section, bool value)
    {
        // Las marcas sin casilla de capítulo propia se guardan aparte.
        if (((int)section & 0x1F) == 0 && section != default)
        {
            // Sets or clears only that section's bits, so repeating a call leaves the same result.
            // `NotApplicableEdited` is called directly because no property setter is involved.
            _noticeMarks = value ? _noticeMarks | section : _noticeMarks & ~section;
            NotApplicableEdited();
            return;
        }

        // A value with low bits set that matches none of these five cases changes nothing.
        switch (section)
        {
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

    public string LaborNotApplicableChipText => NotApplicableChip("Str_CostSheet_NotApplicableNameLabor");
    public string ExpensesNotApplicableChipText => NotApplicableChip("Str_CostSheet_NotApplicableNameExpenses");

    /// <summary>
    /// Fills the shared chip template with the localized chapter name.
    /// </summary>
    private string NotApplicableChip(string nameKey)
    {
        var culture = CultureInfo.CurrentCulture;
        return string.Format(culture, _loc.Get("Str_CostSheet_NotApplicableChip"), _loc.Get(nameKey));
    }

    /// <summary>
    /// The five chapter marks are read from their properties. Any other value is checked in
    /// `_noticeMarks` with `HasFlag`, which is true only when every bit of `mark` is set.
    /// </summary>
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
    /// Builds the full flag set. The five chapter bits are first stripped from `_noticeMarks` and
    /// then taken from the properties, so the properties decide those five bits.
    /// </summary>
    private CostSheetSections NotApplicableFlags()
        => _noticeMarks & ~(CostSheetSections.Labor | CostSheetSections.Expenses | CostSheetSections.Fuel
                            | CostSheetSections.Energy | CostSheetSections.Water)
           | (LaborNotApplicable ? CostSheetSections.Labor : CostSheetSections.None)
           | (ExpensesNotApplicable ? CostSheetSections.Expenses : CostSheetSections.None)
           | (FuelNotApplicable ? CostSheetSections.Fuel : CostSheetSections.None)
           | (EnergyNotApplicable ? CostSheetSections.Energy : CostSheetSections.None)
           | (WaterNotApplicable ? CostSheetSections.Water : CostSheetSections.None);

    /// <summary>
    /// Si se ha editado el volumen compartido desde esta ficha.
    /// </summary>
    public bool VolumeIsShared => _volumeEdited;

    // Precio ajustado

    /// <summary>«Aceptar el sugerido» se desactiva mientras el ingreso ya
    /// es el sugerido.</summary>
    public bool CanUseSuggestion => HasAdjustedSuggestion && IsEditable
                                    && ParseNumber(AdjustedUnitPriceInput).GetValueOrDefault(-1) != _suggestedAdjustedPrice;

    /// <summary>
    /// Resets every piece of suggestion state and refreshes the accept command's enablement.
    /// </summary>
    private void ClearAdjustedPrice()
    {
        _suggestedAdjustedPrice = null;
        HasAdjustedSuggestion = false;
        AdjustedSuggestionText = string.Empty;
        AdjustedRealMarginText = string.Empty;
        UseSuggestedPriceCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand(CanExecute = nameof(CanUseSuggestion))]
    private void UseSuggestedPrice()
    {
        // Writes the suggestion in N2 format only when one exists. The autosave below is requested
        // either way.
        if (_suggestedAdjustedPrice is { } sugerido)
            AdjustedUnitPriceInput = sugerido.ToString("N2", CultureInfo.CurrentCulture);

        // Aceptarlo guarda la ficha con ese precio.
        RequestAutoSave();
    }

    /// <summary>
    /// Asks for a suggested price using the default rounding step and mode, then builds the
    /// suggestion text. It also builds a second text showing the real margin that the currently
    /// adjusted price yields.
    /// </summary>
    private async Task RefreshAdjustedPriceAsync(CostSheetCalculationResult result, CostSheet preview)
    {
        var culture = CultureInfo.CurrentCulture;
        var suggestion = await AdjustedPriceSuggestion.SuggestAsync(
            _calculator, preview, _formula, _defaults.PriceRoundingStep, _defaults.PriceRounding);
        // A null suggestion clears the price, lowers the flag and empties the text.
        _suggestedAdjustedPrice = suggestion?.Price;
        HasAdjustedSuggestion = suggestion is not null;
        AdjustedSuggestionText = suggestion is null
            ? string.Empty
            : string.Format(culture, _loc.Get("Str_CostSheet_AdjustedSuggested"),
                suggestion.Price.ToString("N2", culture),
                suggestion.RealMarginPercent.ToString("0.0", culture));

        // El margen que ese precio deja de verdad, con los mismos gastos.
        AdjustedRealMarginText = string.Empty;
        // The real margin text appears only when the adjusted price, the fixed margin and the
        // derived margin all have values. It shows the price in N2, the real margin with one
        // decimal and the fixed margin with up to two, so 25 shows as "25" and 12.5 as "12.5".
        if (result.Rows.AdjustedPrice is { } precioAjustado
            && preview.MarginPercent is { } margenFijo
            && _calculator.DeriveMarginPercent(
                result.Rows.TotalCostAndExpenses, precioAjustado, _formula) is { } margenReal)
        {
            AdjustedRealMarginText = string.Format(culture,
                _loc.Get("Str_CostSheet_AdjustedReal"),
                precioAjustado.ToString("N2", culture),
                margenReal.ToString("0.0", culture),
                margenFijo.ToString("0.##", culture));
        }

        // `CanUseSuggestion` is computed, so its change is announced here along with the command's
        // enablement.
        OnPropertyChanged(nameof(CanUseSuggestion));
        UseSuggestedPriceCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Si la ficha es una complementaria.</summary>
    public bool IsComplement => Kind == CostSheetKind.Complement;

    /// <summary>Una complementaria no se vende.</summary>
    public bool IsProductSheet => !IsComplement;

    /// <summary>La pestaña de la hoja solo se muestra en las fichas de producto.</summary>
    public bool ShowSheetTab => !IsComplement;

    /// <summary>La pestaña de gastos solo se muestra en las fichas de producto.</summary>
    public bool ShowExpensesTab => !IsComplement;

    /// <summary>La complementaria no se publica sola.</summary>
    public bool CanShowPublish => !IsComplement;

    /// <summary>El costo de la complementaria en la divisa base.</summary>
    public string ComplementCostText => TotalCostText == "—" ? "—" : TotalCostText + " " + BaseCurrencyCode;

    /// <summary>Si alguna ficha usa la complementaria.</summary>
    public bool HasComplementUsers => IsComplement && ComplementUsers > 0;

    public string ComplementInUseText => string.Format(
        CultureInfo.CurrentCulture, _loc.Get("Str_CostSheet_ComplementInUse"), ComplementUsers);

    /// <summary>
    /// Counts the distinct sheets, other than this one, that depend on this complement or on its
    /// previous version.
    /// </summary>
    private async Task RefreshComplementUsersAsync()
    {
        if (_current is null || !IsComplement)
        {
            ComplementUsers = 0;
            return;
        }

        // Las dependientes de la ficha y de su versión anterior.
        var versions = new List<Guid> { _current.Id };
        // The previous version is included so sheets still pointing at the version this one
        // replaces are counted too.
        if (_current.PreviousVersionId is { } previous)
            versions.Add(previous);
        var dependents = await _costSheets.GetDependentsOfVersionsAsync(versions);
        // Only current sheets and never-published drafts (no previous version) count. If current
        // sheet A and its new draft, whose previous version is A, both depend on it, only A
        // counts, so versions of one sheet are not counted twice.
        ComplementUsers = dependents
            .Where(sheet => sheet.Id != _current.Id && (sheet.IsCurrent || (sheet.IsDraft && sheet.PreviousVersionId is null)))
            .Select(sheet => sheet.Id).Distinct().Count();
    }
    /// <summary>
    /// Publica las complementarias en borrador que usa la ficha, antes de
    /// calcularla; primero las que ellas mismas usan. Si alguna no calcula,
    /// se lanza.
    /// </summary>
    private async Task FreezeComplementsAsync(CostSheet sheet, HashSet<Guid>? seen = null)
    {
        // The root id is seeded and the same set is passed down the recursion. Each id is then
        // visited at most once, and a cycle leading back to an earlier sheet is skipped.
        seen ??= new HashSet<Guid> { sheet.Id };
        foreach (var id in CostSheetComposition.ComponentIdsOf(sheet).Distinct())
        {
            // `Add` returns false for an id already seen.
            if (!seen.Add(id))
                continue;

            var complement = await _costSheets.GetByIdAsync(id);

            // Missing sheets, published sheets and non-complements are left as they are.
            if (complement is null || !complement.IsDraft || !complement.IsComplement)
                continue;

            // La suya también con el consumo de las que usa.
            await FreezeComplementsAsync(complement, seen);

            // Collects system rates only for currencies the complement uses without a fixed rate.
            // A currency whose lookup throws `InvalidOperationException` is left out of the
            // dictionary.
            var systemRates = new Dictionary<Guid, decimal>();
            foreach (var currencyId in CostSheetRates.UsedWithoutFixedRate(complement))
            {
                try
                {
                    systemRates[currencyId] = await _exchange.GetCurrentRateAsync(_session.OrganizationId, currencyId, _baseCurrencyId);
                }
                catch (InvalidOperationException)
                {
                    // Sin cotización del sistema para esa divisa.
                }
            }

            // La versión vigente anterior, si la hay, queda encadenada.
            var previousId = complement.PreviousVersionId;
            // The previous version is chained only if it is still current.
            var chained = previousId is not null ? await _costSheets.GetByIdAsync(previousId.Value) : null;
            var previous = chained is not null && chained.IsCurrent ? chained : null;
            // The returned version number goes into the audit message.
            var number = CostSheetVersioning.Publish(
                complement, previous, DateTime.UtcNow, systemRates);

            // If this calculation throws, the exception leaves before this complement or its
            // previous version is saved. Nested complements published earlier in the recursion
            // stay saved.
            var preview = await _calculator.CalculateAsync(complement, _formula);
            complement.TotalCost = preview.TotalUnitCost;
            complement.SuggestedPrice = preview.SuggestedPrice;

            complement.UpdatedAt = DateTime.UtcNow;
            // The superseded version is saved before the new one.
            if (previous is not null)
            {
                previous.UpdatedAt = DateTime.UtcNow;
                await _costSheets.SaveAsync(previous);
            }

            await _costSheets.SaveAsync(complement);
            // Logs one audit entry per published complement, with its name and version number.
            await _audit.LogAsync("cost_sheet.published", AuditCategory.Data,
                string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_Audit_CostSheetPublished"), complement.Name, number),
                "CostSheet", complement.Id);
        }
    }

    /// <summary>
    /// Maps a row number to its parameter key. "4.1", "6.1" and "7.1" share "salaryshare", and any
    /// other number gives an empty key.
    /// </summary>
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

    /// <summary>
    /// Builds the parameter text for a key from the raw inputs, with blank inputs shown as "—". The
    /// three overhead keys share one template with different inputs. "adjusted" also appends the
    /// suggestion text, after " · ", when a suggestion exists.
    /// </summary>
    private string ParamTextOf(string key)
    {
        string P(string input) => string.IsNullOrWhiteSpace(input) ? "—" : input.Trim();

        return key switch
        {
            "vacations" => F("Str_CostSheet_ParamText_Vacations", P(VacationPercentInput)),
            "production" => F("Str_CostSheet_ParamText_OfDirectSalary", P(ProductionOverheadPercentInput)),
            "admin" => F("Str_CostSheet_ParamText_OfDirectSalary", P(AdminOverheadPercentInput)),
            "distribution" => F("Str_CostSheet_ParamText_OfDirectSalary", P(DistributionOverheadPercentInput)),
            "salaryshare" => F("Str_CostSheet_ParamText_SalaryShare", P(OverheadSalarySharePercentInput)),
            "taxes" => F("Str_CostSheet_ParamText_Taxes", P(PayrollTaxPercentInput), P(SalesTaxPercentInput)),
            "margin" => F("Str_CostSheet_ParamText_Margin", P(MarginPercentInput)),
            "suggested" => F("Str_CostSheet_ParamText_Suggested", P(SuggestedPriceInput)),
            "adjusted" => F("Str_CostSheet_ParamText_Adjusted", P(AdjustedUnitPriceInput))
                          + (HasAdjustedSuggestion ? " · " + AdjustedSuggestionText : string.Empty),
            _ => string.Empty
        };
    }

    /// <summary>Las cotizaciones para el resumen de la cabecera.</summary>
    public string RatesText => string.Join(
        "\n", SheetRates.Select(row =>
        string.IsNullOrWhiteSpace(row.RateInput)
            ? _systemRates.TryGetValue(row.CurrencyId, out var systemRate) && systemRate > 0
                ? string.Format(
                    CultureInfo.CurrentCulture,
                    _loc.Get("Str_CostSheet_HeaderRateSystem"),
                    row.Code,
                    systemRate.ToString("0.####", CultureInfo.CurrentCulture))
                : string.Format(
                    CultureInfo.CurrentCulture,
                    _loc.Get("Str_CostSheet_HeaderRateNone"),
                    row.Code)
            : string.Format(
                CultureInfo.CurrentCulture,
                _loc.Get("Str_CostSheet_HeaderRateFixed"),
                row.Code,
                row.RateInput.Trim())));

    public string VolumeDisplayText => string.IsNullOrWhiteSpace(MonthlyVolumeInput)
        ? "—"
        : MonthlyVolumeInput.Trim();

    /// <summary>
    /// Appends the percent sign, so "85" shows as "85 %".
    /// </summary>
    public string UtilizationDisplayText => string.IsNullOrWhiteSpace(CapacityUtilizationInput)
        ? "—"
        : CapacityUtilizationInput.Trim() + " %";

    // Drawer de parámetros.

    [RelayCommand]
    private Task OpenParam(string? key) => key is null
        ? Task.CompletedTask
        : OpenParamAsync(key);

    /// <summary>
    /// Opens the general data drawer for "header" and a parameter editor for any other key, and
    /// does nothing on read-only sheets or when no editor is built. After the drawer closes, the
    /// name check and the text and labor row refreshes always run, but the autosave runs only when
    /// the drawer was accepted.
    /// </summary>
    private async Task OpenParamAsync(string key, string? rowLabel = null, string? focusKey = null)
    {
        if (IsReadOnly)
            return;

        var editor = key == "header" ? BuildGeneralDataDrawer(focusKey) : BuildParamEditor(key, rowLabel, focusKey);
        if (editor is null)
            return;

        // Captured so the name-taken check runs only when the drawer actually changed the name.
        var nameBefore = Name;
        var accepted = await _dialogs.ShowCustomDrawerAsync(editor.Title, editor, DrawerWidth.Standard);
        if (Name != nameBefore)
            await WarnIfNameIsTakenAsync();

        OnPropertyChanged(nameof(RatesText));
        OnPropertyChanged(nameof(GeneralDataSummaryText));
        UpdateLaborFixedRows();
        if (accepted)
            RequestAutoSave();
    }

    /// <summary>
    /// El drawer de datos generales de la hoja.
    /// </summary>
    public CostSheetParamEditorViewModel BuildGeneralDataDrawer(string? focusKey = null)
        => BuildParamEditor("header", null, focusKey);

    /// <summary>
    /// Renombrar: abre el drawer de la cabecera con el foco en el nombre.
    /// </summary>
    [RelayCommand]
    private Task RenameSheet() => OpenParamAsync("header", focusKey: "param:name");

    // Avisa si otra ficha ya usa el nombre (recortado, sin distinguir
    // mayúsculas), sin contar esta ni la ficha de la que deriva.
    private async Task WarnIfNameIsTakenAsync()
    {
        // Looks at only the first 20 current sheets that the name filter returns. It skips this
        // sheet and the sheet it was derived from, and compares trimmed names without regard to
        // case.
        var name = Name.Trim();
        var history = await _costSheets.GetCurrentPageAsync(_session.OrganizationId, 0, 20, name);
        if (history.Items.Any(sheet => sheet.Id != _current?.Id && sheet.Id != _baseSheetId
                                       && string.Equals(sheet.Name?.Trim(), name, StringComparison.OrdinalIgnoreCase)))
        {
            await _dialogs.AlertAsync(_loc.Get("Str_CostSheet_NameTakenTitle"),
                string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_CostSheet_NameTaken"), name),
                _loc.Get("Str_Common_Accept"));
        }
    }
}
