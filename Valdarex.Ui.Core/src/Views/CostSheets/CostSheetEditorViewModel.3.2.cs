/*
 * Loads a cost sheet into the editor, fills the product and version pickers, adds a purchase-cost
 * line from the newest lot, and serializes recalculation. The three entry points share one
 * pattern: set IsLoading, load currencies and formula, put a saved sheet or a fresh draft in
 * place, then reload versions, products, the lot flag and product info, open the system,
 * recalculate and restore the tab. LoadVersion and StartNewDraft reset the same editor state.
 * LoadParameters and ReadParametersInto carry parameters between the entity and text inputs.
 * Background recalculations are tracked in _pending and run one at a time through _gate, and
 * WhenIdleAsync waits until none are left.
 */
using System.Globalization;
using Valdarex.Catalog.Entities;
using Valdarex.Catalog.Abstractions;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Inventory.Abstractions;
using Valdarex.Recipes.Abstractions;
using Valdarex.Recipes.Entities;
using Valdarex.Recipes.Enums;
using Valdarex.Recipes.Services;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Valdarex.Ui.Core.Views.CostSheets;

public partial class CostSheetEditorViewModel : ObservableObject, ICostSheetRowHost, IDisposable, ICostSheetLineEditorSource
{
    /// <summary>The line types offered for a manual line, in the order the picker shows them.</summary>
    public IReadOnlyList<CostSheetLineTypeOption> LineTypes =>
    [
        new CostSheetLineTypeOption(CostSheetLineType.Material, _loc.Get("Str_CostSheet_TypeIngredient")),
        new CostSheetLineTypeOption(CostSheetLineType.Purchase, _loc.Get("Str_CostSheet_TypePurchase")),
        new CostSheetLineTypeOption(CostSheetLineType.Fuel, _loc.Get("Str_CostSheet_TypeFuel")),
        new CostSheetLineTypeOption(CostSheetLineType.Energy, _loc.Get("Str_CostSheet_TypeEnergy")),
        new CostSheetLineTypeOption(CostSheetLineType.Water, _loc.Get("Str_CostSheet_TypeWater")),
        new CostSheetLineTypeOption(CostSheetLineType.Labor, _loc.Get("Str_CostSheet_TypeLabor")),
        new CostSheetLineTypeOption(CostSheetLineType.Rent, _loc.Get("Str_CostSheet_TypeRent")),
        new CostSheetLineTypeOption(CostSheetLineType.Transport, _loc.Get("Str_CostSheet_TypeTransport")),
        new CostSheetLineTypeOption(CostSheetLineType.Other, _loc.Get("Str_CostSheet_TypeOther")),
        new CostSheetLineTypeOption(CostSheetLineType.Administration, _loc.Get("Str_CostSheet_TypeAdministration")),
        new CostSheetLineTypeOption(CostSheetLineType.ProductionIndirect, _loc.Get("Str_CostSheet_TypeProductionIndirect")),
        new CostSheetLineTypeOption(CostSheetLineType.DistributionSale, _loc.Get("Str_CostSheet_TypeDistributionSale")),
        new CostSheetLineTypeOption(CostSheetLineType.Financial, _loc.Get("Str_CostSheet_TypeFinancial")),
        new CostSheetLineTypeOption(CostSheetLineType.Tax, _loc.Get("Str_CostSheet_TypeTax")),
    ];

    /// <summary>
    /// Utility and Component are not offered in the picker, so they get their own labels. Any other
    /// type is looked up in LineTypes, which builds a new list on each read, and falls back to an
    /// empty string if absent.
    /// </summary>
    private string LabelOf(CostSheetLineType type) => type switch
    {
        CostSheetLineType.Utility => _loc.Get("Str_CostSheet_TypeUtility"),
        CostSheetLineType.Component => _loc.Get("Str_CostSheet_TypeComponent"),
        _ => LineTypes.FirstOrDefault(t => t.Value == type)?.Label ?? string.Empty,
    };

