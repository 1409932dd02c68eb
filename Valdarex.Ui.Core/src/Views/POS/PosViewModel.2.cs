using System.Collections.ObjectModel;
using System.Windows.Input;
using Valdarex.Audit;
using Valdarex.Audit.Abstractions;
using Valdarex.Catalog;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Catalog.Enums;
using Valdarex.Ui.Core.Controls;
using Valdarex.Ui.Core.Views.Orders;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Infrastructure.Sync;
using Valdarex.Ui.Core.Views.Products;
using Valdarex.Inventory;
using Valdarex.Inventory.Abstractions;
using Valdarex.Licensing.Abstractions;
using Valdarex.POS;
using Valdarex.POS.Abstractions;
using Valdarex.POS.Entities;
using Valdarex.POS.Enums;
using Valdarex.Inventory.Entities;
using Valdarex.Ui.Core.Formatting;
using Microsoft.Extensions.Logging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Valdarex.Ui.Core.Views.POS;

public partial class PosViewModel : ObservableObject, IRemoteChangesAware
{
    #region Remote-changes awareness

    private static readonly string[] GridEntityTypes =
        { "Product", "ProductImage", "ProductPrice", "LotMovement", "Lot", "Category" };

    public bool CanReloadAfterRemoteChanges => !IsArranging && !IsProcessing;

    /// <summary>Whether a sync touched what the grid shows. While rearranging or while a
    /// sale/payment is in flight the grid is only marked out of date; leaving arrange mode reloads it.</summary>
    public bool WantsReloadAfter(SyncCycleResult result)
    {
        var relevant = result.AppliedEntityTypes is null
            || GridEntityTypes.Any(result.AppliedEntityTypes.Contains);

        if (relevant && !CanReloadAfterRemoteChanges)
            _gridStale = true;

        return relevant;
    }

    /// <summary>Reloads the grid after a sync applied changes to it.</summary>
    public async Task ReloadAfterRemoteChangesAsync()
    {
        _gridStale = false;
        await LoadProductsAsync();
    }
    #endregion

    #region Dependencies
    private readonly IProductRepository _products;
    private readonly ICategoryRepository _categories;
    private readonly ICurrencyRepository _currencyRepository;
    private readonly IExchangeRateRepository _rates;
    private readonly ICatalogPriceResolver _priceResolver;
    private readonly ILotMovementRepository _movements;
    private readonly ISaleService _saleService;
    private readonly ISaleRepository _saleRepository;
    private readonly IFeatureService _features;
    private readonly IAuditLogger _audit;
    private readonly ICurrentRegister _register;
    private readonly IPaymentAccountRepository _paymentAccounts;
    private readonly IDialogService _dialogs;
    private readonly ICartService _cart;
    private readonly IPendingPaymentsMonitor _pendingPayments;
    private readonly IProductImageRepository _imageRepository;
    private readonly IProductImageCache _imageCache;
    private readonly ISettingsRepository _settings;
    private readonly IProductGridArranger _arranger;
    private readonly ISessionService _session;
    private readonly ILocalizationService _loc;
    private readonly ILogger<PosViewModel> _logger;
    /// <summary>Locations, fetched with a simple list (never with a join).</summary>
    private readonly ILocationRepository? _locations;
    private readonly IShiftService? _shiftService;
    private readonly ITransferLauncher? _transfers;
    private readonly StockWriteOffService? _writeOffs;
    private readonly AdjustPriceDialogViewModel? _adjustDialog;
    #endregion

    private Guid? _cupCurrencyId;
    private Currency? _baseCurrency;
    private string _cupCode;
    private List<Currency> _currencies;
    private OutOfStockMode _outOfStockMode;
    private bool _freeLinesEnabled;
    private bool _editLinesEnabled;
    private bool _useOrders = true;
    private bool _useCustomers = true;
    private bool _shiftChecked;
    private Guid? _selectedCategoryId;
    private Guid? _hereLocationId;

    public PosViewModel(
        IProductRepository productRepo,
        ICategoryRepository categoryRepo,
        ICurrencyRepository currencyRepo,
        IExchangeRateRepository exchangeRateRepo,
        ICatalogPriceResolver priceResolver,
        ILotMovementRepository movementRepo,
        ISaleService saleService,
        ISaleRepository saleRepo,
        IFeatureService featureService,
        IAuditLogger auditLogger,
        ICurrentRegister currentRegister,
        IPaymentAccountRepository paymentAccountRepo,
        IDialogService dialogService,
        ICartService cartService,
        IPendingPaymentsMonitor pendingPayments,
        IProductImageRepository productImageRepo,
        IProductImageCache imageCache,
        ISettingsRepository settingsRepo,
        IProductGridArranger arranger,
        ISessionService session,
        ILocalizationService loc,
        ILogger<PosViewModel> logger,
        ILocationRepository? locationRepo = null,
        IShiftService? shiftService = null,
        ITransferLauncher? transfers = null,
        StockWriteOffService? writeOffs = null,
        AdjustPriceDialogViewModel? adjustDialog = null)
    {
        _products = productRepo;
        _categories = categoryRepo;
        _currencyRepository = currencyRepo;
        _rates = exchangeRateRepo;
        _priceResolver = priceResolver;
        _movements = movementRepo;
        _saleService = saleService;
        _saleRepository = saleRepo;
        _features = featureService;
        _audit = auditLogger;
        _register = currentRegister;
        _paymentAccounts = paymentAccountRepo;
        _dialogs = dialogService;
        _cart = cartService;
        _pendingPayments = pendingPayments;
        _imageRepository = productImageRepo;
        _imageCache = imageCache;
        _settings = settingsRepo;
        _arranger = arranger;
        _session = session;
        _loc = loc;
        _logger = logger;
        _locations = locationRepo;
        _shiftService = shiftService;
        _transfers = transfers;
        _writeOffs = writeOffs;
        _adjustDialog = adjustDialog;

        _cupCode = "CUP";
        _currencies ??= new();
        _outOfStockMode = OutOfStockMode.Hidden;

        Products    = new();
        Categories  = new();
        Cart        = cartService.Items;
        _loadGate   = new(1, 1);
    }

