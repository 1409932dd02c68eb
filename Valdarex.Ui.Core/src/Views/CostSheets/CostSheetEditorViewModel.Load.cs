/*
 * Loads the organization's figures for the last closed month and turns them into a business volume
 * and one expense row per category average, then keeps the sheet's rows, the excluded list and the
 * volume in step with those figures. OpenSystemAsync and RefreshFromSystemAsync both hold _gate
 * while they run LoadSystemDataAsync, then MarkSystemValuesAsync, then the row work. That order
 * fills _period, _averages, _systemVolume and _rowMap before any row is created or compared.
 * Expense rows live either in Lines or in _excluded, so every duplicate check looks at both lists.
 * Volume changes go through SetVolume, which writes the input and then gives every expense row the
 * same yield. The rest maps tab keys, restores per-user tab and fold state, and raises change
 * notifications for the missing-data summary and the tab badges.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Valdarex.Recipes;
using Valdarex.Recipes.Entities;
using Valdarex.Recipes.Enums;
using Valdarex.Recipes.ValueObjects;
using Valdarex.Ui.Core.Formatting;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Valdarex.Ui.Core.Views.CostSheets;

/// <summary>
/// Ficha de costos — carga de los datos del sistema, volumen mensual, pestañas y el «Lo que falta».
/// </summary>
public partial class CostSheetEditorViewModel : ObservableObject, ICostSheetRowHost, IDisposable, ICostSheetLineEditorSource
{
    /// <summary>Divisas distintas de la base usadas en las filas de la ficha.</summary>
    private List<Guid> ForeignCurrenciesUsedOnScreen() =>
        Lines.Select(l => l.CurrencyId)
            .Distinct()
            .Where(c => c != _baseCurrencyId && c != Guid.Empty)
            .ToList();

    /// <summary>
    /// A null, empty or whitespace-only description shows the localized unnamed label, so a row
    /// never displays as blank.
    /// </summary>
    private string DisplayName(CostSheetLineRow row) =>
        string.IsNullOrWhiteSpace(row.Description) ? _loc.Get("Str_CostSheet_Unnamed") : row.Description;

    /// <summary>
    /// Matches the single month that LoadSystemDataAsync passes to LastCompleteMonths.
    /// </summary>
    internal static int AveragePeriodMonthsForTest => 1;

    // --- Expuestas a la vista ---------------------------------------------------------

    /// <summary>El período de la ficha, legible y en la cultura actual: el fijado en la ficha o,
    /// si no lo hay, el del sistema.</summary>
    public string PeriodText
    {
        get
        {
            var culture = System.Globalization.CultureInfo.CurrentCulture;
            // The pinned period wins only when both ends are set. With just one end set, the
            // system period is shown instead.
            if (_periodFrom is { } pinnedFrom && _periodTo is { } pinnedTo)
                return CostSheetPeriodFormat.Format(pinnedFrom, pinnedTo, culture);
            // Before the system period is loaded (no months, or a default From), the text is empty
            // rather than a formatted default date.
            return _period.Months <= 0 || _period.From == default
                ? string.Empty
                : CostSheetPeriodFormat.Format(_period.From, _period.To, culture);
        }
    }

    /// <summary>
    /// Always formats the system period, never the pinned one, so it names the month the pending
    /// figures come from.
    /// </summary>
    public string SystemUpdatesText => string.Format(
        System.Globalization.CultureInfo.CurrentCulture, _loc.Get("Str_CostSheet_SystemUpdates"),
        CostSheetPeriodFormat.Format(_period.From, _period.To,
            System.Globalization.CultureInfo.CurrentCulture));

    /// <summary>
    /// Callers treat a null result or a value of zero or less as no volume. The expense rows then
    /// fall back to a yield of 1, and the volume is flagged as needing an estimate.
    /// </summary>
    private decimal? Volume() => ParseNumber(MonthlyVolumeInput);

    /// <summary>El volumen sigue al del negocio mientras la ficha es editable y nueva o borrador.</summary>
    private bool FollowsBusinessVolume => !IsReadOnly && (_current == null || _current.IsDraft);

    /// <summary>
    /// Passes userInitiated as false. Recalculation starts only after the refresh has released the
    /// gate.
    /// </summary>
    private async Task RefreshAndRecalculateAsync(bool addMissingCategories, bool overwriteVolume)
    {
        await RefreshFromSystemAsync(addMissingCategories, overwriteVolume, false);
        await RecalculateAsync();
    }

    private async Task OpenSystemAsync()
    {
        // Serializes this load with RefreshFromSystemAsync, so two passes never rebuild Lines and
        // _excluded at the same time.
        await _gate.WaitAsync();
        try
        {
            // Materials and system data are loaded before MarkSystemValuesAsync runs, so the
            // values it marks are already in place.
            await LoadMaterialsAsync();
            await LoadSystemDataAsync();
            await MarkSystemValuesAsync();

            // A new sheet gets its rows from the averages. An opened sheet keeps its saved rows
            // and only rebuilds the excluded list.
            if (_current == null)
            {
                // Ficha nueva: las filas salen del sistema.
                ApplyFromSystem(addMissingCategories: true, overwriteVolume: true);
                // El punto de partida mínimo de suministros: LUZ, AGUA e INTERNET en 0, solo cuando
                // la ficha arranca desde cero (no al completar una existente).
                if (SeedsUtilityLines) AddDefaultUtilityLines();
            }
            else
            {
                // Una ficha abierta: la lista apartada se rehace desde los promedios.
                RebuildExcluded();
                FollowBusinessVolume();     // el volumen aún no aceptado sigue al vigente
            }
            // The volume texts and the update flag are computed last, after the rows and the
            // volume have settled in either branch.
            UpdateVolumeTexts();
            UpdateSystemUpdates();
        }
        finally
        {
            // Released in finally, so a failed load does not block every later refresh behind the
            // gate.
            _gate.Release();
        }
    }

    /// <summary>Punto de partida mínimo de suministros: los servicios básicos LUZ, AGUA e INTERNET
    /// en 0, que <see cref="OpenSystemAsync"/> añade a una ficha nueva.</summary>
    public bool SeedsUtilityLines { get; init; }

    /// <summary>
    /// Matches on the official row, not on the description, so a renamed electricity line still
    /// counts as present. Internet goes to the general other-expenses row, with the Other line type.
    /// </summary>
    private void AddDefaultUtilityLines()
    {
        // Filas OFICIALES, no nombres.
        var utilities = new[] { (OfficialRow.Electricity, CostSheetLineType.Energy),
                                (OfficialRow.Water, CostSheetLineType.Water),
                                (OfficialRow.Other, CostSheetLineType.Other) };
        foreach (var (category, type) in utilities)
        {
            // Nunca duplicar las filas de gasto: si la ficha ya lleva una de esa fila, no se añade.
            var existing = Lines.Concat(_excluded).Any(l => l.SelectedRowChoice?.Row == category);
            if (!existing)
            {
                var line = NewLineRow(CostSheetSection.Expense);
                // Type, label, name (its official row's, as AddUtilityExpenseAsync gives) and row
                // choice are set inside Quiet, before LoadInputs and before Host is assigned. If
                // ExpenseRowOptions has no entry for the category, the choice stays null.
                line.Quiet(() =>
                {
                    line.Type = type;
                    line.TypeLabel = LabelOf(type);
                    line.Description = _loc.Get("Str_CostSheet_RowChoice_" + category);
                    line.SelectedRowChoice = ExpenseRowOptions.FirstOrDefault(r => r.Row == category);
                });
                line.LoadInputs();
                line.Host = this;
                Lines.Add(line);
            }
        }
        // Sections and HasLines are refreshed once, after all additions. This happens even when
        // nothing was added.
        RebuildSections();
        OnPropertyChanged(nameof(HasLines));
    }

    private async Task LoadSystemDataAsync()
    {
        // La ficha cubre el último mes cerrado: un mes en curso mezclaría ventas parciales; un mes
        // cerrado del todo no cambia.
        _period = CostSheetPeriod.LastCompleteMonths(Today(), 1);
        // Everything derived below comes from this one snapshot, keyed by organization and period.
        var data = await _sourceData.LoadAsync(_session.OrganizationId, _period);

        _data = data;
        // Blank category names are replaced with a copy carrying the unnamed label. Rows created
        // from the averages therefore always have a description.
        _averages =
        [
            .. CostSheetAutoFill.ExpenseAverages(_data, _period)
                .Select(a => string.IsNullOrWhiteSpace(a.CategoryName)
                    ? a with { CategoryName = _loc.Get("Str_CostSheet_Unnamed") }
                    : a)
        ];
        // May be null. Null means there is no business volume to follow or compare against.
        _systemVolume = CostSheetAutoFill.BusinessUnitsPerMonth(_data, _period);

        var rows = await _expenseRowRepo.GetAllAsync(_session.OrganizationId);
        // An entry with a null value means the category was saved as having no official row. A
        // category with no entry has no saved choice yet. A duplicate ExpenseCategoryId makes
        // ToDictionary throw.
        _rowMap = rows.ToDictionary(r => r.ExpenseCategoryId, r => (OfficialRow?)r.Row);
        // Both period texts read _period, so they are raised again once it changes.
        OnPropertyChanged(nameof(PeriodText));
        OnPropertyChanged(nameof(SystemUpdatesText));
    }

    /// <summary>El origen de las filas de gasto, con el período, en el idioma actual.</summary>
    private string ExpenseOriginText() => string.Format(
        System.Globalization.CultureInfo.CurrentCulture,
        _loc.Get("Str_CostSheet_OriginExpense"), PeriodText);

    // El origen de una fila de insumo: la fecha de compra, si la hay.
    private string PurchaseOriginText(DateTime? when) => when is { } date
        ? string.Format(System.Globalization.CultureInfo.CurrentCulture,
            _loc.Get("Str_CostSheet_OriginPurchase"), LocalDay.ToLocal(date))
        : _loc.Get("Str_CostSheet_OriginNoPurchase");

    /// <summary>
    /// Rehace la lista de excluidos con las categorías de gasto que la ficha aún no muestra.
    /// </summary>
    private void RebuildExcluded()
    {
        // Only rows whose source is Expense count, taken from both lists, so a category already
        // shown or already excluded is never created twice.
        var existing = Lines.Concat(_excluded)
            .Where(r => r.Source == CostSheetLineSource.Expense)
            .Select(r => r.SourceId).ToHashSet();
        foreach (var average in _averages)
        {
            if (existing.Contains(average.CategoryId))
                continue;
            // Solo las categorías marcadas sin fila oficial vuelven a la lista apartada.
            if (!_rowMap.TryGetValue(average.CategoryId, out var row) || row is not null)
                continue;
            CreateExpenseRow(average);
        }
        RebuildSections();
    }

    /// <summary>
    /// Fija el período del sistema, actualiza las filas marcadas que no se ajustaron a mano y, si
    /// se pide, crea las filas de las categorías de gasto que faltan.
    /// </summary>
    private void ApplyFromSystem(bool addMissingCategories, bool overwriteVolume)
    {
        // Pins the sheet to the system period. From here on PeriodText uses the pinned pair.
        _periodFrom = _period.From;
        _periodTo = _period.To;
        OnPropertyChanged(nameof(PeriodText));
        // The volume is updated before any rows are created, so new expense rows take the current
        // volume as their yield.
        FollowBusinessVolume();

        // Only marked rows that were not adjusted by hand and whose values differ get the system
        // values. Hand-edited rows keep theirs. The currency code is then re-read from the row's
        // CurrencyId.
        foreach (var row in Lines.Concat(_excluded).ToList())
        {
            if (row is { IsFromSystem: true, IsAdjusted: false }
                && row.SystemValues is { } system && !row.SameAs(system))
            {
                row.ApplySystem(system);
                row.CurrencyCode = CodeOf(row.CurrencyId);
            }
        }

        if (addMissingCategories)
        {
            // _bulk stays true only while the missing rows are created, and finally resets it even
            // if creation throws.
            _bulk = true;
            try
            {
                // The set is built once before the loop, from both lists, so only categories
                // absent from the whole sheet are created.
                var existing = Lines.Concat(_excluded)
                    .Where(r => r.Source == CostSheetLineSource.Expense)
                    .Select(r => r.SourceId).ToHashSet();
                foreach (var average in _averages)
                {
                    if (!existing.Contains(average.CategoryId))
                        CreateExpenseRow(average);
                }
            }
            finally
            {
                _bulk = false;
            }
        }

        // Origin texts are refreshed only for expense rows in Lines, so they name the newly pinned
        // period.
        foreach (var row in Lines.Where(r => r.Source == CostSheetLineSource.Expense))
            row.OriginText = ExpenseOriginText();

        RebuildSections();
        OnPropertyChanged(nameof(HasLines));
        UpdateVolumeTexts();
    }

    /// <summary>
    /// Una fila de gasto con el promedio mensual de la categoría. Sin fila oficial guardada se
    /// sugiere una por el nombre; si la categoría está marcada sin fila, va a la lista apartada.
    /// </summary>
    private void CreateExpenseRow(ExpenseAverage average)
    {
        // Example: a category with no saved entry gets SuggestRow applied to its name and is
        // flagged NeedsRowChoice. If SuggestRow returns null, the row goes to _excluded. A
        // category saved with null also goes there, without the flag.
        var suggested = false;
        if (!_rowMap.TryGetValue(average.CategoryId, out var officialRow))
        {
            officialRow = CostSheetAutoFill.SuggestRow(average.CategoryName);
            suggested = true;
        }

        // A null official row is typed as Other. The total cost is the monthly average, and the
        // yield is the sheet volume (for example 350) or 1 when the volume is empty or zero.
        var line = new CostSheetLine
        {
            Type = CostSheetAutoFill.LineTypeOf(officialRow.GetValueOrDefault(OfficialRow.Other)),
            Description = average.CategoryName,
            CurrencyId = _baseCurrencyId,
            TotalCost = average.MonthlyAverage,
            Yield = Volume() is { } volume && volume > 0 ? volume : 1m,
            Source = CostSheetLineSource.Expense,
            SourceId = average.CategoryId
        };

        var row = RowOf(line);
        // Only the total cost is recorded as the system value. Later comparisons in
        // ApplyFromSystem and UpdateSystemUpdates check it against this.
        row.SystemValues = new LineSystemValues(null, average.MonthlyAverage, null, null, null);
        row.OriginText = ExpenseOriginText();
        row.NeedsRowChoice = suggested;

        if (officialRow is null)
        {
            // Excluded rows quietly take the last entry of ExpenseRowOptions and are marked
            // IsExcluded before joining _excluded.
            row.Quiet(() => row.SelectedRowChoice = ExpenseRowOptions.LastOrDefault());
            row.IsExcluded = true;
            _excluded.Add(row);
            return;
        }

        Lines.Add(row);
    }

    private async Task RefreshFromSystemAsync(bool addMissingCategories, bool overwriteVolume, bool userInitiated)
    {
        // Unlike OpenSystemAsync, this path does not reload materials and does not seed utility
        // lines.
        await _gate.WaitAsync();
        try
        {
            await LoadSystemDataAsync();
            await MarkSystemValuesAsync();
            ApplyFromSystem(addMissingCategories, overwriteVolume);
            UpdateSystemUpdates();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Enabled only while the sheet is editable and UpdateSystemUpdates has found something to
    /// apply.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanUpdateFromSystem))]
    private async Task UpdateFromSystem()
    {
        // Clears any earlier error before refreshing.
        ErrorMessage = string.Empty;
        // The volume is overwritten only when the user has not moved it away from the business
        // figure.
        await RefreshFromSystemAsync(addMissingCategories: true, overwriteVolume: !IsVolumeAdjusted, userInitiated: true);
        StatusMessage = _loc.Get("Str_CostSheet_SystemUpdated");
        await RecalculateAsync();
        // Auto-save is requested after recalculation, so the saved sheet holds the updated totals.
        RequestAutoSave();
    }

    /// <summary>
    /// Depends on both IsEditable and HasSystemUpdates.
    /// </summary>
    private bool CanUpdateFromSystem() => IsEditable && HasSystemUpdates;

    /// <summary>Hay algo del sistema que la vista aún no muestra: una fila con un valor distinto del
    /// que la ficha tiene, o una categoría nueva. Sin nada de eso, Actualizar no es un botón.</summary>
    private void UpdateSystemUpdates()
    {
        // True when a marked, unadjusted row differs from its system values, or when an average
        // has no row yet.
        bool VisibleDiff()
        {
            // Solo cuentan las filas MARCADAS (`IsFromSystem`) que no se ajustaron a mano.
            bool DiffersFromSystem(CostSheetLineRow r) => r is { IsFromSystem: true, IsAdjusted: false }
                                                          && r.SystemValues is { } system && !r.SameAs(system);
            // Both lists are checked, so a pending change on an excluded row also enables Update.
            if (Lines.Concat(_excluded).Any(DiffersFromSystem))
                return true;

            // …o una categoría nueva, solo si hay ficha con período.
            if (_current is not { PeriodFrom: not null })
                return false;

            var shown = Lines.Concat(_excluded)
                .Where(r => r.Source == CostSheetLineSource.Expense).Select(r => r.SourceId).ToHashSet();
            // Any category average with no expense row in either list counts as new.
            return _averages.Any(a => !shown.Contains(a.CategoryId));
        }

        // A read-only sheet never reports updates, whatever the data shows.
        HasSystemUpdates = VisibleDiff() && IsEditable;
    }

    /// <summary>
    /// Vuelve el volumen a la cifra del negocio mientras la ficha lo sigue y la persona no lo ha
    /// editado (<see cref="CostSheetAutoFill.EffectiveVolume"/>).
    /// </summary>
    private void FollowBusinessVolume()
    {
        // Skips when the sheet does not follow the business, when the user edited the volume, or
        // when EffectiveVolume gives no figure. Otherwise that figure becomes the volume.
        if (!FollowsBusinessVolume || _volumeEdited || CostSheetAutoFill.EffectiveVolume(_defaults.MonthlyVolume, _systemVolume) is not { } senior)
            return;

        SetVolume(senior);
    }

    /// <summary>Pone la cifra exacta y las filas de Gasto al mismo volumen.</summary>
    private void SetVolume(decimal volume)
    {
        // The previous flag is restored rather than cleared, so a call made while parameters are
        // already loading keeps the flag set after it returns.
        var previous = _loadingParameters;
        _loadingParameters = true;
        try
        {
            // Rounded to four decimals, for example 123.456789 becomes 123.4568 before formatting.
            MonthlyVolumeInput = FormatNumber(Math.Round(volume, 4));
        }
        finally
        {
            _loadingParameters = previous;
        }

        // Yields are synced from the value read back through Volume(), so the rows match the text
        // that was actually written.
        SyncExpenseYields();
        UpdateVolumeTexts();
    }

    /// <summary>Iguala el rendimiento de las filas de Gasto al volumen de la ficha.</summary>
    private void SyncExpenseYields()
    {
        // A missing or non-positive volume gives a yield of 1, the same fallback CreateExpenseRow
        // uses.
        var yield = Volume() is { } volume && volume > 0 ? volume : 1m;
        // Selects by Section rather than Source, so hand-added expense lines such as the seeded
        // utilities also take the volume.
        foreach (var row in Lines.Concat(_excluded).Where(r => r.Section == CostSheetSection.Expense))
        {
            row.Yield = yield;
            // Each row is recomputed right after its yield changes, so its figures reflect the new
            // yield.
            row.Recompute();
        }
    }

    /// <summary>
    /// Pinta el ajuste, el origen y las advertencias del volumen, que se calculan de las mismas
    /// entradas (la cifra, el período y lo que declara el sistema).
    /// </summary>
    private void UpdateVolumeTexts()
    {
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        var volume = Volume();
        // Example: a system volume of 400 with an input of 420 counts as adjusted. An empty or
        // zero input never counts as adjusted.
        IsVolumeAdjusted = _systemVolume is { } derived && volume is > 0 && volume != derived;
        VolumeNeedsReview = CostSheetAutoFill.VolumeDiffersFromSales(volume, _systemVolume);
        // Needs an estimate whenever the volume is null, zero or negative.
        VolumeNeedsEstimate = !(volume is > 0);
        // The system figure is shown with up to two decimals, so 412.5 appears as 412.5 and 412 as
        // 412. Without a system figure, the text depends on whether a product is set.
        VolumeOriginText = _systemVolume is { } senior
            ? string.Format(culture, _loc.Get("Str_CostSheet_VolumeFromSales"),
                senior.ToString("0.##", culture), PeriodText)
            : _loc.Get(HasProduct ? "Str_CostSheet_VolumeNoSales" : "Str_CostSheet_VolumeManual");
    }

    /// <summary>
    /// El código, la unidad y el precio comercial del producto bajo la casilla de volumen.
    /// </summary>
    private async Task LoadProductInfoAsync()
    {
        // Reset first, so a sheet without a product, or a product that is not found, shows blanks
        // and a dash.
        ProductCode = string.Empty;
        ProductUnitText = string.Empty;
        ProductSalePriceText = "—";

        if (_productId is not { } productId)
            return;

        var product = await _products.GetByIdAsync(productId);
        // A missing product leaves the code and unit blank. The unit is matched by id among the
        // loaded Units.
        ProductCode = product?.Barcode ?? string.Empty;
        ProductUnitText = Units.FirstOrDefault(u => u.Id == product?.UnitOfMeasureId)?.Name ?? string.Empty;

        // El precio comercial en la MONEDA BASE.
        var price = (await _products.GetPricesAsync(productId))
            .FirstOrDefault(p => p.CurrencyId == _baseCurrencyId);
        // With no price in the base currency, the dash stays. Otherwise the price is shown with
        // two decimals in the current culture.
        ProductSalePriceText = price?.Price.ToString("N2", System.Globalization.CultureInfo.CurrentCulture) ?? "—";
    }

    /// <summary>La clave de cada pestaña, la que manda la vista.</summary>
    private static string KeyOf(CostSheetTab tab) => tab switch
    {
        CostSheetTab.Material => "material",
        CostSheetTab.Salary => "salary",
        CostSheetTab.Expenses => "expenses",
        _ => "sheet"
    };

    /// <summary>
    /// Each flag only compares CurrentTab. No change notification is raised here.
    /// </summary>
    public bool IsSheetTab => CurrentTab == CostSheetTab.Sheet;
    public bool IsMaterialTab => CurrentTab == CostSheetTab.Material;
    public bool IsSalaryTab => CurrentTab == CostSheetTab.Salary;
    public bool IsExpensesTab => CurrentTab == CostSheetTab.Expenses;

    /// <summary>
    /// Por NOMBRE, no por índice: la vista manda la clave y el propio tipo la traduce.
    /// </summary>
    [RelayCommand]
    private void SetTab(string key)
    {
        // Matching is ordinal and case-sensitive. An unknown key leaves the tab unchanged. Because
        // unlisted tabs all map to "sheet", that key selects the first such tab in enum order.
        foreach (CostSheetTab tab in Enum.GetValues<CostSheetTab>())
            if (string.Equals(KeyOf(tab), key, StringComparison.Ordinal))
            {
                CurrentTab = tab;
                return;
            }
    }

    /// <summary>La vista habla en positivo — la casilla se llama «Ver datos generales» — y el
    /// modelo guarda el plegado.</summary>
    public bool IsGeneralDataExpanded
    {
        // Inverts the stored fold state, so binding to either property reads the same state.
        get => !IsGeneralDataFolded;
        set => IsGeneralDataFolded = !value;
    }

    /// <summary>Abre los datos generales de forma temporal.</summary>
    internal void ForceGeneralDataOpen() { _foldIsTemporary = true; IsGeneralDataFolded = false; _foldIsTemporary = false; }

    /// <summary>Devuelve el estado que el usuario escogió.</summary>
    internal void ReleaseGeneralDataOpen() => RestoreGeneralDataFold();

    /// <summary>
    /// Flips the stored fold state directly. Through ForceGeneralDataOpen, by contrast, it is set
    /// with _foldIsTemporary raised.
    /// </summary>
    [RelayCommand]
    private void ToggleGeneralData() => IsGeneralDataFolded = !IsGeneralDataFolded;

    /// <summary>
    /// Folded only when there is a user id, a saved entry for that user, and that entry is true.
    /// Any other case opens the card.
    /// </summary>
    private void RestoreGeneralDataFold() =>
        IsGeneralDataFolded = _session.UserId != Guid.Empty
                              && GeneralDataFoldedByUser.TryGetValue(_session.UserId, out var folded)
                              && folded;

    /// <summary>Una línea bajo la barra de pestañas con lo que lleva arriba, mientras la tarjeta
    /// está plegada. Trae los valores, no el nombre del campo.</summary>
    public string GeneralDataSummaryText
    {
        get
        {
            // Blank name or product fields show a dash, so the parts always line up. The volume
            // part always uses the localized format.
            var parts = new List<string>
            {
                string.IsNullOrWhiteSpace(Name) ? "—" : Name,
                string.IsNullOrWhiteSpace(ProductName) ? "—" : ProductName,
                string.Format(System.Globalization.CultureInfo.CurrentCulture,
                              _loc.Get("Str_CostSheet_GdSummaryVolume"), VolumeDisplayText)
            };

            // Rates are stored one per line and are joined here with commas, so the summary stays
            // on one line.
            if (HasSheetRates)
                parts.Add(string.Join(", ", RatesText.Split('\n')));

            // Example: a name, a product and a volume text become "name · product · volume".
            return string.Join(" · ", parts);
        }
    }

    /// <summary>
    /// Restores the fold state, the missing panel state and the last tab from per-user maps. A
    /// sheet opened with no user id falls back to folded false, collapsed and the Sheet tab.
    /// </summary>
    private void RestoreTab()
    {
        RestoreGeneralDataFold();
        MissingExpanded = _session.UserId != Guid.Empty
                          && MissingExpandedByUser.TryGetValue(_session.UserId, out var expanded)
                          && expanded;

        // Al abrir el formulario: volver a la pestaña que dejó, por usuario.
        CurrentTab = _session.UserId != Guid.Empty
                     && LastTabByUser.TryGetValue(_session.UserId, out var last)
                     ? last
                     : CostSheetTab.Sheet;

        // A complement sheet cannot land on Sheet or Expenses, so it is moved to Material.
        if (IsComplement && CurrentTab is CostSheetTab.Sheet or CostSheetTab.Expenses)
            CurrentTab = CostSheetTab.Material;
        // Checked last, so an expenses sheet always opens on Expenses, even after the complement
        // redirect.
        if (IsExpenses)
            CurrentTab = CostSheetTab.Expenses;
    }

    /// <summary>
    /// La pestaña a la que pertenece cada sección del «Lo que falta».
    /// </summary>
    public static CostSheetTab TabOf(CostSheetMissingSection section) => section switch
    {
        CostSheetMissingSection.Recipe => CostSheetTab.Material,
        CostSheetMissingSection.Labor => CostSheetTab.Salary,
        CostSheetMissingSection.Expenses => CostSheetTab.Expenses,
        _ => CostSheetTab.Sheet
    };

    // Los avisos de cada sección, y los faltantes y datos por confirmar de toda la ficha.
    public int SheetIssueCount => Missing.Count(m => m.Section == CostSheetMissingSection.Sheet);
    public int RecipeIssueCount => Missing.Count(m => m.Section == CostSheetMissingSection.Recipe);
    public int LaborIssueCount => Missing.Count(m => m.Section == CostSheetMissingSection.Labor);
    public int ExpensesIssueCount => Missing.Count(m => m.Section == CostSheetMissingSection.Expenses);
    public int MissingCount => Missing.Count(m => m.IsMissing);
    public int ReviewCount => Missing.Count(m => m.IsReview);

    // Las bolitas de cada pestaña: cada una cuenta los avisos de su pestaña.
    public int SheetBadge => SheetIssueCount;
    /// <summary>
    /// Each badge shows its section's issue count. The IsMissing flags below only decide how it is
    /// shown.
    /// </summary>
    public int MaterialBadge => RecipeIssueCount;
    public int SalaryBadge => LaborIssueCount;
    public int ExpensesBadge => ExpensesIssueCount;
    public bool SheetBadgeIsMissing => HasMissingIn(CostSheetMissingSection.Sheet);
    public bool MaterialBadgeIsMissing => HasMissingIn(CostSheetMissingSection.Recipe);
    public bool SalaryBadgeIsMissing => HasMissingIn(CostSheetMissingSection.Labor);
    public bool ExpensesBadgeIsMissing => HasMissingIn(CostSheetMissingSection.Expenses);
    /// <summary>
    /// Only entries flagged IsMissing count. Entries that only need review do not.
    /// </summary>
    private bool HasMissingIn(CostSheetMissingSection section) => Missing.Any(m => m.Section == section && m.IsMissing);

    /// <summary>El texto del botón que abre o cierra el panel de faltantes.</summary>
    public string MissingToggleText =>
        _loc.Get(MissingExpanded ? "Str_CostSheet_MissingHide" : "Str_CostSheet_MissingShow");

    /// <summary>Abre o cierra el panel de faltantes.</summary>
    [RelayCommand]
    private void ToggleMissing() => MissingExpanded = !MissingExpanded;

    /// <summary>El resumen sale en rojo solo si hay faltantes.</summary>
    public bool MissingSummaryIsRed => MissingCount > 0;

    /// <summary>El resumen de faltantes y de datos por confirmar, con los avisos silenciados.</summary>
    public string MissingSummaryText
    {
        // Shows missing and review counts, with a silenced note added only when some warnings are
        // silenced. One silenced warning uses its own singular text.
        get
        {
            var text = string.Format(System.Globalization.CultureInfo.CurrentCulture,
                                     _loc.Get("Str_CostSheet_MissingSummary"), MissingCount, ReviewCount);

            if (Silenced.Count == 0)
                return text;

            var quiet = Silenced.Count == 1
                ? _loc.Get("Str_CostSheet_SilencedOne")
                : string.Format(System.Globalization.CultureInfo.CurrentCulture,
                                _loc.Get("Str_CostSheet_SilencedMany"), Silenced.Count);

            return $"{text} · {quiet}";
        }
    }

    /// <summary>Avisa de todo lo que se pinta del «Lo que falta»: el resumen y las bolitas.</summary>
    private void NotifyBadges()
    {
        // Every computed badge property is raised together, since none of them notifies on its
        // own.
        OnPropertyChanged(nameof(MissingSummaryText));
        OnPropertyChanged(nameof(MissingSummaryIsRed));
        OnPropertyChanged(nameof(SheetBadge));
        OnPropertyChanged(nameof(MaterialBadge));
        OnPropertyChanged(nameof(SalaryBadge));
        OnPropertyChanged(nameof(ExpensesBadge));
        OnPropertyChanged(nameof(SheetBadgeIsMissing));
        OnPropertyChanged(nameof(MaterialBadgeIsMissing));
        OnPropertyChanged(nameof(SalaryBadgeIsMissing));
        OnPropertyChanged(nameof(ExpensesBadgeIsMissing));
    }

    /// <summary>
    /// Fixed rows do nothing on a read-only sheet. Openable fixed rows open the vacations
    /// parameter. Any other row opens the line editor. Neither call is awaited.
    /// </summary>
    void ICostSheetRowHost.OpenRow(CostSheetLineRow row)
    {
        // Las filas fijas se abren por su parámetro, solo si la ficha es editable.
        if (row.IsFixed)
        {
            if (!IsEditable)
                return;
            if (row.IsOpenable)
                OpenParamAsync("vacations", null, null);
            return;
        }

        OpenLineAsync(row);
    }

    /// <summary>
    /// Only InvalidOperationException and NotSupportedException become ErrorMessage. Any other
    /// exception from EditLineAsync propagates out of the task.
    /// </summary>
    private async Task OpenLineAsync(CostSheetLineRow row, string? focusField = null)
    {
        try
        {
            await EditLineAsync(row, focusField);
        }
        catch (Exception ex) when (ex is InvalidOperationException or NotSupportedException)
        {
            ErrorMessage = ex.Message;
        }
    }
}
