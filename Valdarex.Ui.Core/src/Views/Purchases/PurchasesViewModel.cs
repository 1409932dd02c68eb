/*
 * Drives the purchase packages listing. The paged base class loads rows into Packages, and every
 * create, duplicate, delete and confirm then patches that collection along with TotalCount and
 * Skip, so no full reload is needed. Editing or viewing builds one PackageItemsEditorViewModel
 * from freshly loaded reference data. Its callbacks route back here for persistence, currency
 * conversion, revert and audit entries, and its Closed event swaps in the stored row. Commands
 * check session permissions in CanExecute and again inside the body. InitializeAsync must run
 * first: it fills the filter and sort options, registers auto-reload, loads the first page and
 * only then consumes a pending hand-off.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Catalog.Enums;
using Valdarex.Audit;
using Valdarex.Audit.Abstractions;
using Valdarex.Inventory;
using Valdarex.Inventory.Abstractions;
using Valdarex.Purchasing;
using Valdarex.Purchasing.Abstractions;
using Valdarex.Purchasing.Entities;
using Valdarex.Purchasing.Enums;
using Valdarex.Ui.Core.Controls;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Mvvm;
using Valdarex.Ui.Core.Localization;
using Valdarex.Sync;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Services.Printing;
using Valdarex.Ui.Core.Views.Common;

namespace Valdarex.Ui.Core.Views.Purchases;

/// <summary>
/// MVVM backing for the purchase packages listing: paged browsing with search,
/// status filter, and optional date range.
/// </summary>
public partial class PurchasesViewModel : PagedListViewModelBase
{
    private readonly IPackageRepository _packageRepo;
    private readonly IPackageService _packageService;
    private readonly IProductRepository _productRepo;
    private readonly IUnitOfMeasureRepository _unitOfMeasureRepo;
    private readonly ICurrencyRepository _currencyRepo;
    private readonly IExchangeRateRepository _exchangeRateRepo;
    private readonly ISettingsRepository _settingsRepo;
    private readonly ILotOriginRepository _lotOriginRepo;
    private readonly ILotRepository _lotRepo;
    private readonly ILotMovementRepository _lotMovementRepo;
    private readonly IPurchaseExpenseConceptRepository _conceptRepo;
    private readonly ISupplierRepository _supplierRepo;
    private readonly IDialogService _dialogService;
    private readonly ISessionService _session;
    private readonly IAuditLogger _auditLogger;
    private readonly NewProductFlow _newProductFlow;
    private readonly ICatalogPriceResolver _priceResolver;
    private readonly IPrintService _printService;
    /// <summary>
    /// These three dependencies are optional constructor arguments. Without the location repository
    /// the editor gets an empty destination list. Without the flow, hand-offs are skipped and
    /// CanTakeToStore is false. Without the transfer launcher, CanTakeToStore is also false.
    /// </summary>
    private readonly ILocationRepository? _locationRepo;
    private readonly IInventoryFlow? _flow;
    private readonly ITransferLauncher? _transfers;

    /// <summary>
    /// Page-level banner text. ConfirmPackage sets it for an empty package or a failed
    /// confirmation, and clears it before each confirmation attempt.
    /// </summary>
    [ObservableProperty]
    private string _errorMessage = string.Empty;

    /// <summary>
    /// SearchText, FromDate, ToDate, SelectedStatus and SelectedSort are the filter inputs read by
    /// LoadPageAsync. Changing any of them reloads the list once InitializeAsync has registered
    /// them with AutoReload.
    /// </summary>
    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private DateTime? _fromDate;

    [ObservableProperty]
    private DateTime? _toDate;

    [ObservableProperty]
    private PackageStatusOption? _selectedStatus;

    [ObservableProperty]
    private SortOption? _selectedSort;

    /// <summary>
    /// The group and name, together with user scope and the user id, key the per-user currency
    /// breakdown preference. OpenItemsEditorAsync reads it and SaveCurrencyBreakdownPreferenceAsync
    /// writes it, so both must use these same values.
    /// </summary>
    public const string BreakdownSettingGroup = "user";

    public const string BreakdownSettingName = "purchases_currency_breakdown";

    /// <summary>
    /// The base class receives a page size of 50, which LoadPageAsync reads back as PageSize.
    /// </summary>
    public PurchasesViewModel(
        IPackageRepository packageRepo,
        IPackageService packageService,
        IProductRepository productRepo,
        IUnitOfMeasureRepository unitOfMeasureRepo,
        ICurrencyRepository currencyRepo,
        IExchangeRateRepository exchangeRateRepo,
        ISettingsRepository settingsRepo,
        ILotOriginRepository lotOriginRepo,
        ILotRepository lotRepo,
        ILotMovementRepository lotMovementRepo,
        IPurchaseExpenseConceptRepository conceptRepo,
        ISupplierRepository supplierRepo,
        IDialogService dialogService,
        ISessionService session,
        IAuditLogger auditLogger,
        NewProductFlow newProductFlow,
        ICatalogPriceResolver priceResolver,
        IPrintService printService, ILocalizationService loc,
        ILocationRepository? locationRepo = null,
        IInventoryFlow? flow = null,
        ITransferLauncher? transfers = null)
        : base(50, loc)
    {
        _packageRepo = packageRepo;
        _packageService = packageService;
        _productRepo = productRepo;
        _unitOfMeasureRepo = unitOfMeasureRepo;
        _currencyRepo = currencyRepo;
        _exchangeRateRepo = exchangeRateRepo;
        _settingsRepo = settingsRepo;
        _lotOriginRepo = lotOriginRepo;
        _lotRepo = lotRepo;
        _lotMovementRepo = lotMovementRepo;
        _conceptRepo = conceptRepo;
        _supplierRepo = supplierRepo;
        _dialogService = dialogService;
        _session = session;
        _auditLogger = auditLogger;
        _newProductFlow = newProductFlow;
        _priceResolver = priceResolver;
        _printService = printService;
        _locationRepo = locationRepo;
        _flow = flow;
        _transfers = transfers;
    }

    /// <summary>
    /// These are the rows on screen, in display order. Code that inserts or removes a row outside a
    /// page load also adjusts TotalCount and Skip so the next page's offset still matches. For
    /// example, after one page Skip is 50; creating a draft makes it 51.
    /// </summary>
    public ObservableCollection<Package> Packages { get; } = new();

    public ObservableCollection<PackageStatusOption> StatusOptions { get; } = new();

    public ObservableCollection<SortOption> SortOptions { get; } = new();

    /// <summary>
    /// The add/edit items sub-editor, opened when creating or editing a
    /// package (null when browsing the list).
    /// </summary>
    public PackageItemsEditorViewModel? ItemsEditor { get; private set; }

    /// <summary>True while the items editor is open.</summary>
    public bool IsEditingItems => ItemsEditor is not null;

    /// <inheritdoc />
    public override bool CanReloadAfterRemoteChanges =>
        base.CanReloadAfterRemoteChanges && !IsEditingItems;

    /// <summary>
    /// Loads the status options and the first page.
    /// </summary>
    public async Task InitializeAsync()
    {
        // The first option carries a null status, meaning all statuses. A null SelectedStatus
        // value disables the status filter in LoadPageAsync and lets new or duplicated drafts be
        // inserted into the visible rows.
        StatusOptions.Clear();
        StatusOptions.Add(new PackageStatusOption(null, Loc.Get("Str_Purchases_FilterAllStatuses")));
        StatusOptions.Add(new PackageStatusOption(PackageStatus.Draft, Loc.Get("Str_Purchases_Draft")));
        StatusOptions.Add(new PackageStatusOption(PackageStatus.Confirmed, Loc.Get("Str_Purchases_Confirmed")));
        StatusOptions.Add(new PackageStatusOption(PackageStatus.Reverted, Loc.Get("Str_Purchases_Reverted")));
        SelectedStatus = StatusOptions[0];

        // The options are rebuilt on every call, and the first one added becomes the default sort.
        SortOptions.Clear();
        SortChoices.AddBoth(SortOptions, Loc, "purchaseDate", "Str_Common_SortFieldDate", SortKind.Date);
        SortChoices.AddBoth(SortOptions, Loc, "name", "Str_Common_SortFieldName", SortKind.Text);
        SortChoices.AddBoth(SortOptions, Loc, "confirmedAt", "Str_Common_SortFieldConfirmed", SortKind.Date);
        SelectedSort = SortOptions[0];

        // Defaults are assigned before these properties are registered for auto-reload, and the
        // first page is then loaded explicitly by ResetAndLoadAsync.
        AutoReload(nameof(SearchText), nameof(FromDate), nameof(ToDate),
            nameof(SelectedStatus), nameof(SelectedSort));
        MarkInitialized();

        await ResetAndLoadAsync();

        // Hand-off from another view: the operator wants to open a purchase
        // pre-loaded with the picked products. Consumed once; we open the
        // regular editor and pre-select the same products so the operator
        // just adds quantities.
        var pending = _flow?.TakePending("compras");
        // The hand-off runs only when there is at least one product and the operator may create
        // purchases. Otherwise the taken request is dropped here without starting anything.
        if (pending is not null && pending.ProductIds is { Count: > 0 } && HasPurchasingCreate)
        {
            await StartPurchaseForAsync(pending.ProductIds);
        }
    }

    /// <summary>
    /// Opens the items editor in "add" mode with the listed products ready to
    /// be tuned. Creates the package draft first so the operator gets a real
    /// record to attach the lines to.
    /// </summary>
    private async Task StartPurchaseForAsync(IReadOnlyList<Guid> productIds)
    {
        // The draft is created and persisted before any product is added, so the editor has a
        // stored package to attach lines to.
        var package = await CreateDraftAsync();
        if (package is null)
        {
            // Operator cancelled the new-purchase dialog: abort the hand-off
            // too, silently.
            _flow?.Finish();
            return;
        }
        // EditPackage sets ItemsEditor as a side effect. The editor is read back from that
        // property, and a null value means nothing was opened.
        await EditPackage(package);
        var editor = ItemsEditor;
        if (editor is null) return;
        foreach (var productId in productIds)
        {
            // Ids that no longer resolve to a product are skipped without telling the operator.
            var product = await _productRepo.GetByIdAsync(productId);
            if (product is null) continue;
            if (!await editor.AddItemAsync(product))
            {
                break; // editor closed (operator cancelled): stop the loop
            }
        }
    }

    /// <summary>True when the package can be turned into a store-filling
    /// transfer: already confirmed (its goods on the books), transferring
    /// allowed, and several locations to pick from.</summary>
    public bool CanTakeToStore(Package? package) =>
        package is not null
        && package.Status == PackageStatus.Confirmed
        && _flow is not null
        && _session.Can("inventory.transfer")
        && _transfers?.HasSeveralLocations == true;

    /// <summary>
    /// Hands the package over to the transfers view so its goods can be moved
    /// to a store.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanTakeToStore))]
    private void TakeToStore(Package? package)
    {
        // The permission and status checks are repeated because the command can be executed
        // without consulting CanExecute first. The package id travels in the request to the
        // transfers view.
        if (package is null || !CanTakeToStore(package)) return;
        _flow!.Open(new FlowRequest("traspasos", null, package.Id, null));
    }

    /// <summary>
    /// The base class calls this with the offset to load from. When append is false the page
    /// replaces the visible rows; when true it extends them.
    /// </summary>
    protected override async Task<(int Loaded, int Total)> LoadPageAsync(int skip, bool append)
    {
        // The end date is inclusive: it runs to the last tick of that day.
        var page = await _packageRepo.GetPageAsync(
                _session.OrganizationId, skip, PageSize,
                status: SelectedStatus?.Value,
                search: SearchText,
                fromDate: FromDate,
                toDate: ToDate?.Date.AddDays(1).AddTicks(-1),
                sortBy: SelectedSort?.Value,
                sortDescending: SelectedSort?.Descending ?? false);

        if (!append)
        {
            Packages.Clear();
        }

        foreach (var package in page.Items)
        {
            Packages.Add(package);
        }

        // The count of rows just added and the repository's total for the current filters go back
        // to the base class.
        return (page.Items.Count, page.TotalCount);
    }

    /// <summary>
    /// Each permission flag is evaluated against the session on every read. The flags act as
    /// CanExecute for their commands and are checked again inside each command body.
    /// </summary>
    public bool HasPurchasingCreate => _session.Can("purchasing.create");

    public bool HasPurchasingConfirm => _session.Can("purchasing.confirm");

    public bool HasReportsExport => _session.Can("reports.export");

    /// <summary>
    /// Creates a new draft package after asking the operator for the header
    /// fields (name, description, purchase date), then opens the items editor
    /// directly so the draft is immediately useful.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasPurchasingCreate))]
    private async Task AddPackage()
    {
        // The check is repeated because the command body can run without its CanExecute being
        // consulted.
        if (!HasPurchasingCreate) return;
        var package = await CreateDraftAsync();
        if (package is not null)
        {
            await EditPackage(package);
        }
    }

    /// <summary>
    /// Asks the header fields and persists a new draft package without
    /// opening it (null when the operator cancels). Split out of
    /// <see cref="AddPackage"/> so the hand-off can create the package,
    /// pre-fill its items with the listed products, and open the editor in
    /// one step.
    /// </summary>
    private async Task<Package?> CreateDraftAsync()
    {
        // The header dialog comes first and the destination picker second. Cancelling either one
        // returns null with nothing persisted.
        var draft = await _dialogService.ShowPackageDialogAsync(null);
        if (draft is null) return null;
        // The package's destination location is asked for next.
        var (destCancelled, destId) = await PurchaseDestination.AskAsync(
                _locationRepo, _settingsRepo, _dialogService, _session, Loc, current: null);
        if (destCancelled) return null; // operator cancelled the destination picker
        var package = new Package
        {
            OrganizationId = _session.OrganizationId,
            Name = draft.Name,
            Description = draft.Description,
            PurchaseDate = draft.PurchaseDate,
            LocationId = destId,
        };
        // After persisting, the draft is shown at the top whatever the current filter and sort.
        // TotalCount and Skip grow by one so the next page's offset accounts for the extra row.
        await _packageService.CreateAsync(package);
        Packages.Insert(0, package);
        TotalCount++;
        Skip++;
        return package;
    }

    /// <summary>
    /// Duplicates the selected package into a new draft copy and opens it.
    /// Lets an operator turn last month's invoice into a template without
    /// retyping every item.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasPurchasingCreate))]
    private async Task DuplicatePackage(Package? package)
    {
        if (!HasPurchasingCreate) return;
        await DuplicateAndOpenAsync(package!);
    }

    /// <summary>
    /// Duplicates <paramref name="source"/> and opens the copy in the editor —
    /// shared by the Duplicate command and the in-editor Duplicate action.
    /// </summary>
    private async Task DuplicateAndOpenAsync(Package source)
    {
        if (!HasPurchasingCreate) return;
        // The localized template receives the source name as its only argument.
        var copyName = string.Format(System.Globalization.CultureInfo.CurrentCulture,
            Loc.Get("Str_Purchases_CopyName"), source.Name);
        var copy = await _packageService.DuplicateAsync(source.Id, copyName);
        // The copy gets a visible row only when the status filter is All or Draft. Under any other
        // filter it is still opened in the editor, but no row or count is added.
        if (SelectedStatus?.Value is null || SelectedStatus.Value == PackageStatus.Draft)
        {
            Packages.Insert(0, copy);
            TotalCount++;
            Skip++;
        }
        // Open straight away so the copy's lines can be tuned.
        await EditPackage(copy);
    }

    /// <summary>
    /// Permanently deletes the selected package and removes its row.
    /// Locked packages (Confirmed or Reverted) are silent no-ops so the
    /// audit trail is preserved.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasPurchasingCreate))]
    private async Task DeletePackage(Package package)
    {
        if (!HasPurchasingCreate) return;
        // Confirmed and reverted packages return here without a message, before any dialog is
        // shown.
        if (package.Status != PackageStatus.Draft)
        {
            return;
        }

        var confirmed = await _dialogService
            .ConfirmAsync(Loc.Get("Str_Nomenclators_ConfirmDeleteTitle"), Loc.Get("Str_Nomenclators_ConfirmDeleteMessage"), Loc.Get("Str_Common_Delete"), destructive: true);
        if (!confirmed) return;

        // The repository delete runs first, then the row is removed and both counters drop by one.
        // The audit entry is written last, using the name from the in-memory package.
        await _packageRepo.DeleteAsync(package.Id);
        Packages.Remove(package);
        TotalCount--;
        Skip--;
        await _auditLogger.LogAsync("package.deleted", AuditCategory.Data,
            string.Format(CultureInfo.CurrentCulture, Loc.Get("Str_Audit_PackageDeleted"), package.Name), "Package", package.Id);
    }

    // Packs are sold and inventoried as units, never bought.
    internal static IReadOnlyList<Product> Purchasable(IEnumerable<Product> products)
        => [.. products.Where(p => !p.IsPack)];

    /// <summary>
    /// All products of the organization are loaded, and packs are dropped before the list reaches
    /// the editor.
    /// </summary>
    private async Task<IReadOnlyList<Product>> PurchasableProductsAsync(Guid organizationId) =>
        Purchasable(await _productRepo.GetAllAsync(organizationId));

    /// <summary>
    /// Opens the items editor for the selected package. Full items editing
    /// lives in the dedicated <see cref="PackageItemsEditorViewModel"/> so
    /// the listing here stays a simple grid.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasPurchasingCreate))]
    private async Task EditPackage(Package? package)
    {
        if (!HasPurchasingCreate) return;
        var orgId = _session.OrganizationId;
        // Add/Edit loads only active expense concepts, while ViewPackageDetail also loads inactive
        // ones. Both load currencies twice: active ones for rates and conversion, and the full
        // list including inactive ones.
        var products = await PurchasableProductsAsync(orgId);
        var currencies = await _currencyRepo.GetAllAsync(orgId);
        var allCurrencies = await _currencyRepo.GetAllAsync(orgId, includeInactive: true);
        var concepts = await _conceptRepo.GetAllAsync(orgId);
        await OpenItemsEditorAsync(package!, products, currencies, allCurrencies, concepts);
    }

    /// <summary>
    /// Persists the "show currency breakdown" preference (a per-user
    /// setting, so each operator can keep their own view fully on or off); new
    /// lines fall back to it until the operator toggles them.
    /// </summary>
    private Task SaveCurrencyBreakdownPreferenceAsync(bool show) =>
        _settingsRepo.SaveAsync(new Setting
        {
            OrganizationId = _session.OrganizationId,
            Group = BreakdownSettingGroup,
            Name = BreakdownSettingName,
            Scope = SettingScope.User,
            ScopeId = _session.UserId,
            Payload = show ? "true" : "false",
            UpdatedAt = DateTime.UtcNow,
        });

    /// <summary>
    /// Builds the items editor from already-loaded reference data (shared by
    /// Add/Edit and the confirmed-package viewer) and wires its callbacks to
    /// the purchase services, optionally pre-filling the lot code of
    /// already-charged items keyed by their id. canRevert adds the Revert
    /// action.
    /// </summary>
    private async Task OpenItemsEditorAsync(
        Package package,
        IReadOnlyList<Product> products,
        IReadOnlyList<Currency> currencies,
        IReadOnlyList<Currency> allCurrencies,
        IReadOnlyList<PurchaseExpenseConcept> concepts,
        IReadOnlyDictionary<Guid, string>? lotCodesByItemId = null,
        bool canRevert = false)
    {
        var orgId = _session.OrganizationId;
        // Without a base currency, every active currency gets a rate of 1.
        var baseCurrency = currencies.FirstOrDefault(c => c.IsBase);
        // Rate (1 unit = that many base units) as this package resolves it:
        // the package's own recorded rate when it has one, else the current
        // catalog rate.
        var rateToBaseByCurrency = new Dictionary<Guid, decimal>();
        foreach (var c in currencies)
        {
            // Example: with no rate recorded on the package and a current catalog rate of 24 base
            // units per unit, the map stores 24. With neither rate, it stores 1. Only active
            // currencies are mapped, so the editor's lookup below returns 1 for any other
            // currency.
            rateToBaseByCurrency[c.Id] = baseCurrency is null || c.Id == baseCurrency.Id
                ? 1m
                : PackageService.RateOf(package, c.Id) ??
                  (await _exchangeRateRepo.GetCurrentAsync(orgId, c.Id, baseCurrency.Id))?.Rate
                  ?? 1m;
        }

        // The drafting currency breakdown is enabled by settings
        var breakdownSetting = await _settingsRepo.GetAsync(orgId, BreakdownSettingGroup, BreakdownSettingName, SettingScope.User, _session.UserId);
        // The comparison ignores case, and a missing setting or payload turns the breakdown off.
        var showBreakdown = string.Equals(breakdownSetting?.Payload, "true", StringComparison.OrdinalIgnoreCase);

        // Lets the editor register a missing product on the spot; a pack
        // created that way is not bought here.
        Func<NewProductPrefill, Task<Product?>>? createProduct = _newProductFlow.CanCreate
            ? async prefill =>
            {
                // A product created inline is only handed back when it is not a pack. A pack is
                // still created, but the editor receives null and adds no line for it.
                var created = await _newProductFlow.CreateAsync(prefill, null, true, false);
                return created is { IsPack: false } ? created : null;
            }
            : null;

        var suppliers = await _supplierRepo.GetAllAsync(orgId, true);
        // Without a location repository, the editor gets an empty list of destinations.
        var places = _locationRepo is not null
            ? await _locationRepo.GetAllAsync(orgId)
            : Array.Empty<Valdarex.Inventory.Entities.Location>();
        // A new editor is built on every open. Nothing from a previous editor instance is reused.
        var editor = new PackageItemsEditorViewModel(_packageRepo, _packageService, _dialogService, Loc);
        // Arguments are positional, so their order must match the editor's Initialize signature.
        // Features the operator lacks permission for are passed as null callbacks, so the editor
        // receives no delegate for them. The barcode lookup rejects packs the same way the product
        // list does.
        editor.Initialize(
            package,
            products,
            currencies,
            async code =>
            {
                var matched = await _productRepo.GetByBarcodeAsync(orgId, code);
                return matched is { IsPack: false } ? matched : null;
            },
            (amount, fromId, toId) => ConvertAmountAsync(amount, fromId, toId, currencies),
            concepts,
            currencyId => Task.FromResult(rateToBaseByCurrency.GetValueOrDefault(currencyId, 1m)),
            CreatePurchaseExpenseConceptAsync,
            LoadPurchaseUnitsAsync,
            CreatePurchaseUnitAsync,
            baseCurrency?.Code ?? "",
            rateToBaseByCurrency,
            lotCodesByItemId,
            canRevert,
            () => RevertPackageAsync(package),
            allCurrencies,
            showBreakdown,
            SaveCurrencyBreakdownPreferenceAsync,
            createProduct,
            HasPurchasingConfirm
                ? () => ConfirmFromEditorAsync(package)
                : null,
            suppliers,
            HasPurchasingCreate
                ? (name, description) => CreateSupplierAsync(name, description)
                : null,
            HasPurchasingCreate,
            // A package already confirmed/reverted saves as a new version:
            // duplicate in place.
            HasPurchasingCreate
                ? () => DuplicateAndOpenAsync(package)
                : null,
            _newProductFlow.CanAdjustPrice
                ? (id, name) => _newProductFlow.AdjustPriceAsync(id, name)
                : null,
            places,
            (locationId) => ChangeDestinationAsync(package, locationId, places),
            package.Status == PackageStatus.Confirmed && canRevert);
        // Closing triggers the row refresh in CloseItemsEditorAsync, which reloads the package by
        // the id of the instance captured here.
        editor.Closed += () => CloseItemsEditorAsync(package);
        // ItemsEditor is a plain property, so change notifications for it and for the derived
        // IsEditingItems are raised by hand. IsEditingItems also blocks
        // CanReloadAfterRemoteChanges while the editor is open.
        ItemsEditor = editor;
        OnPropertyChanged(nameof(ItemsEditor));
        OnPropertyChanged(nameof(IsEditingItems));
    }

    private async Task ChangeDestinationAsync(Package package, Guid locationId,
        IReadOnlyList<Valdarex.Inventory.Entities.Location> places)
    {
        // The service change comes first, then the audit entry. The destination name is looked up
        // in the list the editor was given, and an empty string is logged when the id is not in
        // it.
        await _packageService.SetDestinationAsync(package.Id, locationId,
            _session.UserId, Loc.Get("Str_Purchases_DestinationMoveNote"));
        await _auditLogger.LogAsync("package.destination_changed", AuditCategory.Data,
            string.Format(CultureInfo.CurrentCulture, Loc.Get("Str_Audit_PackageDestinationChanged"),
                package.Name, places.FirstOrDefault(p => p.Id == locationId)?.Name ?? string.Empty),
            "Package", package.Id);
    }

    /// <summary>
    /// Inline "+ New concept" from the items editor: persists the new
    /// extraordinary-outlay concept and returns it so it can be selected.
    /// </summary>
    private async Task<PurchaseExpenseConcept> CreatePurchaseExpenseConceptAsync(string name)
    {
        // The new concept belongs to the session's organization. It is returned after saving so
        // the editor can select it right away.
        var concept = new PurchaseExpenseConcept
        {
            OrganizationId = _session.OrganizationId,
            Name = name,
        };
        await _conceptRepo.SaveAsync(concept);
        return concept;
    }

    private async Task<Supplier> CreateSupplierAsync(string name, string? description)
    {
        var supplier = new Supplier
        {
            OrganizationId = _session.OrganizationId,
            Name = name,
            Description = description,
        };
        // The new supplier is saved and audited before it is returned to the editor for selection.
        await _supplierRepo.SaveAsync(supplier);
        await _auditLogger.LogAsync("supplier.created", AuditCategory.Data,
            string.Format(CultureInfo.CurrentCulture, Loc.Get("Str_Audit_NomenclatorCreated"),
                Loc.Get("Str_Nav_Suppliers"), supplier.Name), "Supplier", supplier.Id);
        return supplier;
    }

    /// <summary>
    /// Loads the compatible presentation units that can pack this product.
    /// Only fixed-factor units sharing the item's base unit qualify — the
    /// bultos case (a bulto of 25 x 25 kg bags = 625 kg).
    /// </summary>
    private async Task<IReadOnlyList<UnitOfMeasure>> LoadPurchaseUnitsAsync(Product product)
    {
        // A product without a base unit cannot have presentations, so an empty list is returned
        // without querying.
        if (product.UnitOfMeasureId is not { } baseUnitId)
        {
            return Array.Empty<UnitOfMeasure>();
        }
        var all = await _unitOfMeasureRepo.GetAllAsync(_session.OrganizationId);
        // All units of the organization are loaded and filtered in memory. Variable-content units
        // and units of a different base are excluded.
        return all.Where(u => u.HasFixedFactor
            && u.BaseUnitId == baseUnitId).ToList();
    }

    /// <summary>
    /// Inline "+ New presentation" from the items editor: persists the unit
    /// (a fixed-factor presentation of the product's base unit) and returns
    /// it so it can be selected.
    /// </summary>
    private async Task<UnitOfMeasure> CreatePurchaseUnitAsync(Product product, UnitOfMeasureDraft draft)
    {
        // The new unit takes the product's base unit and always has fixed content, so
        // LoadPurchaseUnitsAsync can offer it for this product.
        var unit = new UnitOfMeasure
        {
            OrganizationId = _session.OrganizationId,
            Name = draft.Name,
            Abbreviation = draft.Abbreviation,
            BaseUnitId = product.UnitOfMeasureId,
            Factor = draft.Factor,
            AllowsDecimals = draft.AllowsDecimals,
            VariableContent = false,
        };
        await _unitOfMeasureRepo.SaveAsync(unit);
        return unit;
    }

    /// <summary>
    /// Reverts the confirmed package and returns a short summary of what was
    /// voided, so the editor stays open and explains the outcome inline.
    /// </summary>
    private async Task<string> RevertPackageAsync(Package package)
    {
        // The service performs the revert and returns the reversing movements. The audit entry is
        // written once the service call returns.
        var reversals = await _packageService.RevertAsync(package.Id, _session.UserId,
            Loc.Get("Str_Purchases_RevertMovementNote"));
        await _auditLogger.LogAsync("package.reverted", AuditCategory.Data,
            string.Format(CultureInfo.CurrentCulture, Loc.Get("Str_Audit_PackageReverted"), package.Name),
            "Package", package.Id);
        var parts = new List<string>();
        foreach (var movement in reversals)
        {
            var lot = await _lotRepo.GetByIdAsync(movement.LotId);
            // Each reversal is shown as the lot code, or the lot id when the lot is gone, followed
            // by the quantity in parentheses. Two reversals give "CODE1 (qty) · CODE2 (qty)".
            parts.Add((lot?.Code ?? movement.LotId.ToString()) + " ("
                                                               + CatalogTextFormat.Quantity(movement.Quantity, CultureInfo.CurrentCulture) + ")");
        }
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Closes the items editor and refreshes the package row so the
    /// status/items columns reflect the confirmed (or reverted) package.
    /// The visible row is replaced in place, keeping the scroll position and
    /// the row index; a row the current page doesn't show is left alone.
    /// </summary>
    private async Task CloseItemsEditorAsync(Package package)
    {
        // The editor is cleared and the flow finished before the reload, so the listing is back in
        // browse mode even if the package no longer exists.
        ItemsEditor = null;
        OnPropertyChanged(nameof(ItemsEditor));
        OnPropertyChanged(nameof(IsEditingItems));
        // Drop the hand-off flow: the editor for the newly-started purchase,
        // if any, has finished what it was asked to do.
        _flow?.Finish();

        var fresh = await _packageRepo.GetByIdAsync(package.Id);
        // A package that can no longer be loaded leaves its stale row in place.
        if (fresh is null) return;

        // The row is found by reference, so this only matches when the listed row is the same
        // instance that was opened in the editor.
        var index = Packages.IndexOf(package);
        if (index < 0) return; // current filter/sort doesn't show this row
        Packages.RemoveAt(index);
        Packages.Insert(index, fresh);
    }

    /// <summary>
    /// Converts amount between currencies using the org's current base
    /// rate for each leg. The drafter uses this to show the running
    /// cost breakdown in every active currency. Identity returns
    /// the input unchanged. Falls back to 1.0 when either rate is
    /// missing.
    /// </summary>
    private async Task<decimal> ConvertAmountAsync(decimal amount, Guid fromCurrencyId, Guid toCurrencyId, IReadOnlyList<Currency> currencies)
    {
        // The conversion always goes through the base currency, using current catalog rates rather
        // than the package's recorded ones. For example, 100 at a rate of 24 gives 2400 in the
        // base currency, and at a target rate of 12 that becomes 200.
        if (fromCurrencyId == toCurrencyId) return amount;
        var baseCurrency = currencies.FirstOrDefault(c => c.IsBase);
        // Without a base currency the amount is returned unchanged.
        if (baseCurrency is null) return amount;

        decimal baseAmount;
        if (fromCurrencyId == baseCurrency.Id)
        {
            baseAmount = amount;
        }
        else
        {
            var fromRate = await _exchangeRateRepo.GetCurrentAsync(_session.OrganizationId, fromCurrencyId, baseCurrency.Id);
            baseAmount = amount * (fromRate?.Rate ?? 1.0m);
        }

        if (toCurrencyId == baseCurrency.Id)
        {
            return baseAmount;
        }

        var toRate = await _exchangeRateRepo.GetCurrentAsync(_session.OrganizationId, toCurrencyId, baseCurrency.Id);
        return baseAmount / (toRate?.Rate ?? 1.0m);
    }

    /// <summary>
    /// Confirms the selected draft package, surfacing the guard message in
    /// the page-level error banner.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasPurchasingConfirm))]
    private async Task ConfirmPackage(Package package)
    {
        // The permission is checked again because the command can run without CanExecute. A
        // package with no items is refused with a banner message before the confirmation dialog is
        // shown.
        if (!HasPurchasingConfirm) return;
        if (package.Items.Count == 0)
        {
            ErrorMessage = Loc.Get("Str_Purchases_EmptyPackageError");
            return;
        }

        var confirmed = await _dialogService
            .ConfirmAsync(Loc.Get("Str_Purchases_ConfirmTitle"), Loc.Get("Str_Purchases_ConfirmMessage"), Loc.Get("Str_Common_Confirm"), false);
        if (!confirmed) return;

        // Only InvalidOperationException from confirming is turned into the banner. Any other
        // exception propagates to the command.
        try
        {
            ErrorMessage = string.Empty;
            await ConfirmAndRefreshRowAsync(package);
        }
        catch (InvalidOperationException ex)
        {
            ErrorMessage = ex.Message;
        }
    }

    /// <summary>
    /// The items editor's own Confirm: confirms the package, then re-opens it
    /// so the operator lands on the freshly confirmed document.
    /// </summary>
    private async Task ConfirmFromEditorAsync(Package package)
    {
        // Nothing is caught here, so a failed confirmation propagates to the editor that invoked
        // it. On success the confirmed instance is opened in a new editor, which replaces the
        // current one.
        var confirmed = await ConfirmAndRefreshRowAsync(package);
        await ViewPackageDetail(confirmed);
    }

    /// <summary>
    /// Confirms the package and refreshes its listing row for the new status
    /// (excluded when the operator's status filter no longer matches it),
    /// alerting about unpriced lines. Returns the confirmed package.
    /// </summary>
    private async Task<Package> ConfirmAndRefreshRowAsync(Package package)
    {
        // The service returns the confirmed package as a separate instance, and it replaces the
        // old row at the same index.
        var result = await _packageService.ConfirmAsync(package.Id, _session.UserId);

        var index = Packages.IndexOf(package);
        if (index >= 0)
        {
            Packages.RemoveAt(index);
            // Example: under a Draft filter, the confirmed row does not match. It is dropped, and
            // TotalCount and Skip each fall by one. A package not in the visible rows changes
            // nothing here.
            if (SelectedStatus?.Value is null || SelectedStatus.Value == result.Status)
            {
                Packages.Insert(index, result);
            }
            else
            {
                TotalCount--;
                Skip--;
            }
        }
        // The audit entry and the unpriced warning run whether or not the row was visible.
        await _auditLogger.LogAsync("package.confirmed", AuditCategory.Data,
            string.Format(CultureInfo.CurrentCulture, Loc.Get("Str_Audit_PackageConfirmed"), result.Name, result.Items.Count),
            "Package", result.Id);
        await WarnAboutUnpricedProductsAsync(result);
        return result;
    }

    /// <summary>
    /// Zero cost is legitimate (promos, samples, transport), so confirming is
    /// not blocked: afterwards the operator is told which products have no
    /// price to base on.
    /// </summary>
    private async Task WarnAboutUnpricedProductsAsync(Package confirmed)
    {
        var orgId = _session.OrganizationId;
        var baseCurrency = await _currencyRepo.GetBaseAsync(orgId);
        // Without a base currency no prices can be resolved, so no warning is shown.
        if (baseCurrency is null) return;
        // Each product is checked once, even when the package holds several lines of it.
        var ids = confirmed.Items.Select(i => i.ProductId).Distinct().ToList();
        var priced = await _priceResolver.ResolveManyAsync(orgId, ids, baseCurrency);
        var names = new List<string>();
        foreach (var id in ids)
        {
            // A product the resolver returns no cost for, or a cost of zero or less, counts as
            // unpriced. A product that can no longer be loaded is listed as "?".
            if (!priced.TryGetValue(id, out var cost) || cost <= 0m)
            {
                names.Add((await _productRepo.GetByIdAsync(id))?.Name ?? "?");
            }
        }
        if (names.Count == 0) return;
        await _dialogService.AlertAsync(
            Loc.Get("Str_Purchases_UnpricedTitle"),
            string.Format(CultureInfo.CurrentCulture, Loc.Get("Str_Purchases_UnpricedMessage"), string.Join(", ", names)),
            Loc.Get("Str_Common_Close"));
    }

    /// <summary>
    /// Opens the chosen package in the items editor with the lot codes of its
    /// already-charged items. A confirmed package can be reverted only while
    /// its lots are untouched.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task ViewPackageDetail(Package package)
    {
        // AllowConcurrentExecutions lets this command start again while an earlier run is still
        // awaiting.
        var orgId = _session.OrganizationId;
        var products = await PurchasableProductsAsync(orgId);
        var currencies = await _currencyRepo.GetAllAsync(orgId);
        var allCurrencies = await _currencyRepo.GetAllAsync(orgId, includeInactive: true);
        // Inactive concepts are loaded as well, unlike in EditPackage, so concepts that the
        // package's lines may reference after deactivation are still available.
        var concepts = await _conceptRepo.GetAllAsync(orgId, includeInactive: true);

        // Revert starts as allowed for any confirmed package with items. Any checked lot that has
        // moved since the package's own movement turns it off for the whole package.
        var canRevert = package.Items.Count > 0 && package.Status == PackageStatus.Confirmed;
        var lotCodesByItemId = new Dictionary<Guid, string>();
        foreach (var item in package.Items)
        {
            var origins = await _lotOriginRepo.GetByPackageItemAsync(item.Id);
            // Only the first origin of each item is used. An item with no origin gets no lot code
            // and is not checked for revert.
            var origin = origins.FirstOrDefault();
            if (origin is null) continue;
            var lot = await _lotRepo.GetByIdAsync(origin.LotId);
            if (lot is not null) lotCodesByItemId[item.Id] = lot.Code;
            // A package can be reverted only while its own movement is still
            // the lot's head: un-confirming a lot mutation would void work done.
            if (package.Status == PackageStatus.Confirmed)
            {
                var movements = await _lotMovementRepo.GetByLotAsync(origin.LotId);
                if (!PurchaseLotRules.IsUntouched(movements, package.Id)) canRevert = false;
            }
        }

        await OpenItemsEditorAsync(package, products, currencies, allCurrencies, concepts, lotCodesByItemId, canRevert);
    }

    /// <summary>
    /// Unknown status values show the localized not-available text instead of throwing.
    /// </summary>
    private string StatusLabel(PackageStatus status) => status switch
    {
        PackageStatus.Draft => Loc.Get("Str_Purchases_Draft"),
        PackageStatus.Confirmed => Loc.Get("Str_Purchases_Confirmed"),
        PackageStatus.Reverted => Loc.Get("Str_Purchases_Reverted"),
        _ => Loc.Get("Str_Common_NA")
    };

    /// <summary>
    /// Columns and rows of the listing exactly as displayed (current page),
    /// for the printable document.
    /// </summary>
    public (IReadOnlyList<string> Columns, IReadOnlyList<IReadOnlyList<string>> Rows) GetPrintableListing()
    {
        // The column order must match the cell order built for each row below.
        var columns = new[]
        {
            Loc.Get("Str_Products_Name"), Loc.Get("Str_Purchases_ColStatus"), Loc.Get("Str_Purchases_ColItems"),
            Loc.Get("Str_Purchases_ColDate"), Loc.Get("Str_Purchases_ColConfirmedAt"),
        };
        // Only the currently loaded rows are printed, not the whole filtered result. Dates use
        // fixed day-first patterns, and ConfirmedAt is converted to local time first, with a dash
        // when the package was never confirmed.
        var rows = Packages.Select(p => (IReadOnlyList<string>)new[]
        {
            p.Name,
            StatusLabel(p.Status),
            p.Items.Count.ToString(CultureInfo.CurrentCulture),
            p.PurchaseDate.ToString("dd/MM/yy", CultureInfo.CurrentCulture),
            p.ConfirmedAt is { } confirmedAt
                ? LocalDay.ToLocal(confirmedAt).ToString("dd/MM/yy HH:mm", CultureInfo.CurrentCulture)
                : "—",
        }).ToList();
        return (columns, rows);
    }

    [RelayCommand(CanExecute = nameof(HasReportsExport))]
    private void Print()
    {
        // The permission check is repeated because the command can run without CanExecute.
        if (!HasReportsExport) return;
        var (columns, rows) = GetPrintableListing();
        // The subtitle always starts with the print time, followed by whichever filters are set;
        // the status is added only when it is not All. The sort choice never appears, and parts
        // are joined with " · ".
        var filters = new List<string> { LocalDay.Now.ToString("dd/MM/yyyy HH:mm", CultureInfo.CurrentCulture) };
        if (!string.IsNullOrWhiteSpace(SearchText)) filters.Add(SearchText);
        if (SelectedStatus?.Value is not null) filters.Add(SelectedStatus.Label);
        if (FromDate is not null) filters.Add(FromDate.Value.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture));
        if (ToDate is not null) filters.Add(ToDate.Value.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture));
        var title = Loc.Get("Str_Purchases_Title");
        _printService.Print(ListingPrintDocumentBuilder.Build(title,
            string.Join(" · ", filters), columns, rows, false), title);
    }
}
