/*
 * Drives the cost sheet editor between the stored sheet and the screen. StartNewDraft or
 * LoadVersionAsync copies a CostSheet into the screen's text inputs and rows through
 * LoadParameters. Edits call RequestRecalculation, which tracks a RecalculateAsync run. That run
 * builds a preview sheet from the screen with ReadParametersInto and LineOf, calculates it, and
 * writes the results back into texts and OfficialRows. _gate lets only one recalculation run at a
 * time, and _pending holds background tasks so WhenIdleAsync and Save can wait for them. The flags
 * _settingVersion, _loadingParameters and _syncingMoney are raised only around assignments this
 * code makes itself.
 */
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Catalog.Enums;
using Valdarex.Inventory.Abstractions;
using Valdarex.Recipes;
using Valdarex.Recipes.Abstractions;
using Valdarex.Recipes.Entities;
using Valdarex.Recipes.Enums;
using Valdarex.Recipes.ValueObjects;
using Valdarex.Ui.Core.Formatting;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Diagnostics.CodeAnalysis;

namespace Valdarex.Ui.Core.Views.CostSheets;

public partial class CostSheetEditorViewModel : ObservableObject, ICostSheetRowHost, IDisposable, ICostSheetLineEditorSource
{
    /// <summary>
    /// Vuelve a llenar la lista de versiones del producto: el borrador abierto,
    /// si lo hay, y después cada versión publicada, vigente o archivada.
    /// </summary>
    private async Task ReloadVersionsAsync()
    {
        // The flag stays raised through the rebuild and the SelectedVersion assignment, and the
        // finally block lowers it even if the repository call throws.
        _settingVersion = true;
        try
        {
            // The list is rebuilt from nothing each time. With no product id it stays empty, so
            // SelectedVersion ends up null.
            Versions.Clear();
            if (_productId is { } productId)
            {
                // Only the open draft is listed as a draft, and only if it is not deleted. It gets
                // version number 0 and is never marked current.
                if (_current is { IsDraft: true } draft && draft.DeletedAt is null)
                {
                    Versions.Add(new CostSheetVersionOption(draft.Id, 0, false, _loc.Get("Str_CostSheet_VersionDraft")));
                }

                var culture = System.Globalization.CultureInfo.CurrentCulture;
                foreach (var version in await _costSheets.GetVersionsByProductAsync(productId))
                {
                    // Every version the repository returns that is not current gets the archived
                    // label. For example, version 3 current and versions 1 and 2 archived.
                    var label = version.IsCurrent
                        ? string.Format(culture, _loc.Get("Str_CostSheet_VersionCurrent"), version.VersionNumber)
                        : string.Format(culture, _loc.Get("Str_CostSheet_VersionArchived"), version.VersionNumber);
                    Versions.Add(new CostSheetVersionOption(version.Id, version.VersionNumber, version.IsCurrent, label));
                }
            }

            // Selection is matched by Id. If the open sheet is not in the list, for example a
            // deleted draft, nothing is selected.
            SelectedVersion = _current is null
                ? null
                : Versions.FirstOrDefault(v => v.Id == _current.Id);
        }
        finally
        {
            _settingVersion = false;
        }

        // This is raised after the flag is lowered and outside the try, so it fires only when the
        // rebuild completed.
        OnPropertyChanged(nameof(HasVersions));
    }

    private async Task SwitchToVersionAsync(CostSheetVersionOption option)
    {
        // An id that no longer resolves leaves the editor on the sheet it already had.
        var sheet = await _costSheets.GetByIdAsync(option.Id);
        if (sheet is null)
        {
            return;
        }

        // Loading comes first so the recalculation at the end reads the inputs and rows that this
        // load just filled.
        await LoadVersionAsync(sheet);
        await OpenSystemAsync();
        await RecalculateAsync();
    }

    /// <summary>
    /// Abre una versión. La publicada que le corresponde es, para un borrador,
    /// aquella de la que procede; para una publicada, ella misma si es la vigente.
    /// </summary>
    private async Task LoadVersionAsync(CostSheet sheet)
    {
        LoadVersion(sheet);

        if (sheet.IsDraft)
        {
            // A draft is compared with the version it came from. A draft with no PreviousVersionId
            // has no counterpart and gets null.
            _published = sheet.PreviousVersionId is { } previousId
                ? await _costSheets.GetByIdAsync(previousId)
                : null;
        }
        else
        {
            // An archived published version has no current counterpart, so it gets null.
            _published = sheet.IsCurrent ? sheet : null;
        }

        // A deleted counterpart counts the same as none.
        if (_published is { DeletedAt: not null })
        {
            _published = null;
        }

        // Tags and complement users are refreshed after _published is settled.
        await RefreshTagsAsync();
        await RefreshComplementUsersAsync();
    }