    // ── Observable properties ─────────────────────────────────────────────

    [ObservableProperty] private string _searchText   = string.Empty;
    [ObservableProperty] private bool   _isProcessing;
    [ObservableProperty] private string _statusMessage = string.Empty;
    [ObservableProperty] private bool   _statusIsError;
    [ObservableProperty] private bool   _hasActiveShift;

    partial void OnSearchTextChanged(string value)
    {
        RefreshArrangeAvailability();
        LoadProductsAsync();
    }

    partial void OnStatusMessageChanged(string value)
    {
        OnPropertyChanged(nameof(HasStatusMessage));
    }

    partial void OnHasActiveShiftChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowNoShiftNotice));
        OnPropertyChanged(nameof(NoShiftNotice));
        OnPropertyChanged(nameof(CheckoutDisabledReason));
        CheckoutCommand.NotifyCanExecuteChanged();
    }

    partial void OnIsArrangingChanged(bool value)
    {
        if (!value && _gridStale && !IsProcessing)
            ReloadAfterRemoteChangesAsync();
    }

    // ── Options and shift ─────────────────────────────────────────────────

    private bool OrdersActive => OrdersSwitch.Effective(_features.IsEnabled("orders"), _useCustomers, _useOrders);

    public bool CanAddFreeLine => _freeLinesEnabled && _session.Can("sales.add_free_line");

    public bool CanEditLine => _editLinesEnabled && _session.Can("sales.edit_line");

    public bool HasStatusMessage => StatusMessage.Length > 0;

    public bool ShowNoShiftNotice => _shiftChecked && !HasActiveShift;

    public bool CanOpenShiftHere => _session.Can("shifts.open") && _shiftService is not null;

    public string NoShiftNotice => _loc.Get(CanOpenShiftHere ? "Str_POS_NoShiftTitle" : "Str_POS_NoShiftAskSomeone");

    public string CheckoutDisabledReason => ShowNoShiftNotice
        ? _loc.Get("Str_POS_CheckoutNoShift")
        : string.Empty;

    private async Task RefreshShiftAsync()
    {
        _activeShift = await _register.GetOpenShiftAsync(_session.OrganizationId);
        _shiftChecked = true;
        HasActiveShift = _activeShift is not null;
        OnPropertyChanged(nameof(ShowNoShiftNotice));
        OnPropertyChanged(nameof(NoShiftNotice));
        OnPropertyChanged(nameof(CheckoutDisabledReason));
        CheckoutCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand(CanExecute = nameof(CanOpenShiftHere))]
    private async Task OpenShift()
    {
        if (_shiftService is null || !_session.Can("shifts.open")) return;

        var outcome = await new ShiftOpeningFlow(_currencyRepository, _register, _dialogs, _shiftService, _session, _loc).RunAsync();
        if (outcome.Opened)
        {
            await RefreshShiftAsync();
            StatusMessage = string.Empty;
            StatusIsError = false;
        }
        else if (outcome.Error.Length > 0)
        {
            StatusMessage = outcome.Error;
            StatusIsError = true;
        }
    }

    // ── Collections ────────────────────────────────────────────────────────

    public ObservableCollection<PosProductRow>  Products   { get; }
    public ObservableCollection<Category>       Categories { get; }
    public ObservableCollection<CartItem>       Cart       { get; }

    /// <summary>The order awaiting edits, or <see langword="null"/> when the cart is rung up fresh.</summary>
    public CartTarget? Target => _cart.Target;

    /// <summary>Drives the editing banner, the pay box and the blocked actions.</summary>
    public bool IsEditingOrder => Target is not null;

    /// <summary>Taking an open order stays in Orders when that module is switched off.</summary>
    public bool CanTakeOrders => !IsEditingOrder && OrdersActive && _session.Can("sales.create");

    public string EditingBanner
    {
        get
        {
            var t = Target;
            if (t is null) return string.Empty;
            return string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                _loc.Get("Str_POS_EditingOrder"),
                t.Sequence, t.CustomerName,
                (t.DueDate ?? DateTime.MinValue).ToString("d", System.Globalization.CultureInfo.CurrentCulture) is { Length: > 0 } d && t.DueDate is not null
                    ? d
                    : _loc.Get("Str_POS_NoDueDate"));
        }
    }

    // ── Cart computed ─────────────────────────────────────────────────────

    public decimal CartTotal => Cart.Sum(i => i.Subtotal);
    public decimal CartCount => Cart.Sum(i => i.Quantity);
    public string CartCountText => CatalogTextFormat.Quantity(CartCount, System.Globalization.CultureInfo.CurrentCulture);
    public bool HasItems => Cart.Count > 0;
    public string CartTotalFormatted => $"{CartTotal:N2} {_cupCode}";

    public string CheckoutButtonText => HasItems
        ? string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            _loc.Get("Str_POS_CheckoutWithTotal"), CartTotalFormatted)
        : _loc.Get("Str_POS_Checkout");

    public async Task InitializeAsync()
    {
        var orgId = _session.OrganizationId;
        var cats = await _categories.GetAllAsync(orgId);
        Categories.Clear();
        foreach (var c in cats) Categories.Add(c);

        var currs = await _currencyRepository.GetAllAsync(orgId);
        _currencies = currs.ToList();
        var cup = _currencies.FirstOrDefault(c => c.IsBase);
        _baseCurrency = cup;
        _cupCurrencyId = cup?.Id;
        _cupCode = cup?.Code ?? "CUP";

        var modeSetting = await _settings.GetAsync(orgId, "app", "pos_out_of_stock");
        _outOfStockMode = PosStockPolicy.Parse(modeSetting?.Payload);

        var freeLinesSetting = await _settings.GetAsync(orgId, "app", "pos_free_lines");
        var editLinesSetting = await _settings.GetAsync(orgId, "app", "pos_edit_lines");
        _freeLinesEnabled = PosLineOptions.Parse(freeLinesSetting?.Payload);
        _editLinesEnabled = PosLineOptions.Parse(editLinesSetting?.Payload);

        var ordersSetting   = await _settings.GetAsync(orgId, "app", "use_orders");
        var customersSetting = await _settings.GetAsync(orgId, "app", "use_customers");
        _useOrders    = PosLineOptions.ParseUseOrders(ordersSetting?.Payload);
        _useCustomers = PosLineOptions.ParseUseCustomers(customersSetting?.Payload);
        OnPropertyChanged(nameof(CanTakeOrders));
        SaveAsOrderCommand.NotifyCanExecuteChanged();
        GiveAwayCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanAddFreeLine));
        OnPropertyChanged(nameof(CanEditLine));
        AddFreeLineCommand.NotifyCanExecuteChanged();
        EditLineCommand.NotifyCanExecuteChanged();

        await LoadProductsAsync();
        await RefreshShiftAsync();
        NotifyCartChanged();
    }

    private readonly SemaphoreSlim _loadGate;

    private async Task LoadProductsAsync()
    {
        await _loadGate.WaitAsync();
        try
        {
            var raw = await _products.SearchAsync(_session.OrganizationId, SearchText, _selectedCategoryId, true);
            await PopulateProductRowsAsync(raw);
        }
        finally
        {
            _loadGate.Release();
        }
    }

    [RelayCommand]
    private void SelectCategory(Category? category)
    {
        _selectedCategoryId = category?.Id;
        RefreshArrangeAvailability();
        LoadProductsAsync(); // press-and-forget
    }

    /// <summary>
    /// Tail of <see cref="LoadProductsAsync"/>: turns a sellable product list into rows,
    /// in their saved order.
    /// </summary>
    /// <remarks>
    /// The caller must hold <c>_loadGate</c>; otherwise a second reload could clear
    /// <see cref="Products"/> while this one is filling it.
    /// </remarks>
    private async Task PopulateProductRowsAsync(IReadOnlyList<Product> results)
    {
        var orgId = _session.OrganizationId;
        var ids = results.Select(p => p.Id).ToList();

        // which places there are, and what sits in each, right now
        // — so that an out of stock item says where it is kept
        var places = _locations is null
            ? new List<Location>()
            : (await _locations.GetAllAsync(orgId)).Where(l => l.Active).ToList();

        var otherStocks = new List<(Guid Id, string Name, IReadOnlyDictionary<Guid, decimal> Stocks)>();
        var canBring = _transfers is not null && _session.Can("inventory.transfer");

        IReadOnlyDictionary<Guid, decimal> stocks;
        if (places.Count > 1)
        {
            // a register is in the branch where it is standing
            var register = await _register.GetAsync(orgId);
            var hereId = register is { LocationId: var rLoc } && rLoc != Guid.Empty
                ? rLoc
                : DefaultLocation.IdFor(orgId);

            _hereLocationId = hereId;
            stocks = await _movements.SumQuantityByProductsInLocationAsync(orgId, ids, hereId);

            foreach (var place in places.Where(l => l.Id != hereId))
            {
                otherStocks.Add((
                    place.Id,
                    place.Name,
                    await _movements.SumQuantityByProductsInLocationAsync(orgId, ids, place.Id)));
            }
        }
        else
        {
            // a single place: the stock is the total over all movements
            stocks = await _movements.SumQuantityByProductsAsync(orgId, ids);
        }

        await PrimeImagesAsync(orgId, ids);

        Products.Clear();
        foreach (var p in results)
        {
            var stock = p.TracksStock
                ? stocks.GetValueOrDefault(p.Id, 0m)
                : (decimal?)null;

            if (!PosStockPolicy.IsVisible(stock, _outOfStockMode)) continue;

            var price     = await GetUnitPriceAsync(p.Id);
            var isOut     = PosStockPolicy.IsOutOfStock(stock);

            // only on a zero it reads "there are X, in place Y"
            var canSell  = PosStockPolicy.IsSellable(stock, _outOfStockMode);
            var note     = (string?)null;
            Guid? bring  = null;
            if (isOut && otherStocks.Count > 0)
            {
                var elsewhere = otherStocks
                    .Where(o => o.Stocks.GetValueOrDefault(p.Id, 0m) > 0)
                    .Select(o => string.Format(
                        System.Globalization.CultureInfo.CurrentCulture,
                        _loc.Get("Str_POS_InOtherLocation"),
                        CatalogTextFormat.Quantity(o.Stocks[p.Id], System.Globalization.CultureInfo.CurrentCulture), o.Name))
                    .ToList();

                if (elsewhere.Count > 0)
                    note = $"{string.Join(", ", elsewhere)} {_loc.Get("Str_POS_AsOfLastSync")}";

                if (canBring && elsewhere.Count > 0)
                    bring = otherStocks
                        .Where(o => o.Stocks.GetValueOrDefault(p.Id, 0m) > 0)
                        .MaxBy(o => o.Stocks[p.Id])
                        .Id;
            }

            Products.Add(new PosProductRow(p, price, stock, _cupCode, p.IsPinned,
                _imageCache.Find(p.Id), isOut, canSell, note, bring));
        }
    }
    /// <summary>
    /// Loads the missing thumbnails of the given products into the image cache,
    /// also for those without a picture (<see cref="IProductImageCache.MissingFrom"/>).
    /// </summary>
    private async Task PrimeImagesAsync(Guid organizationId, IReadOnlyList<Guid> productIds)
    {
        var missing = _imageCache.MissingFrom(productIds);
        if (missing.Count == 0) return;

        _imageCache.Prime(await _imageRepository.GetThumbnailsAsync(organizationId, missing));

        // What came back as nothing is remembered: on the next refresh the thumbnail
        // is not asked for again.
        _imageCache.MarkAbsent(missing);
    }

    [RelayCommand]
    private void Bring(PosProductRow? row)
    {
        if (IsArranging || row?.BringFromLocationId is not { } from || _transfers is null) return;

        _transfers.Open(new TransferRequest(
            row.Product.Id,
            from,
            _hereLocationId));
    }

    [RelayCommand]
    private void AddToCart(PosProductRow row)
    {
        if (IsArranging) return;

        if (!row.CanSell)
        {
            StatusMessage = string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                _loc.Get("Str_POS_OutOfStockBlocked"),
                row.Product.Name);
            StatusIsError = true;
            return;
        }

        var existing = Cart.FirstOrDefault(i => i.Product?.Id == row.Product.Id);

        // With negative sales allowed the stock is indicative and nothing is capped.
        if (IsAtStockCap(row.Stock, existing?.Quantity ?? 0m))
        {
            ReportStockCap(row.Product.Name, row.Stock);
            return;
        }

        if (existing is not null)
        {
            existing.Quantity++;
        }
        else
        {
            // The product is recorded on the line: that is what lets the shortage be warned about.
            Cart.Add(Track(new CartItem(row.Product, row.Price, row.Stock, _cupCode)));
        }
        NotifyCartChanged();
    }

    [RelayCommand(CanExecute = nameof(CanAddFreeLine))]
    private async Task AddFreeLine()
    {
        var draft = await _dialogs.ShowCartLineDialogAsync(null, _cupCode);
        if (draft is null) return;

        Cart.Add(Track(new CartItem(draft.Description, draft.Quantity, draft.UnitPrice, _cupCode)));
        NotifyCartChanged();
    }

    [RelayCommand(CanExecute = nameof(CanEditLine))]
    private async Task EditLine(CartItem item)
    {
        var draft = await _dialogs.ShowCartLineDialogAsync(item, _cupCode);
        if (draft is null) return;

        item.Description = draft.Description;
        item.Quantity    = draft.Quantity;
        item.UnitPrice   = draft.UnitPrice;
        NotifyCartChanged();
    }

    private CartItem Track(CartItem item)
    {
        item.ShortageNoteFormat = _loc.Get("Str_POS_LineShortStock");
        return item;
    }

    private async Task<decimal> GetUnitPriceAsync(Guid productId)
    {
        if (_baseCurrency is null) return 0m;
        return await _priceResolver.ResolveAsync(_session.OrganizationId, productId, _baseCurrency);
    }

    [RelayCommand]
    private void IncreaseQuantity(CartItem item)
    {
        // The same cap as adding: above the remaining stock, only on request.
        if (IsAtStockCap(item.AvailableStock, item.Quantity))
        {
            ReportStockCap(item.Description!, item.AvailableStock);
            return;
        }

        item.Quantity++;
        NotifyCartChanged();
    }

    /// <summary>Whether the count cannot take more of the product under the current policy.</summary>
    private bool IsAtStockCap(decimal? stock, decimal alreadyInCart) =>
        PosStockPolicy.RemainingSellable(stock, _outOfStockMode, alreadyInCart) is 0m;

    private void ReportStockCap(string name, decimal? stock)
    {
        StatusMessage = string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            _loc.Get("Str_POS_StockCapReached"),
            name,
            CatalogTextFormat.Quantity(stock ?? 0m, System.Globalization.CultureInfo.CurrentCulture));
        StatusIsError = true;
    }

    [RelayCommand]
    private void SetQuantity(QuantityChange? change)
    {
        // Several controls respond at once: the grid widget is shared, the count is not.
        if (change?.Target is not CartItem item || !Cart.Contains(item) || change.Quantity == item.Quantity)
            return;

        if (change.Quantity <= 0)
        {
            Cart.Remove(item);
            NotifyCartChanged();
            return;
        }

        // A fractional count would be refused at checkout anyway; refusing it here keeps
        // the cart a total the cashier can charge without rounding down by hand.
        var check = QuantityRules.Check(change.Quantity, item.Product?.UnitOfMeasure, unitIsFractionable: false);
        if (check != QuantityCheck.Ok)
        {
            StatusMessage = _loc.Get(check == QuantityCheck.NotWhole
                ? "Str_Common_QuantityMustBeWhole"
                : "Str_Common_QuantityTooPrecise");
            StatusIsError = true;
            return;
        }

        item.Quantity = change.Quantity;
        NotifyCartChanged();
    }

    [RelayCommand]
    private void DecreaseQuantity(CartItem item)
    {
        if (item.Quantity > 1) item.Quantity--;
        else Cart.Remove(item);
        NotifyCartChanged();
    }

    [RelayCommand]
    private void RemoveItem(CartItem item)
    {
        Cart.Remove(item);
        NotifyCartChanged();
    }

    [RelayCommand]
    private void ClearCart()
    {
        _cart.Clear();
        NotifyCartChanged();
    }

    [RelayCommand(CanExecute = nameof(CanSaveAsOrder))]
    private async Task SaveAsOrder()
    {
        if (Cart.Count == 0 || IsProcessing || _cupCurrencyId is null) return;

        var answer = await _dialogs.ShowSaveAsOrderDialogAsync(HasActiveShift);

        if (answer is null) return;

        IsProcessing   = true;
        StatusMessage  = string.Empty;
        StatusIsError  = false;

        try
        {
            var order = new Sale
            {
                OrganizationId      = _session.OrganizationId,
                CreatedByUserId     = _session.UserId,
                CustomerId          = answer.CustomerId,
                CurrencyId          = _cupCurrencyId.Value,
                AppliedExchangeRate = 1m,
                Total               = CartTotal,
                DueDate             = answer.DueDate,
                Notes               = answer.Notes,
                Fulfilment          = SaleFulfilment.Pending
            };

            // The lines carry the order's id, so they are added once the order object exists.
            foreach (var line in Cart)
                order.Items.Add(ToSaleItem(order.Id, line));
            await _saleService.CreateAsync(order);
            await _audit.LogAsync("order.created", AuditCategory.Data,
                string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    _loc.Get("Str_Audit_OrderCreated"), order.Sequence),
                entityType: "Sale", entityId: order.Id);

            var takePayment = answer.TakePaymentNow && _activeShift is not null;

            _cart.Clear();
            NotifyCartChanged();
            StatusMessage = string.Format(System.Globalization.CultureInfo.CurrentCulture,
                _loc.Get("Str_POS_OrderSaved"), order.Sequence);

            if (takePayment)
            {
                await TakePaymentNowAsync(order, answer.CustomerName);
            }
        }
        catch (Exception ex)
        {
            StatusMessage = _loc.Get("Str_Common_Error") + " " + ex.Message;
            StatusIsError = true;
        }
        finally
        {
            IsProcessing = false;
        }
    }

    /// <summary>
    /// Opens the cashier dialog straight away; the sale is already recorded,
    /// so closing the dialog at any point simply leaves the order as it was.
    /// </summary>
    private async Task TakePaymentNowAsync(Sale order, string customerName)
    {
        if (_activeShift is null) return;

        var row = new SaleRow(order, customerName, CurrencyCodeOf(order.CurrencyId));

        var payments = await _dialogs.ShowOrderPaymentDialogAsync(row, _activeShift.Id);
        if (payments is null) return;

        foreach (var payment in payments)
        {
            await _saleService.AddPaymentAsync(order.Id, payment);
        }

        StatusMessage = string.Format(System.Globalization.CultureInfo.CurrentCulture,
            _loc.Get("Str_POS_OrderSavedWithPayment"), order.Sequence);
    }

    private string CurrencyCodeOf(Guid currencyId) =>
        _currencies.FirstOrDefault(c => c.Id == currencyId)?.Code ?? _cupCode;


    private static SaleItem ToSaleItem(Guid saleId, CartItem line)
        => new()
        {
            SaleId      = saleId,
            ProductId   = line.Product?.Id,
            Description = line.Description,
            Quantity    = line.Quantity,
            UnitPrice   = line.UnitPrice,
            Subtotal    = line.Subtotal
        };

    private bool CanSaveAsOrder()
        => Cart.Count > 0 && !IsProcessing && CanTakeOrders;


    // ── Give a cart away — destock it without taking money ────────────────

    /// <summary>
    /// Whether the cart can be given away. The action is destructive: gated like any other
    /// stock write-off (<c>inventory.writeoff</c>), with the same confirmation.
    /// </summary>
    public bool CanGiveAway => _writeOffs is not null && _session.Can("inventory.writeoff");

    /// <summary>
    /// Empties the cart by recording a write-off of every line — a gift from the same place
    /// it leaves. The stock and the lot movements follow, the same as any other write-off;
    /// no sale is recorded and no money is posted.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanGiveAwayNow))]
    private async Task GiveAway()
    {
        if (_writeOffs is null || Cart.Count == 0 || IsProcessing) return;

        // Free-typed lines have no product to destock; a write-off line is a product + quantity,
        // so it is honest about that instead of inventing one.
        if (Cart.Any(l => l.Product is null))
        {
            StatusMessage = _loc.Get("Str_POS_GiveAwayFreeLine");
            StatusIsError = true;
            return;
        }

        var confirmed = await _dialogs.ConfirmAsync(
            _loc.Get("Str_POS_GiveAway"),
            _loc.Get("Str_POS_GiveAwayAsk"),
            _loc.Get("Str_POS_GiveAwayDo"),
            destructive: true);

        if (!confirmed) return;

        IsProcessing = true;
        StatusMessage = string.Empty;
        StatusIsError = false;

        try
        {
            var organizationId = _session.OrganizationId;
            var locationId = _hereLocationId is { } here && here != Guid.Empty
                ? here
                : DefaultLocation.IdFor(organizationId);

            var writeOff = await _writeOffs.WriteOffAsync(
                organizationId,
                locationId,
                WriteOffReason.DerivedId(organizationId, "gift"),
                Cart
                    .GroupBy(l => l.Product!.Id)
                    .Select(g => new WriteOffRequestLine(g.Key, g.Sum(l => l.Quantity)))
                    .ToList(),
                _session.UserId);

            _cart.Clear();
            NotifyCartChanged();
            StatusMessage = string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                _loc.Get("Str_POS_GiveAwayDone"), writeOff.Code);
        }
        catch (Exception ex)
        {
            StatusMessage = _loc.Get("Str_Common_Error") + " " + ex.Message;
            StatusIsError = true;
        }
        finally
        {
            IsProcessing = false;
        }
    }

    private bool CanGiveAwayNow() => CanGiveAway && Cart.Count > 0 && !IsProcessing;

    // ── Editing an open order ────────────────────────────────────────────

    [RelayCommand(CanExecute = nameof(CanSaveOrderChanges))]
    private async Task SaveOrderChanges()
    {
        var target = Target;
        if (target is null) return;

        IsProcessing  = true;
        StatusMessage = string.Empty;
        StatusIsError = false;

        try
        {
            var order = await _saleRepository.GetByIdAsync(target.SaleId);
            if (order is null || !order.IsOpen)
            {
                // Settled or cancelled elsewhere meanwhile: reloading the saved
                // lines here would park the edits against an order that no longer exists.
                StatusMessage = _loc.Get("Str_POS_EditingOrderGone");
                StatusIsError = true;
                _cart.Clear();
                NotifyCartChanged();
                return;
            }

            order.Total = CartTotal;
            order.Items.Clear();
            foreach (var line in Cart)
                order.Items.Add(ToSaleItem(order.Id, line));

            order.UpdatedAt = DateTime.UtcNow;
            await _saleRepository.SaveAsync(order);
            await _audit.LogAsync("order.updated", AuditCategory.Data,
                string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    _loc.Get("Str_Audit_OrderUpdated"), order.Sequence),
                entityType: "Sale", entityId: order.Id);

            _cart.Clear();
            NotifyCartChanged();
            StatusMessage = string.Format(System.Globalization.CultureInfo.CurrentCulture,
                _loc.Get("Str_POS_OrderUpdated"), target.Sequence);
        }
        catch (Exception ex)
        {
            StatusMessage = _loc.Get("Str_Common_Error") + " " + ex.Message;
            StatusIsError = true;
        }
        finally
        {
            IsProcessing = false;
        }
    }

    private bool CanSaveOrderChanges() => IsEditingOrder && Cart.Count > 0 && !IsProcessing;

    [RelayCommand]
    private void DiscardOrderEdit()
    {
        _cart.Clear();
        NotifyCartChanged();
        StatusMessage = string.Empty;
        StatusIsError = false;
    }

    [RelayCommand(CanExecute = nameof(CanCheckout))]
    private async Task Checkout()
    {
        if (Cart.Count == 0 || IsProcessing) return;

        await RefreshShiftAsync();
        if (_activeShift is null)
        {
            StatusMessage = _loc.Get("Str_POS_CheckoutNoShift");
            StatusIsError = true;
            return;
        }

        if (_cupCurrencyId is null) return;

        // The rate map and the accounts are needed by the dialog; computed here
        // so the dialog stays free of service dependencies.
        var rates    = await BuildRatesToBaseAsync();
        var accounts = await _paymentAccounts.GetAllAsync(_session.OrganizationId);

        var payable  = _currencies.Where(c => rates.ContainsKey(c.Id)).ToList();
        var checkout = await _dialogs.ShowCheckoutDialogAsync(CartTotal, payable, rates, accounts, _useCustomers);
        if (checkout is null) return;

        IsProcessing   = true;
        StatusMessage  = string.Empty;
        StatusIsError  = false;

        try
        {
            var cartSnapshot = Cart.ToList();

            var sale = new Sale
            {
                Id                  = checkout.SaleId ?? Guid.NewGuid(),
                OrganizationId      = _session.OrganizationId,
                RegisteredInShiftId = _activeShift.Id,
                CreatedByUserId     = _session.UserId,
                CurrencyId          = _cupCurrencyId.Value,
                AppliedExchangeRate = 1m,
                IdempotencyKey      = Guid.NewGuid().ToString(),
                CustomerId          = checkout.CustomerId,
                Total               = CartTotal,
                Items               = cartSnapshot.Select(i => new SaleItem
                {
                    ProductId   = i.Product?.Id,
                    Description = i.Description,
                    Quantity    = i.Quantity,
                    UnitPrice   = i.UnitPrice,
                    Subtotal    = i.Subtotal
                }).ToList(),
                Payments = checkout.Payments.Select(ToSalePayment).ToList()
            };

            var result = await _saleService.CreateAsync(sale);

            _cart.Clear();
            NotifyCartChanged();
            StatusMessage = result.PaymentState == PaymentState.PendingConfirmation
                ? _loc.Get("Str_POS_Transfer_Waiting")
                : _loc.Get("Str_POS_SaleOk");

            // A transfer waiting for confirmation is recorded right away: the sale reads
            // as settled in the register and in the figures and the stock moves, while the
            // till is still awaiting the bank (the salespeople are no longer blocked).
            // The confirmation arrives by notification; a refresh settles the order box.
            if (result.PaymentState == PaymentState.PendingConfirmation)
                await _pendingPayments.RefreshAsync();

            // Not awaited: the sale is fully recorded by now, so a receipt that cannot
            // be built must not be reported as a failed sale.
            _ = ShowReceiptSafelyAsync(sale, cartSnapshot, checkout);
        }
        catch (Exception ex)
        {
            StatusMessage = _loc.Get("Str_Common_Error") + " " + ex.Message;
            StatusIsError = true;
        }
        finally
        {
            IsProcessing = false;
        }
    }

    /// <summary>
    /// Turns a checkout payment line into a till payment. A transfer waiting for its
    /// confirmation is recorded without its confirmation date; the rest as confirmed.
    /// </summary>
    private SalePayment ToSalePayment(CheckoutPaymentLine p) => new()
    {
        OrganizationId   = _session.OrganizationId,
        ShiftId          = _activeShift!.Id,
        Method           = p.Method,
        Amount           = p.Amount,
        CurrencyId       = p.CurrencyId,
        AppliedRate      = p.AppliedRate,
        PaymentAccountId = p.PaymentAccountId,
        Reference        = p.Reference,
        QrReference      = p.QrReference,
        ConfirmedAt      = p.Confirmed ? DateTime.UtcNow : null
    };

    private async Task<Dictionary<Guid, decimal>> BuildRatesToBaseAsync()
    {
        var rates = new Dictionary<Guid, decimal>();
        if (_cupCurrencyId is null) return rates;

        foreach (var currency in _currencies)
        {
            if (currency.Id == _cupCurrencyId.Value)
            {
                rates[currency.Id] = 1m;
                continue;
            }

            var rate = await _rates.GetCurrentAsync(
                _session.OrganizationId, currency.Id, _cupCurrencyId.Value);
            if (rate is not null)
                rates[currency.Id] = rate.Rate;
        }

        return rates;
    }

    private async Task ShowReceiptSafelyAsync(Sale sale, IReadOnlyList<CartItem> cartSnapshot,
        CheckoutResult checkout)
    {
        try
        {
            await ShowReceiptAsync(sale, cartSnapshot, checkout);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Receipt could not be shown for sale {SaleId}, but the sale itself was already recorded",
                sale.Id);
            StatusMessage = $"{_loc.Get("Str_POS_SaleOk")} {_loc.Get("Str_POS_ReceiptUnavailable")}";
        }
    }

    private async Task ShowReceiptAsync(Sale sale, IReadOnlyList<CartItem> cartSnapshot,
        CheckoutResult checkout)
    {
        var lines = cartSnapshot.Select(i => new ReceiptLineItem(
            i.Description,
            i.Quantity,
            i.UnitPrice,
            i.Subtotal)).ToList();

        var payments = checkout.Payments.Select(p => new ReceiptPaymentLine(
            _currencies.FirstOrDefault(c => c.Id == p.CurrencyId)?.Code ?? _cupCode,
            SalePresentation.PaymentMethodLabel(_loc, p.Method, p.Confirmed),
            p.Amount,
            QrReference: p.QrReference)).ToList();

        await _dialogs.ShowReceiptDialogAsync(
            SalePresentation.Number(sale),
            sale.CreatedAt,
            _session.UserName,
            _cupCode,
            lines,
            payments,
            total:  sale.Total,
            change: checkout.Change);
    }

    private bool CanCheckout()
        => Cart.Count > 0 && !IsProcessing && HasActiveShift && !IsEditingOrder;

    private void NotifyCartChanged()
    {
        OnPropertyChanged(nameof(CartTotal));
        OnPropertyChanged(nameof(CartCount));
        OnPropertyChanged(nameof(CartCountText));
        OnPropertyChanged(nameof(HasItems));
        OnPropertyChanged(nameof(CartTotalFormatted));
        OnPropertyChanged(nameof(CheckoutButtonText));
        OnPropertyChanged(nameof(Target));
        OnPropertyChanged(nameof(IsEditingOrder));
        OnPropertyChanged(nameof(CanTakeOrders));
        OnPropertyChanged(nameof(EditingBanner));
        ((IRelayCommand)CheckoutCommand).NotifyCanExecuteChanged();
        ((IRelayCommand)SaveAsOrderCommand).NotifyCanExecuteChanged();
        ((IRelayCommand)GiveAwayCommand).NotifyCanExecuteChanged();
        ((IRelayCommand)SaveOrderChangesCommand).NotifyCanExecuteChanged();
    }

    // ── Arranging the grid from the counter ──────────────────────────────

    [ObservableProperty] private bool _isArranging;

    public bool CanArrange => _session.Can("catalog.manage");
    public bool CanAdjustPrice => _session.Can("catalog.manage");

    /// <summary>
    /// Whether a drag may move a row. Only without a search and with "All" showing is the
    /// grid the sellable stock in its saved order, which is what the dragging changes;
    /// a search or a category narrows the list, and a drop there would land among hidden rows.
    /// </summary>
    public bool CanReorderGrid =>
        IsArranging && CanArrange
        && string.IsNullOrWhiteSpace(SearchText)
        && _selectedCategoryId is null;

    private bool _gridStale;

    private Valdarex.POS.Entities.Shift? _activeShift;

    /// <summary>
    /// Tells the page whether dragging is possible now; while arranging where it is not,
    /// says so instead of going silent.
    /// </summary>
    private void RefreshArrangeAvailability()
    {
        OnPropertyChanged(nameof(CanReorderGrid));
        if (IsArranging && !CanReorderGrid)
        {
            StatusMessage = _loc.Get("Str_POS_ArrangeBlockedHint");
            StatusIsError = true;
        }
        else if (StatusMessage == _loc.Get("Str_POS_ArrangeBlockedHint"))
        {
            StatusMessage = string.Empty;
            StatusIsError = false;
        }
    }

    [RelayCommand]
    private void ToggleArrange()
    {
        if (!CanArrange && !IsArranging) return;

        IsArranging = !IsArranging;
        StatusMessage = string.Empty;
        StatusIsError = false;
        RefreshArrangeAvailability();
    }

    // The dialog is the same one the Products page uses: open it from a row of the grid,
    // and when it saves, just replace the tile in place instead of redrawing the list.
    [RelayCommand]
    private async Task AdjustPrice(PosProductRow? row)
    {
        if (!IsArranging || !CanAdjustPrice || _adjustDialog is null || row is null) return;

        try
        {
            await _adjustDialog.InitializeAsync(row.Product.Id, row.Product.Name);

            if (!await _dialogs.ShowCustomDrawerAsync(_loc.Get("Str_Products_AdjustPriceTitle"), _adjustDialog))
                return;

            // Recomputed the same way the tile is first drawn, so it never disagrees with it.
            var price = await GetUnitPriceAsync(row.Product.Id);
            var at = Products.IndexOf(row);
            if (at >= 0) Products[at] = row with { Price = price };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Adjusting the price of {ProductId} from the counter failed", row.Product.Id);
            StatusMessage = ex.Message;
            StatusIsError = true;
        }
    }

    [RelayCommand]
    private async Task TogglePin(PosProductRow? row)
    {
        if (!CanArrange) return;

        var outcome = await _arranger.TogglePinAsync(row!.Product);
        if (outcome.Error.Length > 0)
        {
            StatusMessage = outcome.Error;
            StatusIsError = true;
            return;
        }

        StatusMessage = string.Empty;
        StatusIsError = false;

        var at = Products.IndexOf(row);
        if (at < 0) return;

        // Rebuild the tile rather than only its flag: the row object is the
        // one the grid sorts, and changing a property in place would not raise a change.
        Products[at] = row with { IsPinned = outcome.Pinned };
        ResortProductsInPlace();
    }

    /// <summary>Moves a row dropped onto another one by dragging.</summary>
    [RelayCommand]
    private async Task ReorderRow(RowMoveRequest? request)
    {
        if (request?.Moved is not PosProductRow moved || request.Target is not PosProductRow target) return;

        await ApplyGridMoveAsync(moved.Product.Id, target.Product.Id);
    }

    /// <summary>Moves the row to the top of its group in one step.</summary>
    [RelayCommand]
    private async Task MoveToTop(PosProductRow? row)
    {
        if (!CanReorderGrid) return;

        var first = PosGridOrder.FirstOfBlock(VisibleIds(), row!.Product.Id);
        if (first is not { } target) return;

        await ApplyGridMoveAsync(row.Product.Id, target);
    }

    /// <summary>Moves the row to the end of its group in one step.</summary>
    [RelayCommand]
    private async Task MoveToEnd(PosProductRow? row)
    {
        if (!CanReorderGrid) return;

        var last = PosGridOrder.LastOfBlock(VisibleIds(), row!.Product.Id);
        if (last is not { } target) return;

        await ApplyGridMoveAsync(row.Product.Id, target);
    }

    /// <summary>What the grid shows now, in its sorted order, with its pinned groups.</summary>
    private List<(Guid ProductId, bool IsPinned)> VisibleIds() =>
        Products.Select(r => (r.Product.Id, r.Product.IsPinned)).ToList();

    private async Task ApplyGridMoveAsync(Guid movedId, Guid targetId)
    {
        if (!CanReorderGrid) return;

        // When the saved order had to be filled in first, the grid is reloaded before moving.
        if (await _arranger.EnsureOrderAsync())
            await LoadProductsAsync();

        var products = Products.Select(r => r.Product).ToList();
        var ops = await _arranger.ApplyMoveAsync(products, movedId, targetId);
        if (ops.Count == 0)
        {
            // Nothing moved: if the drop tried to cross (or to land in the middle of)
            // someone else's group, the row must not just spring back without a word.
            if (BlocksDiffer(movedId, targetId))
            {
                StatusMessage = _loc.Get("Str_Products_MoveAcrossPinnedBlocked");
                StatusIsError = true;
            }

            return;
        }

        ResortProductsInPlace();
    }

    private bool BlocksDiffer(Guid movedId, Guid targetId)
    {
        var moved = Products.FirstOrDefault(r => r.Product.Id == movedId);
        var target = Products.FirstOrDefault(r => r.Product.Id == targetId);
        return moved is not null && target is not null && moved.Product.IsPinned != target.Product.IsPinned;
    }

    /// <summary>
    /// Lines the grid up with the re-sorted products by moving rows rather than
    /// rebuilding them, so the tiles keep their controls and their images.
    /// </summary>
    private void ResortProductsInPlace()
    {
        var byId = Products.ToDictionary(r => r.Product.Id);
        var sorted = Valdarex.Catalog.PosGridOrder.Sort(Products.Select(r => r.Product))
            .Select(p => byId[p.Id]).ToList();

        ApplyOrder(Products, sorted);
    }

    /// <summary>
    /// Brings <paramref name="items"/> to <paramref name="sorted"/>'s order with moves
    /// instead of clearing and refilling: every row that stays keeps its slot in the control,
    /// so the list does not hand the client a jump it cannot react to.
    /// </summary>
    internal static void ApplyOrder(
        ObservableCollection<PosProductRow> items, IReadOnlyList<PosProductRow> sorted)
    {
        var common = 0;
        while (common < sorted.Count && ReferenceEquals(items[common], sorted[common]))
            common++;

        if (common == sorted.Count) return;

        // A move either way catches items up at the first mismatch: try both ways
        // from it, and otherwise let each subsequent row meet its place on the way.
        var movedTo = IndexOfRow(items, sorted[common]);
        if (SameOrderAfterMove(items, sorted, movedTo, common))
        {
            MoveRow(items, movedTo, common);
            return;
        }

        var movedFrom = IndexOfRow(sorted, items[common]);
        if (SameOrderAfterMove(items, sorted, common, movedFrom))
        {
            MoveRow(items, common, movedFrom);
            return;
        }

        for (var to = common; to < sorted.Count; to++)
            if (!ReferenceEquals(items[to], sorted[to]))
                MoveRow(items, IndexOfRow(items, sorted[to]), to);
    }

    private static void MoveRow(ObservableCollection<PosProductRow> items, int from, int to)
    {
        var row = items[from];
        items.RemoveAt(from);
        items.Insert(to, row);
    }

    private static bool SameOrderAfterMove(
        IList<PosProductRow> items, IReadOnlyList<PosProductRow> sorted, int from, int to)
    {
        if (from < 0 || to < 0) return false;

        var after = new List<PosProductRow>(items);
        var row = after[from];
        after.RemoveAt(from);
        after.Insert(to, row);

        for (var i = 0; i < sorted.Count; i++)
            if (!ReferenceEquals(after[i], sorted[i])) return false;

        return true;
    }

    private static int IndexOfRow(IEnumerable<PosProductRow> rows, PosProductRow row)
    {
        var i = 0;
        foreach (var r in rows)
        {
            if (ReferenceEquals(r, row)) return i;
            i++;
        }

        return -1;
    }
}
