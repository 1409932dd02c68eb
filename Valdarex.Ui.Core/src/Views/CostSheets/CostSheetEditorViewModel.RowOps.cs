/*
 * Backs the cost sheet editor screen: it loads an existing sheet, a current sheet's pending draft,
 * or a new blank draft, then builds the product picker and recalculates. It adopts lines from base
 * sheets and moves sub-sheet rows to their base's newest version. When a product is picked, it
 * writes that product onto the sheet's whole version chain. Edits to the lines go through
 * ToggleExclusion, PointAtNewest and the Lines collection, then trigger recalculation and
 * auto-save. Loading is wrapped in IsLoading, and most parameter edits recalculate through the
 * OnPropertyChanged override.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using Valdarex.Audit;
using Valdarex.Audit.Abstractions;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Finance.Abstractions;
using Valdarex.Inventory.Abstractions;
using Valdarex.Recipes;
using Valdarex.Recipes.Abstractions;
using Valdarex.Recipes.Entities;
using Valdarex.Recipes.Enums;
using Valdarex.Recipes.ValueObjects;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Services.Printing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Valdarex.Ui.Core.Views.CostSheets;

public partial class CostSheetEditorViewModel : ObservableObject, ICostSheetRowHost, IDisposable, ICostSheetLineEditorSource
{
    /// <summary>Marca o desmarca si la linea <paramref
    /// name="sourceLineId"/> queda excluida del recuadro de la linea
    /// <paramref name="topLineId"/>. Devuelve <c>false</c> si no hay
    /// tal linea o si nada cambia.</summary>
    private bool ToggleExclusion(Guid topLineId, Guid sourceLineId, bool excluded)
    {
        // The box is identified by its top line, so a missing top line means there is nothing to
        // mark and the call reports no change.
        var parent = Lines.FirstOrDefault(r => r.Id == topLineId);
        if (parent is null) return false;

        // Exclusions are stored on the top line as one formatted string; they are parsed into a
        // set so that adding or removing an id is idempotent.
        var ids = CostSheetComposition.ParseExcluded(parent.ExcludedBaseLineIds).ToHashSet();
        // HashSet.Add returns false when the id is already present and Remove returns false when
        // it is absent, so excluding an already excluded line, or restoring one that was never
        // excluded, leaves the string untouched and returns false.
        if (!(excluded ? ids.Add(sourceLineId) : ids.Remove(sourceLineId))) return false;

        // The string is only rewritten after a real change, so a no-op never dirties the top line.
        parent.ExcludedBaseLineIds = CostSheetComposition.FormatExcluded(ids);
        return true;
    }

    /// <summary>Adopta en esta ficha una linea de una base, expresada
    /// en la moneda y unidad de aquella, dentro del recuadro
    /// <paramref name="expanded"/>: una copia libre que se recalcula
    /// como el resto. Marca su origen excluido en la linea superior
    /// del recuadro.</summary>
    internal async Task AdoptBaseLineAsync(ExpandedLine expanded)
    {
        if (!IsEditable) return;
        var source = expanded.Line;

        // The copy gets a fresh Id so it is independent of the base line; the excluded-ids string
        // is not copied, so the new line starts with no exclusions of its own.
        var line = new CostSheetLine
        {
            Id = Guid.NewGuid(),
            Type = source.Type,
            ProductId = source.ProductId,
            Description = source.Description,
            PurchaseUnitLabel = source.PurchaseUnitLabel,
            TotalCost = source.TotalCost,
            CurrencyId = source.CurrencyId,
            Yield = source.Yield,
            UnitCostInLineCurrency = source.UnitCostInLineCurrency,
            Quantity = source.Quantity,
            UnitOfMeasureId = source.UnitOfMeasureId,
            UnitPrice = source.UnitPrice,
            Workers = source.Workers,
            HourlyWage = source.HourlyWage,
            ExtraPayPerHour = source.ExtraPayPerHour,
            TimeNormHours = source.TimeNormHours,
            MonthlySalary = source.MonthlySalary,
            MonthlyHours = source.MonthlyHours,
            PackagePrice = source.PackagePrice,
            PackageContent = source.PackageContent,
            Source = source.Source,
            SourceId = source.SourceId,
            IsAdjusted = source.IsAdjusted,
            AllocationPercent = source.AllocationPercent,
        };
        // The gate is a one-slot semaphore, so only one caller at a time can mark the exclusion,
        // add the row and recalculate.
        await _gate.WaitAsync();
        CostSheetLineRow row;
        try
        {
            // If the source is already excluded, or the top line is gone, adoption stops here
            // without adding a duplicate copy; the finally block still releases the gate.
            if (!ToggleExclusion(expanded.TopComponentLineId, expanded.SourceLineId, true)) return;
            row = RowOf(line);
            Lines.Add(row);
            // HasPricedMaterialLines is computed from Lines, so adding a row does not raise its
            // notification by itself.
            OnPropertyChanged(nameof(HasPricedMaterialLines));
            await RecalculateCoreAsync();
        }
        finally
        {
            // The gate is released before auto-save and opening the line editor, so those steps
            // run outside the locked section.
            _gate.Release();
        }
        RequestAutoSave();
        // The adopted copy is opened at once in the line editor so it can be adjusted.
        await OpenLineAsync(row, null);
    }

    [RelayCommand(CanExecute = nameof(IsEditable))]
    private void UpdateBase(CostSheetLineRow row)
    {
        // A null row or a row that is already on its newest base version leaves nothing to
        // recalculate or save.
        if (row is null || !PointAtNewest(row)) return;
        RequestRecalculation();
        RequestAutoSave();
    }

    [RelayCommand(CanExecute = nameof(IsEditable))]
    private void UpdateAllBases()
    {
        var anyRepointed = false;
        // The component rows are snapshotted with ToList before repointing, and the
        // non-short-circuit |= makes every row get repointed even after one has already succeeded.
        foreach (var child in Lines.Where(l => l.IsComponent).ToList())
        {
            anyRepointed |= PointAtNewest(child);
        }

        // Recalculation and auto-save are requested once for the whole batch, and only if at least
        // one row moved.
        if (!anyRepointed) return;
        RequestRecalculation();
        RequestAutoSave();
    }

    /// <summary>Apunta la fila-sub-hoja a la última versión de su base,
    /// remapeando sus exclusiones de ingrediente al nuevo padre.</summary>
    private bool PointAtNewest(CostSheetLineRow row)
    {
        // Only rows that reference a sub-sheet present in the cache of published sheets can be
        // repointed; any other row reports no change.
        if (row.ComponentSheetId is not { } oldId
            || !_publishedSheets.TryGetValue(oldId, out var old))
        {
            return false;
        }

        // A null result means the base has no newer version, so the row stays as it is.
        var newer = NewerVersionOf(old);
        if (newer is null) return false;

        // An empty exclusion string has nothing to remap.
        if (!string.IsNullOrEmpty(row.ExcludedBaseLineIds))
        {
            // RemapExclusions works on a CostSheetLine, so a throwaway line carrying only the
            // exclusion string is used, and the remapped string is copied back to the row.
            var exclusions = new CostSheetLine { ExcludedBaseLineIds = row.ExcludedBaseLineIds };
            CostSheetComposition.RemapExclusions(exclusions, old, newer, Resolver);
            row.ExcludedBaseLineIds = exclusions.ExcludedBaseLineIds;
        }

        // The id is switched only after remapping, which needs both the old and the new sheet; the
        // description then takes the new base's name.
        row.ComponentSheetId = newer.Id;
        row.Description = newer.Name;
        // The version text is computed after ComponentSheetId changes, so it reflects the new
        // base.
        row.ComponentVersionText = VersionTextOf(row);
        return true;
    }

    void ICostSheetRowHost.OpenBase(CostSheetLineRow row)
    {
        // Rows without a sub-sheet id raise nothing; the event fires only when a listener is
        // attached.
        if (row.ComponentSheetId is { } id) OpenBaseRequested?.Invoke(id);
    }

    void ICostSheetLineEditorSource.RequestOpenBase(Guid sheetId) => OpenBaseRequested?.Invoke(sheetId);

    /// <summary>Fichas que reciclan <paramref name="published"/> como
    /// sub-hoja, hasta su tapa indirecta.</summary>
    public async Task<IReadOnlyList<CostSheet>> DependentsOfAsync(CostSheet published)
        => await new CostSheetCascade(_costSheets, _calculator).DependentsAsync(published);

    /// <summary>
    /// Only stores the services and gives every collection, dictionary and text field a starting
    /// value; nothing is loaded until one of the Initialize methods runs.
    /// </summary>
    public CostSheetEditorViewModel(
        ICostSheetRepository costSheetRepo,
        ICostSheetCalculator calculator,
        ISettingsRepository settingsRepo,
        ICurrencyRepository currencyRepo,
        IProductRepository productRepo,
        ILotRepository lotRepo,
        ISessionService session,
        IDialogService dialogService,
        IAuditLogger auditLogger,
        IPrintService printService,
        IUnitOfMeasureRepository unitRepo,
        IProductCostResolver costResolver,
        ILocalizationService loc,
        ICostSheetSourceData sourceData,
        IJobPositionRepository positionRepo,
        ICostSheetExpenseRowRepository expenseRowRepo,
        IExchangeService exchangeService,
        ISigningUsers signingUsers,
        ICostSheetTagRepository? tagRepo = null)
    {
        _autoSaveLock = new object();
        _publishedSheets = new Dictionary<Guid, CostSheet>();
        // A placeholder parent sheet named "new", used before any sheet has been saved.
        _unsavedParent = new CostSheet { Name = "new", BaseCurrencyId = Guid.Empty };
        _inheritedRecipeRows = new Dictionary<Guid, List<CostSheetLineRow>>();
        _inheritedExpenseRows = new Dictionary<Guid, List<CostSheetLineRow>>();
        _inheritedLaborRows = new List<CostSheetLineRow>();
        _inheritedSignature = string.Empty;
        _activeLaborParts = new List<ExpandedLine>();
        ExpenseBases = new ObservableCollection<CostSheetMaterialOption>();
        _costSheets = costSheetRepo;
        _calculator = calculator;
        _settings = settingsRepo;
        _currencies = currencyRepo;
        _products = productRepo;
        _lots = lotRepo;
        _session = session;
        _dialogs = dialogService;
        _audit = auditLogger;
        _printing = printService;
        _unitRepo = unitRepo;
        _costResolver = costResolver;
        _loc = loc;
        _sourceData = sourceData;
        _positionRepo = positionRepo;
        _expenseRowRepo = expenseRowRepo;
        _exchange = exchangeService;
        _signingUsers = signingUsers;
        _tagRepo = tagRepo;
        // The tag picker is built even when tagRepo is null, since the parameter is optional.
        Tags = new CostSheetTagPickerViewModel(tagRepo, session, loc, dialogService);
        // Defaults to the local current date and can be replaced through the public setter.
        Today = () => DateOnly.FromDateTime(LocalDay.Now);
        _defaults = CostSheetDefaults.Empty;
        _name = string.Empty;
        _productName = string.Empty;
        _marginPercentInput = string.Empty;
        // Computed amounts show a dash until the first recalculation fills them.
        _totalCostText = "—";
        _directCostText = "—";
        _addedValueText = "—";
        _calculatedPriceText = "—";
        _salePriceText = "—";
        _suggestedPriceInput = string.Empty;
        _statusMessage = string.Empty;
        _errorMessage = string.Empty;
        _monthlyVolumeInput = string.Empty;
        _capacityUtilizationInput = string.Empty;
        _vacationPercentInput = string.Empty;
        _productionOverheadPercentInput = string.Empty;
        _adminOverheadPercentInput = string.Empty;
        _distributionOverheadPercentInput = string.Empty;
        _overheadSalarySharePercentInput = string.Empty;
        _payrollTaxPercentInput = string.Empty;
        _salesTaxPercentInput = string.Empty;
        _adjustedUnitPriceInput = string.Empty;
        _referencePrices = string.Empty;
        OfficialRows = new ObservableCollection<OfficialRowItem>();
        Currencies = new ObservableCollection<Currency>();
        Versions = new ObservableCollection<CostSheetVersionOption>();
        Products = new ObservableCollection<CostSheetProductOption>();
        // One slot only, so the semaphore serialises the sections that take it, such as line
        // adoption.
        _gate = new SemaphoreSlim(1, 1);
        _pending = new List<Task>();
        _systemRates = new Dictionary<Guid, decimal>();
        _unpublishedSummary = string.Empty;
        SheetRates = new ObservableCollection<CostSheetRateRow>();
        _adjustedSuggestionText = string.Empty;
        _adjustedRealMarginText = string.Empty;
        _expensesMonthlyText = "—";
        _expensesPerUnitLabel = string.Empty;
        _knownIngredients = KnownIngredientLines.Empty;
        Units = new ObservableCollection<UnitOfMeasure>();
        Positions = new ObservableCollection<JobPosition>();
        ExpenseRowOptions = new ObservableCollection<ExpenseRowOption>();
        Materials = new ObservableCollection<CostSheetMaterialOption>();
        RecipeRows = new ObservableCollection<CostSheetLineRow>();
        LaborRows = new ObservableCollection<CostSheetLineRow>();
        ExpenseReferenceRows = new ObservableCollection<CostSheetLineRow>();
        ExpenseTableRows = new ObservableCollection<CostSheetLineRow>();
        RecipeTableRows = new ObservableCollection<CostSheetLineRow>();
        LaborTableRows = new ObservableCollection<CostSheetLineRow>();
        ExpenseRows = new ObservableCollection<CostSheetLineRow>();
        Missing = new ObservableCollection<CostSheetMissingItem>();
        Silenced = new ObservableCollection<CostSheetMissingItem>();
        ToComplete = new ObservableCollection<CostSheetMissingItem>();
        ToReview = new ObservableCollection<CostSheetMissingItem>();
        _excluded = new List<CostSheetLineRow>();
        _data = CostSheetSourceData.Empty;
        _averages = Array.Empty<ExpenseAverage>();
        _rowMap = new Dictionary<Guid, OfficialRow?>();
        _productCode = string.Empty;
        _productUnitText = string.Empty;
        _productSalePriceText = "—";
        _volumeOriginText = string.Empty;
        // New sheets seed utility lines unless this is turned off.
        SeedsUtilityLines = true;
        _laborSubtotalText = "—";
        _vacationsText = "—";
        _laborTotalText = "—";
        Signers = new ObservableCollection<SigningUser>();
    }

    public CostSheetTagPickerViewModel Tags { get; }

    public event Action? Closed;

    public event Action<CostSheet>? Saved;

    public event Action<string>? FocusRequested;

    /// <summary>
    /// Source of "today" for date-dependent logic.
    /// </summary>
    public Func<DateOnly> Today { get; set; }

    /// <summary>
    /// The base raises the event first, then this override chains side effects onto it.
    /// </summary>
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // Changes raised while parameters are being loaded cause no side effects, which keeps
        // loading from starting recalculations.
        if (_loadingParameters || e.PropertyName is not { } name) return;

        // Names in ParametersThatRecalculate only trigger recalculation and return early, so they
        // never reach the volume branch below.
        if (ParametersThatRecalculate.Contains(name))
        {
            RequestRecalculation();
            return;
        }

        // Editing the monthly volume marks it as user-edited, refreshes whether the volume is
        // shared, syncs expense yields and volume texts, then recalculates.
        if (name == nameof(MonthlyVolumeInput))
        {
            _volumeEdited = true;
            // This notification passes through this override again.
            OnPropertyChanged(nameof(VolumeIsShared));
            SyncExpenseYields();
            UpdateVolumeTexts();
            RequestRecalculation();
        }
    }

    public ObservableCollection<OfficialRowItem> OfficialRows { get; }

    public bool IsEditable => !IsReadOnly;

    public bool HasLines => Lines.Count > 0;

    public bool HasVersions => Versions.Count > 0;

    /// <summary>
    /// True only when at least one line has a product, a quantity and a unit price together.
    /// </summary>
    public bool HasPricedMaterialLines =>
        Lines.Any(l => l.ProductId.HasValue && l.Quantity.HasValue && l.UnitPrice.HasValue);

    /// <summary>
    /// Requires both an assigned product and a lot for it; RefreshProductHasLotAsync keeps the lot
    /// flag current.
    /// </summary>
    public bool CanAddPurchaseCost => HasProduct && _productHasLot;

    /// <summary>
    /// The collection is created lazily by CreateLines on first access and then reused.
    /// </summary>
    public ObservableCollection<CostSheetLineRow> Lines => _lines ??= CreateLines();

    public ObservableCollection<Currency> Currencies { get; }

    public ObservableCollection<CostSheetVersionOption> Versions { get; }

    public ObservableCollection<CostSheetProductOption> Products { get; }

    /// <summary>Whether the sheet is assigned to a product.</summary>
    public bool HasProduct => _productId is not null;

    /// <summary>
    /// A new list with localized labels is built on every read; Utility and Component are not
    /// offered here.
    /// </summary>
    public IReadOnlyList<CostSheetLineTypeOption> LineTypes =>
    [
        new CostSheetLineTypeOption(CostSheetLineType.Ingredient, _loc.Get("Str_CostSheet_TypeIngredient")),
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
    /// Utility and Component get their labels directly because they are absent from LineTypes; an
    /// unknown type yields an empty string.
    /// </summary>
    private string LabelOf(CostSheetLineType type) => type switch
    {
        CostSheetLineType.Utility => _loc.Get("Str_CostSheet_TypeUtility"),
        CostSheetLineType.Component => _loc.Get("Str_CostSheet_TypeComponent"),
        _ => LineTypes.FirstOrDefault(t => t.Value == type)?.Label ?? string.Empty,
    };

    /// <summary>
    /// Opens the editor for a product: it prefers the draft that follows the current sheet, then
    /// the current sheet, and otherwise starts a new draft.
    /// </summary>
    public async Task InitializeForProductAsync(Guid productId, string productName)
    {
        _productId = productId;
        ProductName = productName;
        OnPropertyChanged(nameof(HasProduct));
        // IsLoading is reset in the finally block, so a failing step cannot leave the screen stuck
        // loading.
        IsLoading = true;
        try
        {
            // Currencies and formula are loaded first, ahead of the sheet and the recalculation.
            await LoadCurrenciesAndFormulaAsync();
            var current = await _costSheets.GetCurrentByProductAsync(productId);
            // The draft is looked up relative to the current sheet's id, or with null when the
            // product has no current sheet.
            var draft = await _costSheets.GetDraftAsync(productId, current?.Id);
            if (draft is not null || current is not null)
            {
                await LoadVersionAsync(draft ?? current!);
            }
            else
            {
                StartNewDraft(productName);
                // Only a brand-new draft gets a purchase cost line added automatically.
                await TryAddPurchaseCostLineAsync();
            }

            // The remaining steps run in order: versions, product list, lot flag, product info,
            // system data, then recalculation and restoring the last tab.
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

    public async Task InitializeForSheetAsync(Guid costSheetId)
    {
        IsLoading = true;
        try
        {
            await LoadCurrenciesAndFormulaAsync();
            // Archived sheets are tried only when the active lookup finds nothing.
            var sheet = await _costSheets.GetByIdAsync(costSheetId)
                ?? await _costSheets.GetByIdIncludingArchivedAsync(costSheetId);
            // An unknown id opens a blank draft with only the product list loaded; the finally
            // block still clears IsLoading.
            if (sheet is null)
            {
                StartNewDraft(string.Empty);
                await LoadProductsAsync();
                return;
            }

            // Una ficha vigente con borrador delante se abre por el borrador.
            if (sheet.IsCurrent && await _costSheets.GetDraftAsync(sheet.ProductId, sheet.Id) is { } draft)
            {
                sheet = draft;
            }

            _productId = sheet.ProductId;
            OnPropertyChanged(nameof(HasProduct));
            // A sheet without a product shows the unassigned label; a product id that no longer
            // resolves shows an empty name.
            ProductName = sheet.ProductId is { } productId
                ? (await _products.GetByIdAsync(productId))?.Name ?? string.Empty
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

    /// <summary>
    /// Opens a new draft with no product assigned, using the same loading sequence as the other
    /// entry points.
    /// </summary>
    public async Task InitializeForNewStandaloneAsync()
    {
        _productId = null;
        ProductName = _loc.Get("Str_CostSheets_Unassigned");
        OnPropertyChanged(nameof(HasProduct));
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

    private async Task LoadProductsAsync()
    {
        // The unassigned option is always first, so Products[0] below is always valid.
        Products.Clear();
        Products.Add(new CostSheetProductOption(null, _loc.Get("Str_CostSheets_Unassigned")));

        var all = await _products.GetAllAsync(_session.OrganizationId);

        // Un paquete no fabrica: no puede llevar ficha de producción.
        var buildable = all.Where(p => !p.IsPack).ToList();
        // Fetches the current sheet of every buildable product in one call, to hide products that
        // already have one.
        var taken = await _costSheets.GetCurrentByProductsAsync(
            _session.OrganizationId,
            buildable.Select(p => p.Id).ToList());

        foreach (var product in buildable.OrderBy(p => p.Name))
        {
            // A product that already has a current sheet is skipped, unless it is this sheet's own
            // product.
            if (taken.ContainsKey(product.Id) && product.Id != _productId) continue;
            Products.Add(new CostSheetProductOption(product.Id, product.Name));
        }

        // El producto asignado que no salió del catálogo seleccionable (un
        // pack, o uno que ya no está en el catálogo) se añade igual.
        if (_productId is { } assigned && Products.All(o => o.Id != assigned))
        {
            Products.Add(new CostSheetProductOption(assigned, ProductName));
        }

        // Falls back to the unassigned option when no option matches the product id.
        SelectedProduct = Products.FirstOrDefault(o => o.Id == _productId) ?? Products[0];
    }

    /// <summary>Consecuencias de elegir el producto de la ficha: lo
    /// anota en la cadena de versiones y reabre todo sobre él.</summary>
    private async Task OnProductPickedAsync()
    {
        // El producto elegido se anota en toda la cadena de versiones.
        await AssignChainProductAsync();

        // Puede tener un lote que se abastece.
        await RefreshProductHasLotAsync();

        // La ficha técnica del producto.
        await LoadProductInfoAsync();

        // Vuelve a traer los datos del sistema para el producto elegido.
        await RefreshFromSystemAsync(true, false, false);
        // Recalculation runs last, after the chain, lot flag, product info and system data have
        // been refreshed.
        await RecalculateAsync();
    }

    /// <summary>Lleva el producto elegido a toda la cadena de versiones
    /// de la ficha: la cabeza vigente, sus versiones anteriores y el
    /// borrador que la siga.</summary>
    private async Task AssignChainProductAsync()
    {
        // Only editable product sheets write the product onto their chain.
        if (!IsProductSheet || !IsEditable) return;

        // The head is the open sheet when it is a published current version, otherwise the
        // published current sheet; with neither there is no chain to update.
        Guid? headId = _current is { IsDraft: false, IsCurrent: true }
            ? _current.Id
            : _published is { IsCurrent: true } ? _published.Id : null;
        if (headId is not { } id) return;

        var head = await _costSheets.GetByIdAsync(id);
        // The head is re-read from the repository, and nothing is written when it already carries
        // the chosen product.
        if (head is null || head.ProductId == _productId) return;

        var chain = new List<CostSheet> { head };
        var cursor = head.PreviousVersionId;
        // Walks the PreviousVersionId links back from the head; for a head v3 whose chain is v3 ->
        // v2 -> v1, the list becomes v3, v2, v1.
        while (cursor is { } previousId)
        {
            var old = await _costSheets.GetByIdAsync(previousId);
            // Una versión que ya está en la cadena corta el recorrido.
            if (old is null || chain.Any(c => c.Id == old.Id)) break;
            chain.Add(old);
            cursor = old.PreviousVersionId;
        }

        // Y el borrador que siguiera a la cabeza.
        var draftAfter = await _costSheets.GetDraftAsync(null, head.Id);
        // In the example above, a draft after v3 makes four sheets in total.
        if (draftAfter is not null) chain.Add(draftAfter);

        // All sheets in the chain share one UpdatedAt timestamp.
        var now = DateTime.UtcNow;
        foreach (var sheet in chain)
        {
            sheet.ProductId = _productId;
            sheet.UpdatedAt = now;
        }

        // The chain was read through the same context, so saving the head writes every sheet in it.
        await _costSheets.SaveAsync(head);

        // Assigning null is audited as an unlink, and any other product as an assignment with its
        // name.
        if (_productId is null)
        {
            await _audit.LogAsync("cost_sheet.unlinked", AuditCategory.Data,
                string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_Audit_CostSheetUnlinked"), head.Name), "CostSheet", head.Id);
        }
        else
        {
            await _audit.LogAsync("cost_sheet.assigned", AuditCategory.Data,
                string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_Audit_CostSheetAssigned"), head.Name, ProductName), "CostSheet", head.Id);
        }
        // Versions are reloaded so the version list shows the new product.
        await ReloadVersionsAsync();
    }

    /// <summary>Repregunta por el lote del producto elegido: decide si el
    /// botón de añadir líneas de compra directa sigue habilitado. <c>false</c>
    /// si no hay producto o no tiene lote.</summary>
    private async Task RefreshProductHasLotAsync()
    {
        // With no product, && short-circuits to false without asking the lot repository.
        _productHasLot = _productId is { } productId
            && (await _lots.GetByProductAsync(_session.OrganizationId, productId)).Count > 0;
        OnPropertyChanged(nameof(CanAddPurchaseCost));
        // The command's CanExecute depends on this flag, so the UI is told to query it again.
        AddPurchaseCostLineCommand.NotifyCanExecuteChanged();
    }
}