    /// <summary>Muestra una versión guardada: cabecera, parámetros, tasas y filas.</summary>
    private void LoadVersion(CostSheet sheet)
    {
        _current = sheet;
        Kind = sheet.Kind;
        IsArchived = sheet.DeletedAt is not null;
        // A published version that is no longer current is only read.
        IsReadOnly = sheet.Status == CostSheetStatus.Published && !sheet.IsCurrent;
        _volumeEdited = false;
        Name = sheet.Name;
        Write(() =>
        {
            MarginPercentInput = sheet.MarginPercent?.ToString("G", System.Globalization.CultureInfo.CurrentCulture) ?? string.Empty;
            SuggestedPriceInput = sheet.SuggestedPrice?.ToString("N2", System.Globalization.CultureInfo.CurrentCulture) ?? string.Empty;
        });
        LoadParameters(sheet);
        LoadRates(sheet, false);

        _bulk = true;
        try
        {
            Lines.Clear();
            foreach (var line in sheet.Lines.OrderBy(l => l.SortOrder))
                Lines.Add(RowOf(line));
        }
        finally
        {
            _bulk = false;
        }

        _excluded.Clear();
        RebuildSections();
        OnPropertyChanged(nameof(HasLines));
        NotifyDraftState();
    }

    /// <summary>Empieza un documento nuevo con los valores por defecto.</summary>
    private void StartNewDraft(string defaultName)
    {
        // With _current null, BuildPreviewSheet later uses version 0 and Draft status, and
        // EnsureBaseRowsAsync drops any cached base rows.
        _current = null;
        Kind = default;
        _published = null;
        _volumeEdited = false;
        IsArchived = false;
        IsReadOnly = false;
        Name = defaultName;
        // The margin and suggested price are cleared inside Write, so _syncingMoney is raised
        // during both assignments.
        Write(() =>
        {
            MarginPercentInput = string.Empty;
            SuggestedPriceInput = string.Empty;
        });

        // This sheet only seeds the screen inputs. It is never assigned to _current.
        var sheet = new CostSheet
        {
            Name = defaultName,
            BaseCurrencyId = _baseCurrencyId,
        };
        // The order is defaults, then signers, then the screen's current averaging period, so the
        // period set on screen overrides whatever the defaults put there.
        _defaults.ApplyTo(sheet);
        DefaultSigners(sheet);
        sheet.AveragePeriodMonths = AveragePeriodMonths;
        LoadParameters(sheet);
        LoadRates(sheet, true);

        // Rows and exclusions are emptied before sections are rebuilt, so the new draft starts
        // with no lines.
        Lines.Clear();
        _excluded.Clear();
        RebuildSections();
        OnPropertyChanged(nameof(HasLines));
        NotifyDraftState();
    }