    /// <summary>
    /// Opens the sheet of a product: its working draft if there is one, otherwise its current sheet, otherwise a
    /// new draft seeded with the product's purchase cost.
    /// </summary>
    public async Task InitializeForProductAsync(Guid productId, string productName)
    {
        // Set before loading, because the version, product-list and lot steps below all read
        // _productId.
        _productId = productId;
        ProductName = productName;
        // The HasProduct notification is raised by hand right after _productId changes.
        OnPropertyChanged("HasProduct");
        // While IsLoading is true, RequestRecalculation only marks a deferral instead of starting
        // tracked runs. The finally resets the flag even when a load step throws.
        IsLoading = true;
        try
        {
            // Runs first in all three entry points, before any sheet or draft is put in place.
            await LoadCurrenciesAndFormulaAsync();
            var current = await _costSheets.GetCurrentByProductAsync(productId);
            // The draft is looked up with the current sheet's id, which is null when the product
            // has no current sheet.
            var draft = await _costSheets.GetDraftAsync(productId, current?.Id);
            // A draft wins over the current sheet. A new draft is started and seeded only when
            // neither exists.
            if (draft is not null || current is not null)
            {
                await LoadVersionAsync(draft ?? current!);
            }
            else
            {
                StartNewDraft(productName);
                // Returns false without a message when the product has no lot, leaving the new
                // draft with no lines.
                await TryAddPurchaseCostLineAsync();
            }

            // Runs after the sheet is loaded, because it adds the draft entry and picks the
            // selection from _current.
            await ReloadVersionsAsync();
            await LoadProductsAsync();
            await RefreshProductHasLotAsync();
            await LoadProductInfoAsync();
            await OpenSystemAsync();
            // Awaited directly rather than through RequestRecalculation, which would only defer
            // while IsLoading is still true.
            await RecalculateAsync();
            RestoreTab();
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>Opens a saved sheet; a current sheet with a working draft opens on the draft.</summary>
    public async Task InitializeForSheetAsync(Guid costSheetId)
    {
        IsLoading = true;
        try
        {
            await LoadCurrenciesAndFormulaAsync();
            var sheet = await _costSheets.GetByIdAsync(costSheetId);
            // For an unknown id, the editor falls back to an empty draft with just the product
            // list. Versions, recalculation and tab restore are skipped, and _productId keeps
            // whatever value it already had.
            if (sheet is null)
            {
                StartNewDraft(string.Empty);
                await LoadProductsAsync();
                return;
            }

            // Only a current sheet is redirected to its working draft; archived versions open as
            // themselves.
            if (sheet.IsCurrent)
            {
                var draft = await _costSheets.GetDraftAsync(sheet.ProductId, sheet.Id);
                if (draft is not null)
                {
                    sheet = draft;
                }
            }

            _productId = sheet.ProductId;
            OnPropertyChanged("HasProduct");
            // Empty when the product is not found. The "unassigned" label is used when the sheet
            // has no product.
            ProductName = sheet.ProductId.HasValue
                ? (await _products.GetByIdAsync(sheet.ProductId.Value))?.Name ?? string.Empty
                : _loc.Get("Str_CostSheets_Unassigned");

            await LoadVersionAsync(sheet);
            await ReloadVersionsAsync();
            await LoadProductsAsync();
            await RefreshProductHasLotAsync();
            await LoadProductInfoAsync();
            await OpenSystemAsync();
            await RecalculateAsync();
            RestoreTab();
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>Starts a new sheet that belongs to no product.</summary>
    public async Task InitializeForNewStandaloneAsync()
    {
        // With no product, ReloadVersionsAsync leaves Versions empty and the selector falls on the
        // "no product" entry.
        _productId = null;
        ProductName = _loc.Get("Str_CostSheets_Unassigned");
        OnPropertyChanged("HasProduct");
        IsLoading = true;
        try
        {
            await LoadCurrenciesAndFormulaAsync();
            StartNewDraft(string.Empty);
            await ReloadVersionsAsync();
            await LoadProductsAsync();
            await RefreshProductHasLotAsync();
            await LoadProductInfoAsync();
            await OpenSystemAsync();
            await RecalculateAsync();
            RestoreTab();
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Fills the product selector: "no product" first, then the products without a current sheet of their own,
    /// plus the sheet's own product.
    /// </summary>
    private async Task LoadProductsAsync()
    {
        Products.Clear();
        Products.Add(new CostSheetProductOption(null, _loc.Get("Str_CostSheets_Unassigned")));

        var products = await _products.GetAllAsync(_session.OrganizationId, false);
        // A single batched lookup of which listed products already have a current sheet.
        var sheeted = await _costSheets.GetCurrentByProductsAsync(_session.OrganizationId, products.Select(p => p.Id).ToList());
        foreach (var product in products.OrderBy(p => p.Name))
        {
            // A product that already has a current sheet is left out, unless it is the sheet's own
            // product, which stays selectable.
            if (sheeted.ContainsKey(product.Id) && product.Id != _productId)
            {
                continue;
            }

            Products.Add(new CostSheetProductOption(product.Id, product.Name));
        }

        // If the assigned product did not come back from GetAllAsync, it is appended under
        // ProductName so the selection below can find it.
        if (_productId is Guid assigned && Products.All(o => o.Id != assigned))
        {
            Products.Add(new CostSheetProductOption(assigned, ProductName));
        }

        // Falls back to index 0, which is the "no product" entry added first, so the list is never
        // empty here.
        SelectedProduct = Products.FirstOrDefault(o => o.Id == _productId) ?? Products[0];
    }

    private async Task OnProductPickedAsync()
    {
        // The lot flag and product info are refreshed for the newly picked product before the
        // system refresh and recalculation.
        await RefreshProductHasLotAsync();
        await LoadProductInfoAsync();
        await RefreshFromSystemAsync(true, false, false);
        await RecalculateAsync();
    }

    private async Task RefreshProductHasLotAsync()
    {
        // False when there is no product; otherwise true if the product has at least one lot.
        // CanAddPurchaseCost and the command's CanExecute are re-raised to match.
        _productHasLot = _productId is Guid productId
            && (await _lots.GetByProductAsync(_session.OrganizationId, productId)).Count > 0;
        OnPropertyChanged(nameof(CanAddPurchaseCost));
        AddPurchaseCostLineCommand.NotifyCanExecuteChanged();
    }

    private async Task ReloadVersionsAsync()
    {
        // Stays true while Versions and SelectedVersion are rebuilt. It is cleared in finally even
        // if the version query throws.
        _settingVersion = true;
        try
        {
            Versions.Clear();
            if (_productId is Guid productId)
            {
                // The draft entry is added only when the loaded sheet is a non-deleted draft. It
                // uses version number 0 and is listed before saved versions.
                if (_current is { IsDraft: true } draft && !draft.DeletedAt.HasValue)
                {
                    Versions.Add(new CostSheetVersionOption(draft.Id, 0, false, _loc.Get("Str_CostSheet_VersionDraft")));
                }

                foreach (var version in await _costSheets.GetVersionsByProductAsync(productId))
                {
                    var label = string.Format(
                        CultureInfo.CurrentCulture,
                        _loc.Get(version.IsCurrent ? "Str_CostSheet_VersionCurrent" : "Str_CostSheet_VersionArchived"),
                        version.VersionNumber);
                    Versions.Add(new CostSheetVersionOption(version.Id, version.VersionNumber, version.IsCurrent, label));
                }
            }

            // If _current is not in the list, such as a standalone sheet or a deleted draft,
            // SelectedVersion ends up null.
            var current = _current;
            SelectedVersion = current is null ? null : Versions.FirstOrDefault(v => v.Id == current.Id);
        }
        finally
        {
            _settingVersion = false;
        }

        OnPropertyChanged(nameof(HasVersions));
    }

    private async Task SwitchToVersionAsync(CostSheetVersionOption option)
    {
        // If the version no longer exists, nothing changes.
        var sheet = await _costSheets.GetByIdAsync(option.Id);
        if (sheet is null)
        {
            return;
        }

        // Unlike initialization, versions and the product list are not reloaded here.
        await LoadVersionAsync(sheet);
        await OpenSystemAsync();
        await RecalculateAsync();
    }

    /// <summary>
    /// Shows a sheet and remembers the publication it is compared with: the version a draft was taken from, or
    /// the sheet itself when it is the current one.
    /// </summary>
    private async Task LoadVersionAsync(CostSheet sheet)
    {
        LoadVersion(sheet);
        if (sheet.IsDraft)
        {
            // A draft is compared with the version it was taken from, or with nothing when it has
            // no previous version.
            _published = sheet.PreviousVersionId is Guid previousId
                ? await _costSheets.GetByIdAsync(previousId)
                : null;
        }
        else
        {
            _published = sheet.IsCurrent ? sheet : null;
        }

        // A deleted publication is not used for comparison.
        if (_published is { DeletedAt: not null })
        {
            _published = null;
        }

        await RefreshTagsAsync();
        await RefreshComplementUsersAsync();
    }

    private void LoadVersion(CostSheet sheet)
    {
        _current = sheet;
        Kind = sheet.Kind;
        // Only active sheets that are not current, which are archived versions, open read-only;
        // drafts and the current sheet stay editable.
        IsReadOnly = sheet.Status == CostSheetStatus.Active && !sheet.IsCurrent;
        _volumeEdited = false;
        Name = sheet.Name;
        Write(() =>
        {
            // An empty margin or suggested price shows as an empty input. Margin uses general
            // format, and price uses two decimals with grouping.
            MarginPercentInput = sheet.MarginPercent?.ToString("G", CultureInfo.CurrentCulture) ?? string.Empty;
            SuggestedPriceInput = sheet.SuggestedPrice?.ToString("N2", CultureInfo.CurrentCulture) ?? string.Empty;
        });
        LoadParameters(sheet);
        LoadRates(sheet, false);

        // _bulk is true only while Lines is refilled, and the finally resets it if building a row
        // throws.
        _bulk = true;
        try
        {
            Lines.Clear();
            // Rows appear in SortOrder, not in the order the entity holds them.
            foreach (var line in sheet.Lines.OrderBy(l => l.SortOrder))
            {
                Lines.Add(RowOf(line));
            }
        }
        finally
        {
            _bulk = false;
        }

        // Exclusions from a previously shown sheet are not carried over.
        _excluded.Clear();
        RebuildSections();
        OnPropertyChanged(nameof(HasLines));
        NotifyDraftState();
    }

    private void StartNewDraft(string defaultName)
    {
        // With _current null, the sheet has not been saved yet.
        _current = null;
        Kind = CostSheetKind.Product;
        _published = null;
        _volumeEdited = false;
        IsReadOnly = false;
        Name = defaultName;
        Write(() =>
        {
            MarginPercentInput = string.Empty;
            SuggestedPriceInput = string.Empty;
        });

        // This entity only seeds parameters, signers and rates from the defaults; it is not stored
        // in _current.
        var sheet = new CostSheet { Name = defaultName, BaseCurrencyId = _baseCurrencyId };
        _defaults.ApplyTo(sheet);
        DefaultSigners(sheet);
        sheet.AveragePeriodMonths = AveragePeriodMonths;
        LoadParameters(sheet);
        LoadRates(sheet, true);

        Lines.Clear();
        _excluded.Clear();
        RebuildSections();
        OnPropertyChanged(nameof(HasLines));
        NotifyDraftState();
    }

    private void LoadParameters(CostSheet sheet)
    {
        // True while inputs are filled from the sheet, and reset in finally.
        _loadingParameters = true;
        try
        {
            MonthlyVolumeInput = FormatNumber(sheet.MonthlyVolume);
            LaborNotApplicable = sheet.NotApplicable.HasFlag(CostSheetSections.Labor);
            ExpensesNotApplicable = sheet.NotApplicable.HasFlag(CostSheetSections.Expenses);
            FuelNotApplicable = sheet.NotApplicable.HasFlag(CostSheetSections.Fuel);
            EnergyNotApplicable = sheet.NotApplicable.HasFlag(CostSheetSections.Energy);
            WaterNotApplicable = sheet.NotApplicable.HasFlag(CostSheetSections.Water);
            // Keeps every NotApplicable bit other than the five sections that have checkboxes. For
            // example, Labor plus another flag sets LaborNotApplicable and leaves only the other
            // flag in _noticeMarks.
            _noticeMarks = sheet.NotApplicable & ~(CostSheetSections.Labor | CostSheetSections.Expenses
                | CostSheetSections.Fuel | CostSheetSections.Energy | CostSheetSections.Water);
            CapacityUtilizationInput = FormatNumber(sheet.CapacityUtilizationPercent);
            VacationPercentInput = FormatNumber(sheet.VacationPercent);
            ProductionOverheadPercentInput = FormatNumber(sheet.ProductionOverheadPercent);
            AdminOverheadPercentInput = FormatNumber(sheet.AdminOverheadPercent);
            DistributionOverheadPercentInput = FormatNumber(sheet.DistributionOverheadPercent);
            OverheadSalarySharePercentInput = FormatNumber(sheet.OverheadSalarySharePercent);
            PayrollTaxPercentInput = FormatNumber(sheet.PayrollTaxPercent);
            SalesTaxPercentInput = FormatNumber(sheet.SalesTaxPercent);
            // Adjusted price uses two-decimal money format, unlike the other numeric inputs.
            AdjustedUnitPriceInput = sheet.AdjustedUnitPrice?.ToString("N2", CultureInfo.CurrentCulture) ?? string.Empty;
            ReferencePrices = sheet.ReferencePrices ?? string.Empty;
            LoadSigners(sheet);
            _periodFrom = sheet.PeriodFrom;
            // The period bounds live in fields, so PeriodText is notified explicitly.
            _periodTo = sheet.PeriodTo;
            OnPropertyChanged(nameof(PeriodText));
        }
        finally
        {
            _loadingParameters = false;
        }
    }

    /// <summary>
    /// Up to four decimals, trailing zeros dropped, no grouping, and the culture's separator. For
    /// example, 12.50 gives "12.5" and 0.123456 rounds to "0.1235"; null gives an empty string.
    /// </summary>
    private static string FormatNumber(decimal? value) =>
        value?.ToString("0.####", CultureInfo.CurrentCulture) ?? string.Empty;

    /// <summary>
    /// When DecimalInput.TryParse fails, such as on a cleared field, the value is null rather than
    /// zero.
    /// </summary>
    private static decimal? ParseNumber(string text) =>
        DecimalInput.TryParse(text, out var value) ? value : null;

    /// <summary>
    /// The inverse of LoadParameters: it reads the current inputs back onto the entity.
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
    /// Whitespace-only text becomes null; anything else is stored trimmed.
    /// </summary>
    private static string? NullIfBlank(string? text) =>
        string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    /// <summary>
    /// Enabled through CanAddPurchaseCost, which RefreshProductHasLotAsync re-raises when the lot
    /// flag changes.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanAddPurchaseCost))]
    private async Task AddPurchaseCostLine()
    {
        // Clears any earlier message, so only this attempt's error is shown.
        ErrorMessage = string.Empty;
        if (await TryAddPurchaseCostLineAsync())
        {
            // Recalculation and autosave happen only when a line was actually added.
            await RecalculateAsync();
            RequestAutoSave();
        }
    }

    /// <summary>
    /// Puts the product's purchase cost on top of the sheet, priced from its newest lot. A sheet holds one
    /// purchase-cost line at most.
    /// </summary>
    private async Task<bool> TryAddPurchaseCostLineAsync()
    {
        // A sheet without a product never gets a purchase-cost line.
        if (_productId is not Guid productId)
        {
            return false;
        }

        // Only the duplicate case sets an error; a missing product or lot just returns false.
        if (Lines.Any(l => l.Type == CostSheetLineType.Purchase))
        {
            ErrorMessage = _loc.Get("Str_CostSheet_PurchaseCostAlreadyThere");
            return false;
        }

        var lots = await _lots.GetByProductAsync(_session.OrganizationId, productId);
        // The lot with the latest CreatedAt supplies both the price and the currency.
        var lot = lots.OrderByDescending(l => l.CreatedAt).FirstOrDefault();
        if (lot is null)
        {
            return false;
        }

        var product = await _products.GetByIdAsync(productId);
        // One unit at the lot's final unit cost, in the lot's cost currency, measured in the
        // product unit's base unit.
        var line = new CostSheetLine
        {
            Type = CostSheetLineType.Purchase,
            Description = ProductName,
            CurrencyId = lot.CostCurrencyId,
            Quantity = 1m,
            UnitPrice = lot.FinalUnitCost,
            UnitOfMeasureId = BaseUnitIdOf(product?.UnitOfMeasureId),
            ProductId = productId,
        };
        line.Normalize();
        // Inserted at index 0 so it sits above the existing lines.
        Lines.Insert(0, RowOf(line));
        OnPropertyChanged(nameof(HasLines));
        OnPropertyChanged(nameof(HasPricedMaterialLines));
        return true;
    }

    /// <summary>The base unit of a unit, or the unit itself when it has none or is not known here.</summary>
    private Guid? BaseUnitIdOf(Guid? unitId)
    {
        if (unitId is not Guid id)
        {
            return null;
        }

        // For example, a unit whose BaseUnitId is B gives B. A unit with no base unit, or one not
        // in Units, gives itself, and null gives null.
        return Units.FirstOrDefault(u => u.Id == id)?.BaseUnitId ?? id;
    }

    /// <summary>
    /// An unknown currency gives an empty code.
    /// </summary>
    private string CodeOf(Guid currencyId) =>
        Currencies.FirstOrDefault(c => c.Id == currencyId)?.Code ?? string.Empty;

    /// <summary>Sets money inputs without them feeding back into each other.</summary>
    private void Write(Action set)
    {
        // The flag is reset in finally, so a throwing setter does not leave money syncing switched
        // off.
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
        // RecalculateAsync tolerates the gate being disposed while a run is still in progress.
        _gate.Dispose();
        GC.SuppressFinalize(this);
    }

    private void Track(Task task)
    {
        // Track and WhenIdleAsync touch _pending only under this same lock.
        lock (_pending)
        {
            _pending.Add(task);
        }
    }

    /// <summary>Completes once every tracked background task, including ones started meanwhile, has finished.</summary>
    public async Task WhenIdleAsync()
    {
        // Loops until a snapshot comes back empty, so tasks tracked while awaiting are picked up
        // on the next pass.
        while (true)
        {
            Task[] pending;
            lock (_pending)
            {
                // Finished tasks are pruned so the list does not grow over time.
                _pending.RemoveAll(t => t.IsCompleted);
                pending = _pending.ToArray();
            }

            if (pending.Length == 0)
            {
                return;
            }

            try
            {
                // Task.WhenAll rethrows a fault from the awaited tasks; it is swallowed below so a
                // failed task does not stop the wait.
                await Task.WhenAll(pending);
            }
            catch (Exception)
            {
                // Only completion is awaited here.
            }
        }
    }

    private void RequestRecalculation()
    {
        // During a load no run is started; the flag records the request. The initializers then
        // call RecalculateAsync themselves, which clears it.
        if (IsLoading)
        {
            _recalculationDeferred = true;
            return;
        }

        // Tracked so WhenIdleAsync can wait for this run to finish.
        Track(RecalculateAsync());
    }

    /// <summary>Runs one recalculation at a time.</summary>
    private async Task RecalculateAsync()
    {
        // Cleared before waiting on the gate, because this call now covers any request deferred so
        // far.
        _recalculationDeferred = false;
        // Calls that overlap wait here for the previous run to finish.
        await _gate.WaitAsync();
        try
        {
            await RecalculateCoreAsync();
        }
        finally
        {
            // Release is guarded because Dispose may have disposed the gate while this run was in
            // progress.
            try
            {
                _gate.Release();
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }
}
