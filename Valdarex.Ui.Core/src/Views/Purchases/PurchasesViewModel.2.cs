using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdarex.Audit;
using Valdarex.Audit.Abstractions;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Catalog.Enums;
using Valdarex.Inventory;
using Valdarex.Inventory.Abstractions;
using Valdarex.Inventory.Entities;
using Valdarex.Purchasing;
using Valdarex.Purchasing.Abstractions;
using Valdarex.Purchasing.Entities;
using Valdarex.Purchasing.Enums;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Mvvm;
using Valdarex.Ui.Core.Controls;
using System.Linq;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Services.Printing;
using Valdarex.Ui.Core.Views.Common;

namespace Valdarex.Ui.Core.Views.Purchases;

/// <summary>ViewModel de la lista de paquetes comprados.
/// Listado paginado por status (todos los estatus, incluidos los revertidos)
/// y rango opcional sobre PurchaseDate. Crear un paquete pide nombre +
/// descripción + fecha vía dialog modal.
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
    private readonly ILocationRepository? _locationRepo;

    [ObservableProperty] private string _errorMessage = string.Empty;
    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private DateTime? _fromDate;
    [ObservableProperty] private DateTime? _toDate;
    [ObservableProperty] private PackageStatusOption? _selectedStatus;
    [ObservableProperty] private SortOption? _selectedSort;

    /// <summary>Setting per-user que recuerda al editor de paquetes el checkbox
    /// "Show currency breakdown" entre sesiones.</summary>
    public const string BreakdownSettingGroup = "user";
    public const string BreakdownSettingName = "purchases_currency_breakdown";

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
        IPrintService printService,
        Valdarex.Ui.Core.Localization.ILocalizationService loc,
        ILocationRepository? locationRepo = null) : base(50, loc)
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
    }

    public ObservableCollection<Package> Packages { get; } = [];
    public ObservableCollection<PackageStatusOption> StatusOptions { get; } = [];

    /// <summary>Ordenacion de la lista de paquetes: fecha de compra,
    /// nombre y fecha de confirmacion.</summary>
    public ObservableCollection<SortOption> SortOptions { get; } = [];

    /// <summary>Editor por vistas del paquete en edición
    /// —null mientras no se edita ninguno.</summary>
    public PackageItemsEditorViewModel? ItemsEditor { get; private set; }

    public bool IsEditingItems => ItemsEditor is not null;

    public override bool CanReloadAfterRemoteChanges =>
        base.CanReloadAfterRemoteChanges && !IsEditingItems;

    /// <summary>Init junto con el resto de la module home.
    /// El status inicial es Todos.</summary>
    public async Task InitializeAsync()
    {
        StatusOptions.Clear();
        StatusOptions.Add(new PackageStatusOption(null, Loc.Get("Str_Purchases_FilterAllStatuses")));
        StatusOptions.Add(new PackageStatusOption(PackageStatus.Draft, Loc.Get("Str_Purchases_Draft")));
        StatusOptions.Add(new PackageStatusOption(PackageStatus.Confirmed, Loc.Get("Str_Purchases_Confirmed")));
        StatusOptions.Add(new PackageStatusOption(PackageStatus.Reverted, Loc.Get("Str_Purchases_Reverted")));
        SelectedStatus = StatusOptions[0];

        SortOptions.Clear();
        SortChoices.AddBoth(SortOptions, Loc, "purchaseDate", "Str_Common_SortFieldDate", SortKind.Date);
        SortChoices.AddBoth(SortOptions, Loc, "name", "Str_Common_SortFieldName", SortKind.Text);
        SortChoices.AddBoth(SortOptions, Loc, "confirmedAt", "Str_Common_SortFieldConfirmed", SortKind.Date);
        SelectedSort = SortOptions[0];

        AutoReload(nameof(SearchText), nameof(FromDate), nameof(ToDate),
            nameof(SelectedStatus), nameof(SelectedSort));
        MarkInitialized();
        await ResetAndLoadAsync();
    }

    protected override async Task<(int Added, int Total)> LoadPageAsync(int skip, bool append)
    {
        var pageResult = await _packageRepo.GetPageAsync(
            _session.OrganizationId,
            skip,
            PageSize,
            SelectedStatus?.Value,
            SearchText,
            FromDate,
            // El rango del filtro: cierre = final del dia de ToDate
            // (inclusivo), no su medianoche, que excluia las compras del
            // mismo dia seleccionado.
            ToDate is null ? null : ToDate.Value.Date.AddDays(1).AddTicks(-1),
            SelectedSort?.Value,
            SelectedSort?.Descending ?? false);

        if (!append)
        {
            Packages.Clear();
        }

        foreach (var p in pageResult.Items)
        {
            Packages.Add(p);
        }
        return (pageResult.Items.Count, pageResult.TotalCount);
    }

    /// <summary>Compuertas de la pantalla contra los permisos de la sesion.
    /// </summary>
    public bool HasPurchasingCreate => _session.Can("purchasing.create");
    public bool HasPurchasingConfirm => _session.Can("purchasing.confirm");

    /// <summary>Exportar: la impresion del listado.</summary>
    public bool HasReportsExport => _session.Can("reports.export");

    [RelayCommand(CanExecute = nameof(HasPurchasingCreate))]
    private async Task AddPackage()
    {
        if (!HasPurchasingCreate) return;

        var draft = await _dialogService.ShowPackageDialogAsync(null);
        if (draft is null)
        {
            return;
        }

        var (cancelled, locationId) = await PurchaseDestination.AskAsync(
            _locationRepo, _settingsRepo, _dialogService, _session, Loc);
        if (cancelled || draft is null)
        {
            return;
        }

        // El paquete se crea YA con su nombre y la fecha tal como el
        // usuario la eligio —antes se persistia con fecha de hoy y luego
        // se corregia por separado, con lo que la factura nacia con la
        // fecha equivocada.
        var package = new Package
        {
            OrganizationId = _session.OrganizationId,
            Name = draft.Name,
            Description = draft.Description,
            PurchaseDate = draft.PurchaseDate,
            LocationId = locationId,
        };

        await _packageService.CreateAsync(package);

        Packages.Insert(0, package);
        TotalCount++;
        Skip++;

        // El editor de items se abre de inmediato.
        await EditPackage(package);
    }

    [RelayCommand(CanExecute = nameof(HasPurchasingCreate))]
    private async Task DuplicatePackage(Package package)
    {
        if (!HasPurchasingCreate) return;

        await DuplicateAndOpenAsync(package);
    }

    /// <summary>Duplica un paquete y abre el duplicado en el editor
    /// — lo comparten la ficha de paquetes y el editor de
    /// paquetes: volver a comprar lo mismo sin escribirlo todo.</summary>
    private async Task DuplicateAndOpenAsync(Package source)
    {
        if (!HasPurchasingCreate) return;

        var name = string.Format(System.Globalization.CultureInfo.CurrentCulture, Loc.Get("Str_Purchases_CopyName"), source.Name);
        var copy = await _packageService.DuplicateAsync(source.Id, name);

        if (SelectedStatus?.Value is null or PackageStatus.Draft)
        {
            Packages.Insert(0, copy);
            TotalCount++;
            Skip++;
        }

        await EditPackage(copy);
    }

    [RelayCommand(CanExecute = nameof(HasPurchasingCreate))]
    private async Task DeletePackage(Package package)
    {
        if (!HasPurchasingCreate) return;

        if (package.Status != PackageStatus.Draft)
        {
            return;
        }

        var confirmed = await _dialogService.ConfirmAsync(
            Loc.Get("Str_Nomenclators_ConfirmDeleteTitle"),
            Loc.Get("Str_Nomenclators_ConfirmDeleteMessage"),
            Loc.Get("Str_Common_Delete"),
            destructive: true);
        if (!confirmed)
        {
            return;
        }

        await _packageRepo.DeleteAsync(package.Id);

        Packages.Remove(package);
        TotalCount--;
        Skip--;

        await _auditLogger.LogAsync("package.deleted", AuditCategory.Data,
            string.Format(System.Globalization.CultureInfo.CurrentCulture, Loc.Get("Str_Audit_PackageDeleted"), package.Name),
            entityType: "Package", entityId: package.Id);
    }

    /// <summary>Abre el editor de items del paquete.</summary>
    [RelayCommand(CanExecute = nameof(HasPurchasingCreate))]
    private async Task EditPackage(Package package)
    {
        if (!HasPurchasingCreate) return;

        var orgId = _session.OrganizationId;
        var products = await _productRepo.GetAllAsync(orgId);
        var currencies = await _currencyRepo.GetAllAsync(orgId);
        var allCurrencies = await _currencyRepo.GetAllAsync(orgId, includeInactive: true);
        var concepts = await _conceptRepo.GetAllAsync(orgId);
        await OpenItemsEditorAsync(package, products, currencies, allCurrencies, concepts, null);
    }

    /// <summary>Guarda la preferencia del checkbox "Show currency breakdown"
    /// como Setting por-usuario.</summary>
    private Task SaveCurrencyBreakdownPreferenceAsync(bool show)
    {
        var setting = new Setting
        {
            OrganizationId = _session.OrganizationId,
            Group = BreakdownSettingGroup,
            Name = BreakdownSettingName,
            Scope = SettingScope.User,
            ScopeId = _session.UserId,
            Payload = show ? "true" : "false",
            UpdatedAt = DateTime.UtcNow,
        };
        return _settingsRepo.SaveAsync(setting);
    }

    private async Task OpenItemsEditorAsync(Package package, IReadOnlyList<Product> products, IReadOnlyList<Currency> currencies,
        IReadOnlyList<Currency>? allCurrencies, IReadOnlyList<PurchaseExpenseConcept>? concepts,
        IReadOnlyDictionary<Guid, string>? lotCodesByItemId, bool canRevert = false)
    {
        var orgId = _session.OrganizationId;
        var baseCurrency = currencies.FirstOrDefault(c => c.IsBase);

        // El editor pide la tasa "moneda -> base" como factor exacto: las
        // tasas congeladas del paquete mandan; solo si falta una se usa la
        // tasa vigente, y si tampoco hay, 1.
        var rateToBaseByCurrency = new Dictionary<Guid, decimal>();
        foreach (var c in currencies)
        {
            rateToBaseByCurrency[c.Id] = baseCurrency is null || c.Id == baseCurrency.Id
                ? 1m
                : PackageService.RateOf(package, c.Id)
                  ?? (await _exchangeRateRepo.GetCurrentAsync(orgId, c.Id, baseCurrency.Id))?.Rate
                  ?? 1m;
        }

        // El checkbox "Show currency breakdown" se recuerda por usuario
        // entre sesiones vía el repo de Settings.
        var breakdownSetting = await _settingsRepo.GetAsync(
            orgId, BreakdownSettingGroup, BreakdownSettingName, SettingScope.User, _session.UserId);
        var showBreakdown = string.Equals(breakdownSetting?.Payload, "true", StringComparison.OrdinalIgnoreCase);

        // Quick-create de productos desde Purchases, solo si el flujo de
        // nuevo producto lo permite.
        Func<NewProductPrefill, Task<Product?>>? createProduct = _newProductFlow.CanCreate
            ? prefill => _newProductFlow.CreateAsync(prefill)
            : null;

        // El selector de proveedor por item; crear uno nuevo en caliente
        // exige el permiso de creacion de compras.
        var suppliers = await _supplierRepo.GetAllAsync(orgId, includeInactive: true);
        Func<string, string?, Task<Supplier>>? createSupplier = HasPurchasingCreate
            ? CreateSupplierAsync
            : null;

        // Lugares de compra/transferencia (no inventar fuera de
        // la lista).
        var places = _locationRepo is null
            ? []
            : await _locationRepo.GetAllAsync(orgId);

        var editor = new PackageItemsEditorViewModel(
            _packageRepo,
            _packageService,
            _dialogService,
            Loc);
        editor.Initialize(package, products, currencies, code => _productRepo.GetByBarcodeAsync(orgId, code),
            (amount, fromId, toId) => ConvertAmountAsync(amount, fromId, toId, currencies),
            concepts, currencyId => Task.FromResult(rateToBaseByCurrency.GetValueOrDefault(currencyId, 1m)),
            createConcept: CreatePurchaseExpenseConceptAsync,
            // La feature "Presentaciones de compra": unidades ligadas a la
            // base del producto — en el editor de items como en
            // la ficha de producto.
            loadUnits: LoadPurchaseUnitsAsync,
            createUnit: CreatePurchaseUnitAsync,
            baseCurrencyCode: baseCurrency?.Code ?? string.Empty,
            rateToBaseByCurrency: rateToBaseByCurrency,
            lotCodesByItemId: lotCodesByItemId,
            canRevert: canRevert,
            revert: () => RevertPackageAsync(package),
            allCurrencies: allCurrencies,
            // Preferencia recordada entre sesiones: al togglear, persiste el
            // valor como Setting per-user.
            breakdownDefault: showBreakdown,
            onBreakdownChanged: show => SaveCurrencyBreakdownPreferenceAsync(show),
            createProduct: createProduct,
            confirm: HasPurchasingConfirm
                ? () => ConfirmFromEditorAsync(package) // confirma y abre el detalle con el resultado
                : null,                                     // sin el permiso no se ofrece confirmar
            suppliers: suppliers,
            createSupplier: createSupplier,
            // Editar compras exige creacion (mismo permiso que su alta).
            canEdit: HasPurchasingCreate,
            // Duplicar: la misma compra de nuevo, sin reescribirla entera.
            duplicate: HasPurchasingCreate
                ? () => DuplicateAndOpenAsync(package)
                : null,
            // Editar el precio de venta de un producto de la compra.
            adjustPrice: _newProductFlow.CanAdjustPrice
                ? (id, name) => _newProductFlow.AdjustPriceAsync(id, name)
                : null,
            places: places,
            changeDestination: locationId =>
                ChangeDestinationAsync(package, locationId, places),
            // Revertir desde dentro del editor: solo compras confirmadas.
            package.Status == PackageStatus.Confirmed && canRevert);

        editor.Closed += () => CloseItemsEditorAsync(package);
        ItemsEditor = editor;
        OnPropertyChanged(nameof(ItemsEditor));
        OnPropertyChanged(nameof(IsEditingItems));
    }

    /// <summary>Cambia el lugar del paquete y lo deja anotado en la
    /// auditoria.</summary>
    private async Task ChangeDestinationAsync(Package package, Guid locationId,
        IReadOnlyList<Location> places)
    {
        await _packageService.SetDestinationAsync(package.Id, locationId, _session.UserId,
            Loc.Get("Str_Purchases_DestinationMoveNote"));
        await _auditLogger.LogAsync(
            "package.destination_changed", AuditCategory.Data,
            string.Format(System.Globalization.CultureInfo.CurrentCulture, Loc.Get("Str_Audit_PackageDestinationChanged"),
                package.Name,
                places.FirstOrDefault(p => p.Id == locationId)?.Name ?? string.Empty),
            entityType: "Package", entityId: package.Id);
    }

    /// <summary>Crea un nuevo concepto de gasto.</summary>
    private async Task<PurchaseExpenseConcept> CreatePurchaseExpenseConceptAsync(string name)
    {
        var concept = new PurchaseExpenseConcept
        {
            OrganizationId = _session.OrganizationId,
            Name = name,
        };
        await _conceptRepo.SaveAsync(concept);
        return concept;
    }

    /// <summary>Crea un proveedor nuevo desde el selector del editor y lo
    /// deja anotado en la auditoria.</summary>
    private async Task<Supplier> CreateSupplierAsync(string name, string? description)
    {
        var supplier = new Supplier
        {
            OrganizationId = _session.OrganizationId,
            Name = name,
            Description = description,
        };
        await _supplierRepo.SaveAsync(supplier);
        await _auditLogger.LogAsync("supplier.created", AuditCategory.Data,
            string.Format(System.Globalization.CultureInfo.CurrentCulture, Loc.Get("Str_Audit_NomenclatorCreated"), Loc.Get("Str_Nav_Suppliers"), supplier.Name),
            entityType: "Supplier", entityId: supplier.Id);
        return supplier;
    }

    /// <summary>La feature "Presentaciones de compra":
    /// lista las unidades ligadas a la unidad base del producto.</summary>
    private async Task<IReadOnlyList<Valdarex.Catalog.Entities.UnitOfMeasure>> LoadPurchaseUnitsAsync(Product product)
    {
        if (product.UnitOfMeasureId is null)
        {
            return [];
        }

        var all = await _unitOfMeasureRepo.GetAllAsync(_session.OrganizationId);
        return all.Where(u => u.BaseUnitId == product.UnitOfMeasureId).ToList();
    }

    private async Task<Valdarex.Catalog.Entities.UnitOfMeasure> CreatePurchaseUnitAsync(Product product,
        Valdarex.Ui.Core.Views.Common.UnitOfMeasureDraft draft)
    {
        var unit = new Valdarex.Catalog.Entities.UnitOfMeasure
        {
            OrganizationId = _session.OrganizationId,
            Name = draft.Name,
            Abbreviation = draft.Abbreviation,
            BaseUnitId = product.UnitOfMeasureId,
            Factor = draft.Factor,
            AllowsDecimals = draft.AllowsDecimals,
        };
        await _unitOfMeasureRepo.SaveAsync(unit);
        return unit;
    }

    /// <summary>Revierte el paquete confirmado: movimientos de
    /// reversión + estado Reverted + detalle del resultado de negocio
    /// (Req 2.0 h) que el editor muestra por pantalla.</summary>
    private async Task<string> RevertPackageAsync(Package package)
    {
        var reversals = await _packageService.RevertAsync(package.Id, _session.UserId,
            Loc.Get("Str_Purchases_RevertMovementNote"));

        await _auditLogger.LogAsync(
            "package.reverted", AuditCategory.Data,
            string.Format(System.Globalization.CultureInfo.CurrentCulture, Loc.Get("Str_Audit_PackageReverted"), package.Name),
            entityType: "Package", entityId: package.Id);

        var parts = new List<string>();
        foreach (var movement in reversals)
        {
            var lot = await _lotRepo.GetByIdAsync(movement.LotId);
            parts.Add($"{lot?.Code ?? movement.LotId.ToString()} (" +
                      $"{CatalogTextFormat.Quantity(movement.Quantity, System.Globalization.CultureInfo.CurrentCulture)})");
        }
        return string.Join(" · ", parts);
    }

    private async Task CloseItemsEditorAsync(Package package)
    {
        ItemsEditor = null;
        OnPropertyChanged(nameof(ItemsEditor));
        OnPropertyChanged(nameof(IsEditingItems));

        // El editor ya persistió los items: recargar la fila de la lista
        // desde la base, sin mutar la instancia en memoria.
        var fresh = await _packageRepo.GetByIdAsync(package.Id);
        if (fresh is null)
        {
            return;
        }

        var index = Packages.IndexOf(package);
        if (index < 0)
        {
            return;
        }

        Packages.RemoveAt(index);
        Packages.Insert(index, fresh);
    }

    /// <summary>Pasa un monto de una moneda a otra a través de la moneda
    /// base con las tasas vigentes (Req 2.0 a) — usa tasa 1 si falta
    /// alguna.</summary>
    private async Task<decimal> ConvertAmountAsync(decimal amount, Guid fromCurrencyId, Guid toCurrencyId, IReadOnlyList<Currency> currencies)
    {
        if (fromCurrencyId == toCurrencyId)
        {
            return amount;
        }

        var baseCurrency = currencies.FirstOrDefault(c => c.IsBase);
        if (baseCurrency is null)
        {
            return amount;
        }

        decimal baseAmount;
        if (fromCurrencyId == baseCurrency.Id)
        {
            baseAmount = amount;
        }
        else
        {
            var fromRate = await _exchangeRateRepo.GetCurrentAsync(_session.OrganizationId, fromCurrencyId, baseCurrency.Id);
            baseAmount = amount * (fromRate?.Rate ?? 1m);
        }

        if (toCurrencyId == baseCurrency.Id)
        {
            return baseAmount;
        }

        var toRate = await _exchangeRateRepo.GetCurrentAsync(_session.OrganizationId, toCurrencyId, baseCurrency.Id);
        return baseAmount / (toRate?.Rate ?? 1m);
    }

    [RelayCommand(CanExecute = nameof(HasPurchasingConfirm))]
    private async Task ConfirmPackage(Package package)
    {
        if (!HasPurchasingConfirm) return;

        if (package.Items.Count == 0)
        {
            ErrorMessage = Loc.Get("Str_Purchases_EmptyPackageError");
            return;
        }

        var confirm = await _dialogService.ConfirmAsync(
            Loc.Get("Str_Purchases_ConfirmTitle"),
            Loc.Get("Str_Purchases_ConfirmMessage"),
            Loc.Get("Str_Common_Confirm"));
        if (!confirm)
        {
            return;
        }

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

    /// <summary>Confirma desde dentro del editor: tras confirmar, el
    /// editor se vuelve a abrir para mostrar el resultado del inventario
    /// (lotes generados / ajustados).</summary>
    private async Task ConfirmFromEditorAsync(Package package)
    {
        var confirmed = await ConfirmAndRefreshRowAsync(package);
        await ViewPackageDetail(confirmed);
    }

    /// <summary>Confirma el paquete, actualiza su fila en la lista y avisa
    /// de los productos que quedaron sin precio de venta (Req 2.0 a).</summary>
    private async Task<Package> ConfirmAndRefreshRowAsync(Package package)
    {
        var confirmed = await _packageService.ConfirmAsync(package.Id, _session.UserId);

        var index = Packages.IndexOf(package);
        if (index >= 0)
        {
            Packages.RemoveAt(index);
            if (SelectedStatus?.Value is { } status && status != confirmed.Status)
            {
                TotalCount--;
                Skip--;
            }
            else
            {
                Packages.Insert(index, confirmed);
            }
        }

        await _auditLogger.LogAsync(
            "package.confirmed", AuditCategory.Data,
            string.Format(System.Globalization.CultureInfo.CurrentCulture, Loc.Get("Str_Audit_PackageConfirmed"), confirmed.Name, confirmed.Items.Count),
            entityType: "Package", entityId: confirmed.Id);

        await WarnAboutUnpricedProductsAsync(confirmed);
        return confirmed;
    }

    private async Task WarnAboutUnpricedProductsAsync(Package confirmed)
    {
        var orgId = _session.OrganizationId;
        var baseCurrency = await _currencyRepo.GetBaseAsync(orgId);
        if (baseCurrency is null)
        {
            return;
        }

        var ids = confirmed.Items.Select(i => i.ProductId).Distinct().ToList();
        var priced = await _priceResolver.ResolveManyAsync(orgId, ids, baseCurrency);

        var unpriced = new List<string>();
        foreach (var id in ids)
        {
            if (!priced.TryGetValue(id, out var price) || price <= 0)
            {
                var product = await _productRepo.GetByIdAsync(id);
                unpriced.Add(product?.Name ?? "?");
            }
        }

        if (unpriced.Count == 0)
        {
            return;
        }

        await _dialogService.AlertAsync(
            Loc.Get("Str_Purchases_UnpricedTitle"),
            string.Format(System.Globalization.CultureInfo.CurrentCulture, Loc.Get("Str_Purchases_UnpricedMessage"), string.Join(", ", unpriced)),
            Loc.Get("Str_Common_Close"));
    }

    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task ViewPackageDetail(Package package)
    {
        // Detalle compartido: la misma vista de items que el alta, con
        // los codigos de lote de cada item.
        var orgId = _session.OrganizationId;
        var products = await _productRepo.GetAllAsync(orgId);
        var currencies = await _currencyRepo.GetAllAsync(orgId);
        var allCurrencies = await _currencyRepo.GetAllAsync(orgId, includeInactive: true);
        var concepts = await _conceptRepo.GetAllAsync(orgId, includeInactive: true);

        var lotCodesByItemId = new Dictionary<Guid, string>();
        var canRevert = package.Items.Count > 0 && package.Status == PackageStatus.Confirmed;
        foreach (var item in package.Items)
        {
            var origins = await _lotOriginRepo.GetByPackageItemAsync(item.Id);
            var origin = origins.FirstOrDefault();
            if (origin is not null)
            {
                var lot = await _lotRepo.GetByIdAsync(origin.LotId);
                if (lot is not null)
                {
                    lotCodesByItemId[item.Id] = lot.Code;
                }

                // Revertir solo si no hubo movimientos posteriores.
                if (package.Status == PackageStatus.Confirmed)
                {
                    var movements = await _lotMovementRepo.GetByLotAsync(origin.LotId);
                    if (!PurchaseLotRules.IsUntouched(movements, package.Id))
                    {
                        canRevert = false;
                    }
                }
            }
        }

        await OpenItemsEditorAsync(package, products, currencies, allCurrencies, concepts, lotCodesByItemId,
            canRevert: canRevert);
    }

    private string StatusLabel(PackageStatus status) => Loc.Get(status switch
    {
        PackageStatus.Draft => "Str_Purchases_Draft",
        PackageStatus.Confirmed => "Str_Purchases_Confirmed",
        PackageStatus.Reverted => "Str_Purchases_Reverted",
        _ => "Str_Common_NA",
    });

    /// <summary>Cabecera + filas de las compras visibles en la lista.</summary>
    public (IReadOnlyList<string> Headers, IReadOnlyList<IReadOnlyList<string>> Rows)
        GetPrintableListing()
    {
        var headers = new[]
        {
            Loc.Get("Str_Products_Name"),
            Loc.Get("Str_Purchases_ColStatus"),
            Loc.Get("Str_Purchases_ColItems"),
            Loc.Get("Str_Purchases_ColDate"),
            Loc.Get("Str_Purchases_ColConfirmedAt"),
        };
        var rows = Packages.Select(p => (IReadOnlyList<string>)new[]
        {
            p.Name,
            StatusLabel(p.Status),
            p.Items.Count.ToString(System.Globalization.CultureInfo.CurrentCulture),
            p.PurchaseDate.ToString("dd/MM/yy", System.Globalization.CultureInfo.CurrentCulture),
            p.ConfirmedAt?.ToString("dd/MM/yy HH:mm", System.Globalization.CultureInfo.CurrentCulture) ?? "—",
        }).ToList();
        return (headers, rows);
    }

    [RelayCommand(CanExecute = nameof(HasReportsExport))]
    private void Print()
    {
        if (!HasReportsExport) return;
        var (headers, rows) = GetPrintableListing();

        var filters = new List<string> { LocalDay.Now.ToString("dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.CurrentCulture) };
        if (!string.IsNullOrWhiteSpace(SearchText))
            filters.Add(SearchText);
        if (SelectedStatus?.Value is not null)
            filters.Add(SelectedStatus.Label);
        if (FromDate is not null)
            filters.Add(FromDate.Value.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.CurrentCulture));
        if (ToDate is not null)
            filters.Add(ToDate.Value.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.CurrentCulture));
        var title = Loc.Get("Str_Purchases_Title");
        _printService.Print(ListingPrintDocumentBuilder.Build(title, string.Join(" · ", filters), headers, rows), title);
    }
}