    private void LoadParameters(CostSheet sheet)
    {
        // Every input below is assigned while _loadingParameters is raised, and the finally block
        // lowers it even if an assignment throws.
        _loadingParameters = true;
        try
        {
            MonthlyVolumeInput = FormatNumber(sheet.MonthlyVolume);
            LaborNotApplicable = sheet.NotApplicable.HasFlag(CostSheetSections.Labor);
            ExpensesNotApplicable = sheet.NotApplicable.HasFlag(CostSheetSections.Expenses);
            FuelNotApplicable = sheet.NotApplicable.HasFlag(CostSheetSections.Fuel);
            EnergyNotApplicable = sheet.NotApplicable.HasFlag(CostSheetSections.Energy);
            WaterNotApplicable = sheet.NotApplicable.HasFlag(CostSheetSections.Water);
            // This holds the NotApplicable bits other than the five sections that have their own
            // toggles. For example, Labor plus one other flag gives LaborNotApplicable true and
            // leaves only the other flag in _noticeMarks.
            _noticeMarks = sheet.NotApplicable & ~(CostSheetSections.Labor
                | CostSheetSections.Expenses
                | CostSheetSections.Fuel
                | CostSheetSections.Energy
                | CostSheetSections.Water);
            CapacityUtilizationInput = FormatNumber(sheet.CapacityUtilizationPercent);
            VacationPercentInput = FormatNumber(sheet.VacationPercent);
            ProductionOverheadPercentInput = FormatNumber(sheet.ProductionOverheadPercent);
            AdminOverheadPercentInput = FormatNumber(sheet.AdminOverheadPercent);
            DistributionOverheadPercentInput = FormatNumber(sheet.DistributionOverheadPercent);
            OverheadSalarySharePercentInput = FormatNumber(sheet.OverheadSalarySharePercent);
            PayrollTaxPercentInput = FormatNumber(sheet.PayrollTaxPercent);
            SalesTaxPercentInput = FormatNumber(sheet.SalesTaxPercent);
            // N2 adds group separators and always two decimals, unlike FormatNumber. For example,
            // 1234.5 shows as "1,234.50" under en-US.
            AdjustedUnitPriceInput = sheet.AdjustedUnitPrice?.ToString(
                "N2", System.Globalization.CultureInfo.CurrentCulture) ?? string.Empty;
            ReferencePrices = sheet.ReferencePrices ?? string.Empty;
            LoadSigners(sheet);
            // The period is kept in private fields, so PeriodText has to be raised by hand.
            _periodFrom = sheet.PeriodFrom;
            _periodTo = sheet.PeriodTo;
            OnPropertyChanged(nameof(PeriodText));
        }
        finally
        {
            _loadingParameters = false;
        }
    }

    /// <summary>
    /// Null gives an empty string. Otherwise the value shows at most four decimals, with trailing
    /// zeros dropped and no group separator: 12.50 gives "12.5" and 3 gives "3".
    /// </summary>
    private static string FormatNumber(decimal? value)
        => value?.ToString("0.####", System.Globalization.CultureInfo.CurrentCulture) ?? string.Empty;

    /// <summary>
    /// Text that DecimalInput cannot parse, including empty text, becomes null, so the matching
    /// sheet field is cleared rather than kept.
    /// </summary>
    private static decimal? ParseNumber(string text)
        => DecimalInput.TryParse(text, out var value) ? value : null;

    /// <summary>
    /// Does the reverse of LoadParameters, copying the screen inputs into the given sheet.
    /// BuildPreviewSheet calls it for every recalculation.
    /// </summary>
    private void ReadParametersInto(CostSheet sheet)
    {
        sheet.MonthlyVolume = Volume();
        sheet.NotApplicable = NotApplicableFlags();
        ReadRatesInto(sheet);
        sheet.CapacityUtilizationPercent = ParseNumber(CapacityUtilizationInput);
        sheet.VacationPercent = ParseNumber(VacationPercentInput);
        sheet.ProductionOverheadPercent = ParseNumber(ProductionOverheadPercentInput);
        sheet.AdminOverheadPercent = ParseNumber(AdminOverheadPercentInput);
        sheet.DistributionOverheadPercent = ParseNumber(DistributionOverheadPercentInput);
        sheet.OverheadSalarySharePercent = ParseNumber(OverheadSalarySharePercentInput);
        sheet.PayrollTaxPercent = ParseNumber(PayrollTaxPercentInput);
        sheet.SalesTaxPercent = ParseNumber(SalesTaxPercentInput);
        sheet.AdjustedUnitPrice = ParseNumber(AdjustedUnitPriceInput);
        sheet.ReferencePrices = NullIfBlank(ReferencePrices);
        ReadSignersInto(sheet);
        sheet.AveragePeriodMonths = AveragePeriodMonths;
        sheet.PeriodFrom = _periodFrom;
        sheet.PeriodTo = _periodTo;
    }

    /// <summary>
    /// Whitespace-only text becomes null and anything else is trimmed: "  x " becomes "x".
    /// </summary>
    private static string? NullIfBlank(string? text)
        => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    /// <summary>
    /// Añade como primera línea el costo de compra del producto, tomado del
    /// último lote recibido.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanAddPurchaseCost))]
    private async Task AddPurchaseCostLine()
    {
        // The old message is cleared first, because the attempt below may set a new one.
        // Recalculation and auto-save happen only when a line was actually added.
        ErrorMessage = string.Empty;
        if (await TryAddPurchaseCostLineAsync())
        {
            await RecalculateAsync();
            RequestAutoSave();
        }
    }

    /// <returns>
    /// Si se añadió, para que quien lo invoque recalcule y marque el cambio sin
    /// que esto lo cuente dos veces.
    /// </returns>
    private async Task<bool> TryAddPurchaseCostLineAsync()
    {
        // Without a product there is no lot to read, so this returns false without a message.
        if (_productId is not { } productId)
        {
            return false;
        }

        // Only one purchase-cost line is allowed. A second attempt sets a message instead of
        // adding a duplicate.
        if (Lines.Any(l => l.Type == CostSheetLineType.PurchaseCost))
        {
            ErrorMessage = _loc.Get("Str_CostSheet_PurchaseCostAlreadyThere");
            return false;
        }

        // The newest lot by CreatedAt wins. A product with no lots returns false silently.
        var lots = await _lots.GetByProductAsync(_session.OrganizationId, productId);
        var lot = lots.OrderByDescending(l => l.CreatedAt).FirstOrDefault();
        if (lot is null)
        {
            return false;
        }

        // A missing product leaves the unit null through BaseUnitIdOf.
        var product = await _products.GetByIdAsync(productId);
        // The line is one unit at the lot's final unit cost, kept in the lot's cost currency
        // rather than the sheet's base currency.
        var line = new CostSheetLine
        {
            Type = CostSheetLineType.PurchaseCost,
            Description = ProductName,
            CurrencyId = lot.CostCurrencyId,
            Quantity = 1m,
            UnitPrice = lot.FinalUnitCost,
            UnitOfMeasureId = BaseUnitIdOf(product?.UnitOfMeasureId),
            ProductId = productId,
        };
        line.Normalize();

        // Inserting at index 0 makes it the first row. The two properties are raised by hand
        // because they depend on the Lines collection.
        Lines.Insert(0, RowOf(line));
        OnPropertyChanged(nameof(HasLines));
        OnPropertyChanged(nameof(HasPricedMaterialLines));
        return true;
    }

    /// <summary>
    /// La línea viene del último lote en cualquier unidad de la familia; la celda
    /// de unidad solo lista las bases, así que se guarda la base de esa unidad.
    /// </summary>
    private Guid? BaseUnitIdOf(Guid? unitId)
    {
        // Null passes through as null. An id missing from Units, or a unit with no BaseUnitId, is
        // kept as it is.
        if (unitId is not { } id)
        {
            return null;
        }

        var unit = Units.FirstOrDefault(u => u.Id == id);
        return unit?.BaseUnitId ?? id;
    }

    /// <summary>
    /// An unknown currency gives an empty code.
    /// </summary>
    private string CodeOf(Guid currencyId)
        => Currencies.FirstOrDefault(c => c.Id == currencyId)?.Code ?? string.Empty;

    private void Write(Action set)
    {
        // The flag is raised only for the duration of set(), and the finally block lowers it even
        // if set() throws.
        _syncingMoney = true;
        try
        {
            set();
        }
        finally
        {
            _syncingMoney = false;
        }
    }

    public void Dispose()
    {
        // After this, a recalculation that is still running hits ObjectDisposedException on
        // Release, which RecalculateAsync absorbs.
        _gate.Dispose();
        GC.SuppressFinalize(this);
    }

    /// <summary>Recuerda una tarea en curso para poder esperarla.</summary>
    private void Track(Task task)
    {
        // The lock guards the list that WhenIdleAsync prunes and copies, since tasks can be added
        // while it is waiting.
        lock (_pending)
        {
            _pending.Add(task);
        }
    }

    /// <summary>
    /// Row editors reach the same list through this interface, so WhenIdleAsync also waits for
    /// their work.
    /// </summary>
    void ICostSheetLineEditorSource.Track(Task task) => Track(task);

    /// <summary>
    /// Espera a que se termine todo lo que se disparó en segundo plano con
    /// <see cref="Track"/>. Si mientras se espera aparecen tareas nuevas, hay que
    /// seguir hasta que la lista quede vacía.
    /// </summary>
    public async Task WhenIdleAsync()
    {
        // Each pass removes finished tasks and copies the rest under the lock, then waits outside
        // it so Track is never blocked. The loop ends on the first pass that finds nothing
        // pending.
        while (true)
        {
            Task[] pending;
            lock (_pending)
            {
                _pending.RemoveAll(t => t.IsCompleted);
                pending = _pending.ToArray();
            }

            if (pending.Length == 0)
            {
                return;
            }

            // Faulted tasks count as completed, so the next pass removes them. A failure never
            // stops the wait.
            try
            {
                await Task.WhenAll(pending);
            }
            catch (Exception)
            {
                // El error se muestra en el cálculo; acá solo importa terminar.
            }
        }
    }

    /// <summary>
    /// Pide un recálculo en segundo plano; mientras se carga, solo se anota para
    /// hacerlo después.
    /// </summary>
    private void RequestRecalculation()
    {
        // While loading, only the flag is set and no task is started.
        if (IsLoading)
        {
            _recalculationDeferred = true;
            return;
        }

        // Tracking the run lets WhenIdleAsync wait for it.
        Track(RecalculateAsync());
    }

    private async Task RecalculateAsync()
    {
        // The flag is cleared before waiting on the gate, so a pending deferred request counts as
        // served by this run.
        _recalculationDeferred = false;

        // Overlapping requests queue on the gate one by one, and each reads the screen as it is
        // when its turn comes.
        await _gate.WaitAsync();
        try
        {
            await RecalculateCoreAsync();
        }
        finally
        {
            try
            {
                _gate.Release();
            }
            catch (ObjectDisposedException)
            {
                // Se cerró la pantalla mientras corría; ya no hay nada que liberar.
            }
        }
    }

    private async Task RecalculateCoreAsync()
    {
        ErrorMessage = string.Empty;
        // The preview is built outside the try, so only InvalidOperationException from the
        // calculation steps below is handled.
        var preview = BuildPreviewSheet();

        try
        {
            var result = await _calculator.CalculateAsync(preview, _formula);

            _totalUnitCost = result.TotalUnitCost;
            TotalCostText = result.TotalUnitCost.ToString("N2", System.Globalization.CultureInfo.CurrentCulture);

            // The monthly and per-unit expense texts are updated only for expense sheets.
            // Otherwise they keep their last values.
            if (IsExpenses)
            {
                ExpensesMonthlyText =
                    result.MonthlyTotal.ToString("N2", System.Globalization.CultureInfo.CurrentCulture)
                    + " " + BaseCurrencyCode;
                ExpensesPerUnitLabel = string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    _loc.Get("Str_CostSheet_ExpensesPerUnit"),
                    VolumeDisplayText);
            }

            DirectCostText = result.DirectUnitCost.ToString("N2", System.Globalization.CultureInfo.CurrentCulture);
            AddedValueText = result.AddedValueUnitCost.ToString("N2", System.Globalization.CultureInfo.CurrentCulture);
            // A result without a suggested price leaves the input as it is. A value is written
            // through Write with _syncingMoney raised.
            if (result.SuggestedPrice is { } suggested)
            {
                Write(() => SuggestedPriceInput = suggested.ToString("N2", System.Globalization.CultureInfo.CurrentCulture));
            }

            foreach (var lineResult in result.Lines)
            {
                // Results match rows by Id, which works because BuildPreviewSheet keeps row ids. A
                // result whose id is not on screen is ignored.
                var line = Lines.FirstOrDefault(r => r.Id == lineResult.LineId);
                if (line is not null)
                {
                    line.UnitCostText = lineResult.UnitCostInBaseCurrency.ToString(
                        "N2", System.Globalization.CultureInfo.CurrentCulture);
                }
            }

            ApplyComponentResults(result, preview);

            // Stored before the refreshes below, which then run in order: official rows, adjusted
            // price, draft difference.
            _lastRows = result.Rows;
            await RefreshOfficialSectionAsync(result, preview);
            await RefreshAdjustedPriceAsync(result, preview);
            await RefreshDraftDifferenceAsync(preview);

            CalculatedPriceText = result.Rows.Price.ToString("N2", System.Globalization.CultureInfo.CurrentCulture);
            // Without an adjusted price the sale price shows a dash.
            SalePriceText = result.Rows.AdjustedPrice is { } adjusted
                ? adjusted.ToString("N2", System.Globalization.CultureInfo.CurrentCulture)
                : "—";
        }
        catch (InvalidOperationException ex)
        {
            // La hoja no se puede calcular todavía: se muestra el motivo y se
            // vacían los totales.
            ErrorMessage = ex.Message;
            // Every total, the official rows and the labor texts are reset, so no figure from an
            // earlier successful run stays on screen.
            _totalUnitCost = 0m;
            TotalCostText = "—";
            ExpensesMonthlyText = "—";
            DirectCostText = "—";
            AddedValueText = "—";
            CalculatedPriceText = "—";
            SalePriceText = "—";
            OfficialRows.Clear();
            LaborSubtotalText = "—";
            VacationsText = "—";
            LaborTotalText = "—";
            UpdateLaborFixedRows();
            _lastRows = null;
            ClearAdjustedPrice();
        }

        // This runs after both success and a handled failure.
        await EnsureReuseLoadedAsync();
        UpdateMissing();
        UpdateSystemUpdates();
    }

    /// <summary>
    /// Rellena la sección oficial del escandallo con el cálculo; cuando la
    /// versión abierta procede de otra, se muestra también la cifra de aquella.
    /// </summary>
    private async Task RefreshOfficialSectionAsync(CostSheetCalculationResult result, CostSheet preview)
    {
        var rows = result.Rows;
        // Runs first so _baseRows belongs to the open version's predecessor before the table is
        // built.
        await EnsureBaseRowsAsync();

        var culture = System.Globalization.CultureInfo.CurrentCulture;
        LaborSubtotalText = rows.SalarySubtotal.ToString("N2", culture);
        VacationsText = rows.Vacations.ToString("N2", culture);
        LaborTotalText = rows.DirectSalary.ToString("N2", culture);
        UpdateLaborFixedRows();

        OfficialRows.Clear();
        // The table combines the new rows, the base rows chosen for display and the preview's
        // margin, which is null unless a product sheet has a parsable margin.
        var shown = OfficialSheetTable.Build(rows, Valdarex.Recipes.CostSheetVersioning.BaseRowsToShow(rows, _baseRows), preview.MarginPercent, _loc);
        foreach (var row in shown)
        {
            // An empty key gets no command. The command exists only if the sheet was editable when
            // the row was built, and it captures this row's key and label.
            var paramKey = ParamKeyOf(row.Number);
            var label = row.Label;
            OfficialRows.Add(new OfficialRowItem(
                row.Number,
                row.Label,
                OfficialSheetTable.Amount(row.Base),
                OfficialSheetTable.Amount(row.New),
                row.IsTotal)
            {
                ParamKey = paramKey,
                ParamText = ParamTextOf(paramKey),
                OpenCommand = paramKey.Length > 0 && IsEditable
                    ? new RelayCommand(() => Track(OpenParamAsync(paramKey, label, null)))
                    : null,
            });
        }

        OnPropertyChanged(nameof(RatesText));
        OnPropertyChanged(nameof(GeneralDataSummaryText));
        OnPropertyChanged(nameof(VolumeDisplayText));
        OnPropertyChanged(nameof(UtilizationDisplayText));
    }

    private async Task EnsureBaseRowsAsync()
    {
        // The cache is keyed by the predecessor id. For example, switching between two drafts that
        // both come from version A keeps the rows calculated for A.
        var needed = _current?.PreviousVersionId;
        if (needed == _baseSheetId)
        {
            return;
        }

        // The id is recorded before the fetch, so a missing predecessor or a failed calculation
        // leaves _baseRows null until the id changes.
        _baseSheetId = needed;
        _baseRows = null;
        if (needed is null)
        {
            return;
        }

        var previous = await _costSheets.GetByIdAsync(needed.Value);
        if (previous is null)
        {
            return;
        }

        try
        {
            var calculated = await _calculator.CalculateAsync(previous, _formula);
            _baseRows = calculated.Rows;
        }
        catch (InvalidOperationException)
        {
            // La versión anterior no se puede calcular: se muestran los precios
            // nuevos y ya, como en la primera versión.
        }
    }

    /// <summary>
    /// Lo del cumplimiento obligatorio: hoy trae lo del margen máximo
    /// permitido, calculado contra el margen que tiene este producto.
    /// </summary>
    private List<(string Message, string FocusKey)> ComplianceProblems()
    {
        // Each problem pairs a message with the key of the input to focus, here "margin".
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        var problems = new List<(string, string)>();

        if (!IsProductSheet)
        {
            // El margen máximo permitido solo se revisa en la hoja del producto.
            return problems;
        }

        // A margin that cannot be parsed raises no problem. For example, a margin of 35 against
        // MaxProfitPercent 30 adds a message showing both numbers whenever MarginWithinReference
        // rejects it.
        if (Valdarex.Ui.Core.Formatting.DecimalInput.TryParse(MarginPercentInput, out var margin)
            && !CostSheetChecks.MarginWithinReference(margin, _defaults.MaxProfitPercent))
        {
            problems.Add((string.Format(
                culture,
                _loc.Get("Str_CostSheet_Missing_MarginAboveLimit"),
                margin.ToString("0.##", culture),
                _defaults.MaxProfitPercent.ToString("0.##", culture)), "margin"));
        }

        return problems;
    }

    private CostSheet BuildPreviewSheet()
    {
        // Solo sirve para calcular lo que hay en pantalla; nunca se guarda.
        var sheet = new CostSheet
        {
            OrganizationId = _session.OrganizationId,
            BaseCurrencyId = _baseCurrencyId,
            Name = string.IsNullOrWhiteSpace(Name) ? "preview" : Name,
            ProductId = _productId,
            PreviousVersionId = _current?.PreviousVersionId,
            VersionNumber = _current?.VersionNumber ?? 0,
            Status = _current?.Status ?? CostSheetStatus.Draft,
            PublishedAt = _current?.PublishedAt,
            Kind = Kind,
        };

        // The margin is set only on product sheets and only when it parses. Otherwise it keeps the
        // new sheet's default.
        if (IsProductSheet && DecimalInput.TryParse(MarginPercentInput, out var margin))
        {
            sheet.MarginPercent = margin;
        }

        ReadParametersInto(sheet);
        foreach (var row in Lines)
        {
            // The sort order is the count before each add, so 0, 1, 2 and so on. keepRowId keeps
            // row ids so results map back to the screen rows.
            sheet.Lines.Add(LineOf(row, sheet.Id, sheet.BaseCurrencyId, sheet.Lines.Count, keepRowId: true));
        }

        return sheet;
    }

    private static CostSheetLine LineOf(CostSheetLineRow row, Guid sheetId, Guid baseCurrencyId, int sortOrder, bool keepRowId)
    {
        // Every line is normalized the same way as a newly added purchase-cost line.
        var line = row.ToLine(sheetId, baseCurrencyId, sortOrder, keepRowId);
        line.Normalize();
        return line;
    }

    private bool ValidateForSave()
    {
        // The first failing check sets its message and returns false. The checks run in order:
        // name, lines, yield, description.
        ErrorMessage = string.Empty;
        if (string.IsNullOrWhiteSpace(Name))
        {
            ErrorMessage = _loc.Get("Str_CostSheet_ErrorNameRequired");
            return false;
        }

        if (Lines.Count == 0)
        {
            ErrorMessage = _loc.Get("Str_CostSheet_ErrorNoLines");
            return false;
        }

        // Cada línea necesita un rendimiento mayor que cero.
        if (Lines.Any(l => l.Yield <= 0m))
        {
            ErrorMessage = _loc.Get("Str_CostSheet_ErrorYieldRequired");
            return false;
        }

        // A description of only whitespace counts as missing.
        if (Lines.Any(l => string.IsNullOrWhiteSpace(l.Description)))
        {
            ErrorMessage = _loc.Get("Str_CostSheet_ErrorDescriptionRequired");
            return false;
        }

        return true;
    }

    [RelayCommand(CanExecute = nameof(IsEditable))]
    private async Task Save()
    {
        // Earlier saves are awaited before the screen is validated.
        await WhenSavedAsync();

        if (!ValidateForSave())
        {
            return;
        }

        // While IsLoading is true, RequestRecalculation only marks a recalculation as deferred.
        IsLoading = true;
        try
        {
            var saved = await SaveDraftAsync(true, true);
            StatusMessage = _loc.Get("Str_CostSheet_DraftSaved");
            // Saved receives the sheet returned by SaveDraftAsync. The finally block lowers
            // IsLoading even if the save throws.
            Saved?.Invoke(saved);
        }
        finally
        {
            IsLoading = false;
        }
    }
}
