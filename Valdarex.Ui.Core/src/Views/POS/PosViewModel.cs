/*
 * Drives the shop counter screen: a searchable product grid, a cart, checkout, customer orders,
 * shift and cash actions, stock write-offs and grid arrangement. InitializeAsync reads categories,
 * currencies and counter settings, then loads the grid, the open shift and the open-order count,
 * in that order. LoadProductsAsync is the one path that fills Products: it runs one at a time and
 * joins search results with stock, other locations and cached thumbnails. Every cart command
 * changes Cart and then calls NotifyCartChanged, which republishes the totals and each command's
 * availability. Sales and orders are built as Sale objects and handed to the sale service, and
 * arrangement gestures run through a single queue so they apply in the order they were made.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdarex.Audit;
using Valdarex.Audit.Abstractions;
using Valdarex.Catalog;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Catalog.Enums;
using Valdarex.Inventory;
using Valdarex.Inventory.Abstractions;
using Valdarex.Inventory.Entities;
using Valdarex.Licensing.Abstractions;
using Valdarex.POS.Abstractions;
using Valdarex.POS.Entities;
using Valdarex.POS.Enums;
using Valdarex.Ui.Core.Controls;
using Valdarex.Ui.Core;
using Valdarex.Ui.Core.Views.Orders;
using Valdarex.Ui.Core.Views.Products;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Infrastructure.Sync;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Services.Printing;
using Microsoft.Extensions.Logging;

namespace Valdarex.Ui.Core.Views.POS;

public partial class PosViewModel : ObservableObject, IRemoteChangesAware, IDisposable
{
    /// <summary>
    /// The entity types whose remote changes can alter what the grid shows. A sync cycle that
    /// applied none of them leaves the grid alone.
    /// </summary>
    private static readonly string[] GridEntityTypes =
    [
        "Product", "ProductImage", "ProductPrice",
        "LotMovement", "Lot", "Category"
    ];

    /// <summary>
    /// Raised by Dispose and read after awaits in OpenOrders. Volatile so a read always sees the
    /// latest write, even when the continuation resumes on another thread.
    /// </summary>
    private volatile bool _abandoned;
    /// <summary>
    /// Set when a relevant remote change arrives while a reload is not allowed.
    /// OnIsArrangingChanged picks it up once arranging ends.
    /// </summary>
    private bool _gridStale;
    public bool IsAbandoned => _abandoned;
    /// <summary>
    /// Dispose only raises the abandoned flag and releases nothing else. Work already running
    /// checks the flag and stops touching the screen.
    /// </summary>
    public void Dispose() => _abandoned = true;

    /// <summary>
    /// A reload is held back while tiles are being arranged, because replacing Products would pull
    /// rows out from under a drag. It is also held back while a sale or order is being processed.
    /// </summary>
    public bool CanReloadAfterRemoteChanges =>
        !IsArranging && !IsProcessing;

    /// <summary>
    /// Answers whether the grid should reload after a sync. When it may not reload yet, it still
    /// answers yes but also marks the grid stale, so the reload is deferred rather than lost.
    /// </summary>
    public bool WantsReloadAfter(SyncCycleResult result)
    {
        // A null list of applied types means the caller cannot say what changed, so it counts as
        // relevant. A list holding only, for example, "Customer" matches none of GridEntityTypes
        // and is ignored.
        var relevant = result.AppliedEntityTypes is null
            || GridEntityTypes.Any(result.AppliedEntityTypes.Contains);
        if (relevant && !CanReloadAfterRemoteChanges)
            _gridStale = true;
        return relevant;
    }

    public async Task ReloadAfterRemoteChangesAsync()
    {
        // Cleared before loading, so a change that arrives during this load marks the grid stale
        // again instead of being swallowed.
        _gridStale = false;
        await LoadProductsAsync();
    }

    /// <summary>
    /// Taken from a pending inventory-flow request at start-up. It is passed to the save-as-order
    /// dialog as the customer to offer first.
    /// </summary>
    private Guid? _preferredCustomerId;

    /// <summary>
    /// Orders count as on only when the feature switch and both settings agree through
    /// OrdersSwitch.Effective. The two settings read true until InitializeAsync loads them.
    /// </summary>
    private bool OrdersActive => OrdersSwitch.Effective(featureService.IsEnabled("orders"), _useCustomers, _useOrders);

    private readonly IProductRepository productRepo;
    private readonly ICategoryRepository categoryRepo;
    private readonly ICurrencyRepository currencyRepo;
    private readonly IExchangeRateRepository exchangeRateRepo;
    private readonly ICatalogPriceResolver priceResolver;
    private readonly ILotMovementRepository movementRepo;
    private readonly ISaleService saleService;
    private readonly ISaleRepository saleRepo;
    private readonly IFeatureService featureService;
    private readonly IAuditLogger auditLogger;
    private readonly Valdarex.POS.Abstractions.ICurrentRegister currentRegister;
    private readonly IPaymentAccountRepository paymentAccountRepo;
    private readonly IDialogService dialogs;
    private readonly ICartService cart;
    private readonly IPendingPaymentsMonitor pendingPayments;
    private readonly IProductImageRepository productImageRepo;
    private readonly IProductImageCache imageCache;
    private readonly ISettingsRepository settingsRepo;
    private readonly IProductGridArranger arranger;
    private readonly ISessionService session;
    private readonly ILocalizationService loc;
    private readonly ILogger<PosViewModel> logger;
    /// <summary>
    /// The services from here down are optional. Each one left null turns its feature off:
    /// locations, shifts, transfers, write-offs, price adjusting, cost lookup, cash withdrawal,
    /// pending inventory requests, auto-printing and order charging.
    /// </summary>
    private readonly ILocationRepository? locationRepo;
    private readonly IShiftService? shiftService;
    private readonly ITransferLauncher? transfers;
    private readonly StockWriteOffService? writeOffs;
    private readonly AdjustPriceDialogViewModel? adjustDialog;
    private readonly IStandardCostResolver? costs;
    private readonly CashWithdrawalFlow? withdrawalFlow;
    private readonly IInventoryFlow? flow;
    private readonly ReceiptAutoPrint? autoPrint;
    private readonly OrderActions? orderActions;

    /// <summary>
    /// Only stores its dependencies; nothing is loaded until InitializeAsync runs.
    /// </summary>
    public PosViewModel(IProductRepository productRepo, ICategoryRepository categoryRepo,
        ICurrencyRepository currencyRepo, IExchangeRateRepository exchangeRateRepo,
        ICatalogPriceResolver priceResolver, ILotMovementRepository movementRepo,
        ISaleService saleService, ISaleRepository saleRepo,
        IFeatureService featureService, IAuditLogger auditLogger, ICurrentRegister currentRegister,
        IPaymentAccountRepository paymentAccountRepo, IDialogService dialogService, ICartService cartService,
        IPendingPaymentsMonitor pendingPayments, IProductImageRepository productImageRepo, IProductImageCache imageCache,
        ISettingsRepository settingsRepo, IProductGridArranger arranger, ISessionService session, ILocalizationService loc,
        ILogger<PosViewModel> logger,
        ILocationRepository? locationRepo = null, IShiftService? shiftService = null, ITransferLauncher? transfers = null,
        StockWriteOffService? writeOffs = null, AdjustPriceDialogViewModel? adjustDialog = null,
        IStandardCostResolver? costs = null, CashWithdrawalFlow? withdrawalFlow = null, IInventoryFlow? flow = null,
        ReceiptAutoPrint? autoPrint = null, OrderActions? orderActions = null)
    {
        this.productRepo = productRepo;
        this.categoryRepo = categoryRepo;
        this.currencyRepo = currencyRepo;
        this.exchangeRateRepo = exchangeRateRepo;
        this.priceResolver = priceResolver;
        this.movementRepo = movementRepo;
        this.saleService = saleService;
        this.saleRepo = saleRepo;
        this.featureService = featureService;
        this.auditLogger = auditLogger;
        this.currentRegister = currentRegister;
        this.paymentAccountRepo = paymentAccountRepo;
        this.dialogs = dialogService;
        this.cart = cartService;
        this.pendingPayments = pendingPayments;
        this.productImageRepo = productImageRepo;
        this.imageCache = imageCache;
        this.settingsRepo = settingsRepo;
        this.arranger = arranger;
        this.session = session;
        this.loc = loc;
        this.logger = logger;
        this.locationRepo = locationRepo;
        this.shiftService = shiftService;
        this.transfers = transfers;
        this.writeOffs = writeOffs;
        this.adjustDialog = adjustDialog;
        this.costs = costs;
        this.withdrawalFlow = withdrawalFlow;
        this.flow = flow;
        this.autoPrint = autoPrint;
        this.orderActions = orderActions;
        Products = [];
        Categories = [];
        // Cart takes the collection the cart service exposes. The commands below add to and remove
        // from Cart directly, yet empty it with cart.Clear, so the two are used as one collection.
        Cart = cart.Items;
    }

    // --- Cash register --------------------------------------------------
    private Shift? _activeShift;
    /// <summary>
    /// The base currency's id. Save-as-order, checkout and the rate table all stop early while it
    /// is null, which is the case before currencies load or when no currency is marked as base.
    /// </summary>
    private Guid? _cupCurrencyId;
    private Currency? _baseCurrency;	// the tender every total is stated in; null until currencies load
    /// <summary>
    /// The code shown beside every amount. It keeps this default until currencies load, and also
    /// when no base currency exists.
    /// </summary>
    private string _cupCode = "CUP";
    private List<Currency> _currencies = [];
    /// <summary>
    /// Starts at Show (out-of-stock tiles shown but not sold) until the counter's out-of-stock setting is read. It decides which tiles are
    /// hidden, which are sellable, and how far the cart may exceed stock.
    /// </summary>
    private OutOfStockMode _outOfStockMode = OutOfStockMode.Show;
    /// <summary>
    /// Both line options start off, so the free-line and edit-line commands stay unavailable until
    /// their settings say otherwise.
    /// </summary>
    private bool _freeLinesEnabled;
    private bool _editLinesEnabled;
    private bool _useOrders = true;
    private bool _useCustomers = true;

    [ObservableProperty] private string searchText = string.Empty;
    /// <summary>
    /// Raised for the whole of a sale, order save, write-off or order charge. Every command that
    /// writes checks it so that two writes cannot overlap.
    /// </summary>
    [ObservableProperty] private bool isProcessing;
    [ObservableProperty] private string statusMessage = string.Empty;
    [ObservableProperty] private bool statusIsError;
    [ObservableProperty] private bool hasActiveShift;
    /// <summary>
    /// True while the cart is priced at stock cost. It is set by SellAtCost, carried onto the Sale
    /// as AtCost, and dropped whenever the cart empties.
    /// </summary>
    [ObservableProperty] private bool isAtCost;
    /// <summary>
    /// Stays false until the first shift lookup finishes, so the no-shift notice is never shown
    /// from a guess.
    /// </summary>
    private bool _shiftChecked;
    /// <summary>
    /// The number shown on the orders button. It reads 0 when orders are off or the user may not
    /// view them.
    /// </summary>
    [ObservableProperty] private int openOrdersCount;

    /// <summary>
    /// Both the counter setting and the user's permission are required; either one alone hides the
    /// action.
    /// </summary>
    public bool CanAddFreeLine => _freeLinesEnabled && session.Can("sales.add_free_line");
    public bool CanEditLine => _editLinesEnabled && session.Can("sales.edit_line");

    public bool HasStatusMessage => StatusMessage.Length > 0;
    /// <summary>
    /// Shown while we know there is no shift. Held back until that has been
    /// checked, so the screen does not flash the warning on entry just before
    /// the shift shows up.
    /// </summary>
    public bool ShowNoShiftNotice => _shiftChecked && !HasActiveShift;
    /// <summary>
    /// Offering to open a shift here needs the permission and a shift service. Without one of them
    /// the notice asks the cashier to get someone else to open it.
    /// </summary>
    public bool CanOpenShiftHere => session.Can("shifts.open") && shiftService is not null;

    public string NoShiftNotice => loc.Get(CanOpenShiftHere ? "Str_POS_NoShiftTitle" : "Str_POS_NoShiftAskSomeone");

    /// <summary>Why the checkout is unavailable, when it is — shown where the button was.</summary>
    public string CheckoutDisabledReason => ShowNoShiftNotice ? loc.Get("Str_POS_CheckoutNoShift") : string.Empty;

    partial void OnStatusMessageChanged(string value)
    {
        OnPropertyChanged(nameof(HasStatusMessage));
    }

    /// <summary>
    /// Whether a shift is open decides the notice, cash withdrawal, shift closing and checkout.
    /// Each dependent property and command is re-raised here so the buttons follow the shift.
    /// </summary>
    partial void OnHasActiveShiftChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowNoShiftNotice));
        OnPropertyChanged(nameof(NoShiftNotice));
        OnPropertyChanged(nameof(CanWithdrawCash));
        WithdrawCashCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanCloseShiftHere));
        CloseShiftCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CheckoutDisabledReason));
        CheckoutCommand.NotifyCanExecuteChanged();
    }

    partial void OnOpenOrdersCountChanged(int value)
    {
        OnPropertyChanged(nameof(OpenOrdersButtonText));
    }

    /// <summary>
    /// Re-reads the open shift for the organisation. It raises the notice properties by hand
    /// because the first lookup that finds no shift leaves HasActiveShift false, unchanged from its
    /// default. Its change handler therefore does not run, yet _shiftChecked has just turned the
    /// notice on.
    /// </summary>
    private async Task RefreshShiftAsync()
    {
        _activeShift = await currentRegister.GetOpenShiftAsync(session.OrganizationId);
        _shiftChecked = true;
        HasActiveShift = _activeShift is not null;
        OnPropertyChanged(nameof(ShowNoShiftNotice));
        OnPropertyChanged(nameof(NoShiftNotice));
        OnPropertyChanged(nameof(CheckoutDisabledReason));
        CheckoutCommand.NotifyCanExecuteChanged();
    }

    public bool CanWithdrawCash => HasActiveShift && withdrawalFlow is not null && session.Can("shifts.withdraw");

    /// <summary>
    /// Runs the cash withdrawal or deposit flow against the open shift and reports the outcome in
    /// the status line.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanWithdrawCash))]
    private async Task WithdrawCash()
    {
        // Checked again at run time because the command may still fire after the shift or the flow
        // has gone.
        if (_activeShift is null || withdrawalFlow is null) return;
        var result = await withdrawalFlow.RunAsync(_activeShift);
        if (result.Done)
        {
            StatusMessage = loc.Get(result.IsDeposit ? "Str_Shift_DepositDone" : "Str_Shift_WithdrawDone");
            StatusIsError = false;
            return;
        }
        // Operator's cancel reports no error: silent, like every other declined
        // dialog; a failed movement says why it failed.
        if (result.Error.Length > 0)
        {
            StatusMessage = result.Error;
            StatusIsError = true;
        }
    }

    /// <summary>
    /// Closing the shift from the counter needs an open shift, a shift service and the close
    /// permission.
    /// </summary>
    public bool CanCloseShiftHere => HasActiveShift && shiftService is not null && session.Can("shifts.close");

    [RelayCommand(CanExecute = nameof(CanCloseShiftHere))]
    private async Task CloseShift()
    {
        // The permission is checked again here, not only through CanExecute, because a stale
        // CanExecute could otherwise let the close through.
        if (_activeShift is null || shiftService is null || !session.Can("shifts.close")) return;

        // A fresh closing flow is built for each attempt, so no state from one close carries into
        // the next.
        var result = await new ShiftClosingFlow(
            currencyRepo, saleRepo, dialogs, shiftService, session).RunAsync(_activeShift);
        if (result.Closed)
        {
            // After a successful close the shift is looked up again, which turns HasActiveShift
            // off and disables checkout.
            await RefreshShiftAsync();
            StatusMessage = string.Empty;
            StatusIsError = false;
        }
        else if (result.Error.Length > 0)
        {
            StatusMessage = result.Error;
            StatusIsError = true;
        }
    }

    /// <summary>
    /// The orders drawer is offered only when orders are on and the user may view them.
    /// </summary>
    public bool CanSeeOrders => OrdersActive && session.Can("orders.view");

    public string OpenOrdersButtonText => string.Format(CultureInfo.CurrentCulture,
        loc.Get("Str_POS_OrdersButton"), OpenOrdersCount);

    /// <summary>
    /// CanSeeOrders is raised first because it depends on settings that may just have loaded. When
    /// orders cannot be seen, the count is set to 0 without querying.
    /// </summary>
    private async Task RefreshOpenOrdersAsync()
    {
        OnPropertyChanged(nameof(CanSeeOrders));
        // Only the number of open orders is used here; the list itself is loaded by the drawer.
        OpenOrdersCount = CanSeeOrders
            ? (await saleRepo.GetOpenAsync(session.OrganizationId)).Count
            : 0;
    }

    /// <summary>
    /// The drawer itself is where charging, printing and cancelling live; it says
    /// whether anything changed, so this screen only redraws when it has to.
    /// </summary>
    [RelayCommand]
    private async Task OpenOrders()
    {
        // Does nothing once the counter has been left or orders are hidden.
        if (_abandoned || !CanSeeOrders) return;

        var changed = await dialogs.ShowPosOrdersDrawerAsync();

        // A charge lands after the drawer closes — seconds of printing later.
        // Building on, or notifying about, a counter the cashier moved away
        // from threw out of this method, and the thrown command is fire-and-
        // forget: it vanished while the drawer stayed open.
        if (_abandoned) return;
        try
        {
            await RefreshOpenOrdersAsync();
            if (!changed) return;

            // The drawer may have charged, cancelled or delivered orders. The shift, the cart
            // bindings and the grid's stock are all read again.
            await RefreshShiftAsync();
            NotifyCartChanged();
            await LoadProductsAsync();
        }
        // Left the counter while the drawer was open: there is nothing to
        // redraw. Anything else is information, never an exception into a
        // fire-and-forget command.
        catch (ObjectDisposedException ex)
        {
            logger.LogWarning(ex, "The counter was left while the orders drawer was open");
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "The counter could not be refreshed after the orders drawer closed");
        }
    }

    /// <summary>
    /// Runs the shift opening flow and, on success, reads the shift back so checkout becomes
    /// available.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanOpenShiftHere))]
    private async Task OpenShift()
    {
        // The permission and the service are checked again at run time for the same reason as in
        // CloseShift.
        if (shiftService is null || !session.Can("shifts.open")) return;

        var result = await new ShiftOpeningFlow(currencyRepo, currentRegister, dialogs, shiftService, session, loc).RunAsync();
        if (result.Opened)
        {
            await RefreshShiftAsync();
            StatusMessage = string.Empty;
            StatusIsError = false;
        }
        else if (result.Error.Length > 0)
        {
            StatusMessage = result.Error;
            StatusIsError = true;
        }
    }

    public ObservableCollection<PosProductRow> Products { get; }
    public ObservableCollection<Category> Categories { get; }
    public ObservableCollection<CartItem> Cart { get; }

    /// <summary>An open order being extended; null when the cart sells now.</summary>
    public CartTarget? Target => cart.Target;

    /// <summary>
    /// The cart is editing an order whenever the cart service carries a target.
    /// </summary>
    public bool IsEditingOrder => Target is not null;
    /// <summary>
    /// A cart that is already an order cannot be saved as a new one. Saving as an order also needs
    /// orders to be on and the sales permission.
    /// </summary>
    public bool CanTakeOrders => !IsEditingOrder && OrdersActive && session.Can("sales.create");

    /// <summary>
    /// The format receives the order's sequence, the customer name, and the due date as a short
    /// date in the current culture, or the no-due-date text when there is none.
    /// </summary>
    public string EditingBanner => Target is null ? string.Empty : string.Format(CultureInfo.CurrentCulture,
        loc.Get("Str_POS_EditingOrder"), Target.Sequence, Target.CustomerName,
        Target.DueDate?.ToString("d", CultureInfo.CurrentCulture) ?? loc.Get("Str_POS_NoDueDate"));

    /// <summary>
    /// Every line's subtotal, in the base currency, because each cart line is priced in it.
    /// </summary>
    public decimal CartTotal => Cart.Sum(i => i.Subtotal);

    // How many units are in the cart. Matches what the stock limit counts, so
    // the number shown and the number enforced agree. A whole number has no
    // decimals — "2.000 items" read like a price, not a count.
    public decimal CartCount => Cart.Sum(i => i.Quantity);
    public string CartCountText => CatalogTextFormat.Quantity(CartCount, CultureInfo.CurrentCulture);
    public bool HasItems => Cart.Count > 0;

    /// <summary>
    /// Two decimals with the current culture's separators, then the currency code. A total of
    /// 1234.5 shows as "1,234.50" followed by the code in an English culture.
    /// </summary>
    public string CartTotalFormatted => $"{CartTotal:N2} {_cupCode}";
    public string CheckoutButtonText => HasItems
        ? string.Format(CultureInfo.CurrentCulture, loc.Get("Str_POS_CheckoutWithTotal"), CartTotalFormatted)
        : loc.Get("Str_POS_Checkout");

    /// <summary>
    /// Loads everything the counter needs in a fixed order. Settings come before the grid because
    /// the out-of-stock mode decides which tiles are shown. The shift comes after the grid, and
    /// NotifyCartChanged runs last so that everything bound to the cart is published once the rest
    /// is ready.
    /// </summary>
    public async Task InitializeAsync()
    {
        // TakePending hands over a request left for this screen at most once. Only its customer is
        // kept here.
        if (flow?.TakePending("pos") is { } request && request.CustomerId is { } customerId)
        {
            _preferredCustomerId = customerId;
        }

        var orgId = session.OrganizationId;

        var categories = await categoryRepo.GetAllAsync(orgId);
        Categories.Clear();
        foreach (var c in categories) Categories.Add(c);

        // A category chosen earlier that no longer exists is dropped, so the grid does not filter
        // by a category that is missing from the list.
        if (_selectedCategoryId is { } chosen && Categories.All(c => c.Id != chosen))
            _selectedCategoryId = null;
        OnPropertyChanged(nameof(SelectedCategory));

        var currencies = await currencyRepo.GetAllAsync(orgId);
        _currencies = [.. currencies];
        // The base currency is the first one marked IsBase. When none is marked, prices resolve to
        // 0 and save-as-order and checkout stop early.
        _baseCurrency = _currencies.FirstOrDefault(c => c.IsBase);
        _cupCurrencyId = _baseCurrency?.Id;
        _cupCode = _baseCurrency?.Code ?? "CUP";

        // Each setting is read on every initialise, so a change made elsewhere takes effect the
        // next time the counter is entered.
        var policy = await settingsRepo.GetAsync(orgId, "app", "pos_out_of_stock");
        _outOfStockMode = PosStockPolicy.Parse(policy?.Payload);

        var freeLinesSetting = await settingsRepo.GetAsync(orgId, "app", "pos_free_lines");
        var editLinesSetting = await settingsRepo.GetAsync(orgId, "app", "pos_edit_lines");
        _freeLinesEnabled = PosLineOptions.Parse(freeLinesSetting?.Payload);
        _editLinesEnabled = PosLineOptions.Parse(editLinesSetting?.Payload);

        var useOrdersSetting = await settingsRepo.GetAsync(orgId, "app", "use_orders");
        _useOrders = PosLineOptions.ParseUseOrders(useOrdersSetting?.Payload);
        var useCustomersSetting = await settingsRepo.GetAsync(orgId, "app", "use_customers");
        _useCustomers = PosLineOptions.ParseUseCustomers(useCustomersSetting?.Payload);

        // The settings just read change which actions are offered, so their properties and
        // commands are raised again here.
        OnPropertyChanged(nameof(CanTakeOrders));
        OnPropertyChanged(nameof(ShowTakeOutMenu));
        SaveAsOrderCommand.NotifyCanExecuteChanged();
        NotifyStockActionsChanged();
        OnPropertyChanged(nameof(CanAddFreeLine));
        OnPropertyChanged(nameof(CanEditLine));
        AddFreeLineCommand.NotifyCanExecuteChanged();
        EditLineCommand.NotifyCanExecuteChanged();

        await LoadProductsAsync();
        await RefreshShiftAsync();
        await RefreshOpenOrdersAsync();

        NotifyCartChanged();
    }

    /// <summary>
    /// The category the grid is filtered by; null when the grid shows every category.
    /// </summary>
    public Category? SelectedCategory => _selectedCategoryId is { } id
        ? Categories.FirstOrDefault(c => c.Id == id)
        : null;

    private Guid? _selectedCategoryId;
    /// <summary>
    /// A single-slot gate: every load waits for the one before it to finish instead of running
    /// alongside it.
    /// </summary>
    private readonly SemaphoreSlim _loadGate = new(1, 1);

    /// <summary>
    /// The location this counter sells from, as the last grid load found it: the
    /// source of a write-off and the destination of a transfer brought here.
    /// </summary>
    private Guid? _hereLocationId;

    /// <summary>
    /// What the open order being charged has already taken.
    /// Zero for a sale: the cart <i>is</i> the bill, so its total is the amount to pay.
    /// </summary>
    private decimal _orderPaid;

    /// <summary>
    /// Publishes the amount left to pay to an open checkout dialog whenever the cart changes.
    /// </summary>
    private readonly LiveTotal _checkoutTotal = new();

    /// <summary>
    /// One load at a time: a search typed while the last one is filling the grid waits for it.
    /// </summary>
    private async Task LoadProductsAsync()
    {
        // Waiting queues the load instead of dropping it. Two quick keystrokes run two loads in
        // turn, and each one reads SearchText when it starts, so the last one shows the latest
        // text.
        await _loadGate.WaitAsync();
        try
        {
            var results = await productRepo.SearchAsync(session.OrganizationId, SearchText, _selectedCategoryId, true, default, 100);
            await PopulateProductRowsAsync(results);
        }
        finally
        {
            // Released in finally, so a failed search does not lock every later load out.
            _loadGate.Release();
        }
    }

    /// <summary>
    /// A null category clears the filter and shows every category. The load is started without
    /// being awaited, so the command returns at once.
    /// </summary>
    [RelayCommand]
    private void SelectCategory(Category? category)
    {
        _selectedCategoryId = category?.Id;
        OnPropertyChanged(nameof(SelectedCategory));
        // A category filter changes whether moving tiles is allowed, so the availability and its
        // hint are refreshed before reloading.
        RefreshArrangeAvailability();
        _ = LoadProductsAsync();
    }

    /// <summary>
    /// Every keystroke reloads the grid. Loads are serialised through the gate, so a burst of
    /// typing runs its loads one after another.
    /// </summary>
    partial void OnSearchTextChanged(string value)
    {
        RefreshArrangeAvailability();
        _ = LoadProductsAsync();
    }

    /// <summary>
    /// Turns search results into grid rows. It resolves packs to their parent jars, reads stock
    /// here and in other locations, fills the image cache, then rebuilds Products. It ends by
    /// giving cart lines the freshly read stock.
    /// </summary>
    private async Task PopulateProductRowsAsync(IReadOnlyList<Product> results)
    {
        var orgId = session.OrganizationId;

        // Only the jar a tile's pack comes from: a tile is never a pack itself — packs
        // are not found by this search — so nothing listed is the parent of another.
        var onPage = results.ToDictionary(p => p.Id);
        // Parents already on the page are not fetched again. Two packs of the same jar whose
        // parent is not on the page add its id only once.
        var parents = results.Where(p => p.PackOfProductId is { } parent && !onPage.ContainsKey(parent))
                             .Select(p => p.PackOfProductId!.Value).Distinct().ToList();
        // With no parent to fetch, the repository is not called at all.
        var parentsById = parents.Count == 0
            ? new Dictionary<Guid, Product>()
            : (await productRepo.GetByIdsAsync(parents)).ToDictionary(p => p.Id);
        // Looks a pack's parent up on the page first, then among the fetched parents. It gives
        // null when the product is not a pack or its parent was not found.
        Product? ParentOf(Product pack) => pack.PackOfProductId is { } parent
            ? onPage.TryGetValue(parent, out var inPage) ? inPage : parentsById.GetValueOrDefault(parent)
            : null;

        var tiles = new List<(Product Tile, Product? Pack)>();
        foreach (var product in results)
        {
            // A product that is not a pack is shown as itself, with no pack attached.
            if (!product.IsPack)
            {
                tiles.Add((product, null));
                continue;
            }

            var parent = ParentOf(product);
            // A pack is shown as its parent's tile with the pack attached. It is dropped when the
            // parent is missing, inactive, deleted, or itself a pack.
            if (parent is not null && parent.Active && !parent.IsDeleted && !parent.IsPack)
                tiles.Add((parent, product));
        }

        // Stock is read per parent product, so a jar and its pack on the same page share one id.
        var ids = tiles.Select(t => t.Tile.Id).Distinct().ToList();
        var otherStocks = new List<(Guid Id, string Name, IReadOnlyDictionary<Guid, decimal> Stocks)>();
        // The bring-from-elsewhere action needs the transfer launcher and the transfer permission.
        // Without them the other locations are still listed, but no source is picked.
        var canBring = transfers is not null && session.Can("inventory.transfer");

        // The numbers each tile reads: for every tile, the sum of its whole location —
        // bulk, open package and everything counted per package. The pack is never
        // counted on its own: it holds the very same stock as its parent.
        var (stocks, hereLocationId, levels) =
            await PosCartStock.ReadAsync(orgId, ids, movementRepo, currentRegister, locationRepo);
        // Other locations are read only when the counter's own location is known. Each one is a
        // separate query, and the counter's own location is skipped because its stock is already
        // in stocks.
        if (hereLocationId is { } hereId)
        {
            _hereLocationId = hereId;
            foreach (var level in levels.Where(l => l.Id != hereId))
            {
                otherStocks.Add((level.Id, level.Name,
                    await movementRepo.SumQuantityByProductsInLocationAsync(orgId, ids, level.Id)));
            }
        }

        // Every tile's image is a single query of its own; for the whole page at once
        // instead. The thumbnail, not the image: a tile is small, and the original is a
        // phone photo.
        await PrimeImagesAsync(orgId, [.. tiles.Select(t => (t.Pack ?? t.Tile).Id).Concat(ids).Distinct()]);

        // The grid is emptied only after every await above has finished, so it never shows half a
        // page while data is still being fetched.
        Products.Clear();

        foreach (var (p, pack) in tiles)
        {
            // Gives the units on hand for the parent product and the stock figure to show, which
            // for a pack tile is worked out from the parent's units.
            var (unitsOnHand, stock) = PosCartStock.For(p, pack, stocks);
            if (!PosStockPolicy.IsVisible(stock, _outOfStockMode))
                continue;               // hidden by the out-of-stock policy

            // When a pack is shown, its price and pin state are the pack's own. The row still
            // carries the parent as its Product.
            var tile = pack ?? p;
            var price = await GetUnitPriceAsync(tile.Id);
            var outOfStock = PosStockPolicy.IsOutOfStock(stock);
            var sellable = PosStockPolicy.IsSellable(stock, _outOfStockMode);

            string? elsewhere = null;
            Guid? bringBest = null;
            // The other-locations text is built only for an out-of-stock tile that is not a pack.
            if (outOfStock && pack is null && otherStocks.Count > 0)
            {
                // Each location with positive stock becomes one phrase. The phrases are joined
                // with commas and followed by the as-of-last-sync note.
                var heldIn = otherStocks.Where(o => o.Stocks.GetValueOrDefault(tile.Id) > 0)
                    .Select(o => string.Format(CultureInfo.CurrentCulture, loc.Get("Str_POS_InOtherLocation"),
                        CatalogTextFormat.Quantity(o.Stocks[tile.Id], CultureInfo.CurrentCulture), o.Name)).ToList();
                if (heldIn.Count > 0)
                    elsewhere = string.Join(", ", heldIn) + " " + loc.Get("Str_POS_AsOfLastSync");

                if (canBring && heldIn.Count > 0)
                {
                    // The source offered is the location holding the most. With 3 in one store and
                    // 7 in another, the second is chosen. MaxBy cannot return null here because at
                    // least one location was found holding stock.
                    bringBest = otherStocks.Where(o => o.Stocks.GetValueOrDefault(tile.Id) > 0)
                        .MaxBy(o => o.Stocks[tile.Id])!.Id;
                }
            }

            // A pack tile falls back to its parent's image when the pack has none.
            var image = pack is null
                ? imageCache.Find(p.Id)
                : imageCache.Find(pack.Id) ?? imageCache.Find(p.Id);
            Products.Add(new PosProductRow(
                p, price, stock, _cupCode, tile.IsPinned, image,
                outOfStock, sellable, elsewhere, bringBest, pack, unitsOnHand));
        }

        // Runs after Products is rebuilt, so cart lines take the stock just read rather than what
        // they had when they were added.
        RefreshCartUnitsOnHand();
    }

    /// <summary>
    /// Fetches what the grid does not already hold, with one query.
    /// A negative answer is remembered as well: a product with no image yet
    /// must not cost the grid a query every time it is filtered.
    /// </summary>
    private async Task PrimeImagesAsync(Guid organizationId, IReadOnlyList<Guid> productIds)
    {
        // MissingFrom leaves out ids the cache already holds or already knows have no image. When
        // nothing is left, no query is made.
        var missing = imageCache.MissingFrom(productIds);
        if (missing.Count == 0) return;

        imageCache.Prime(await productImageRepo.GetThumbnailsAsync(organizationId, missing));
        // Called after Prime with the full list that was asked for.
        imageCache.MarkAbsent(missing);
    }

    /// <summary>
    /// Opens the bring-to-the-counter drawer: pull the product out of somewhere
    /// else instead of coming back for it later.
    /// </summary>
    [RelayCommand]
    private void Bring(PosProductRow? row)
    {
        // Ignored while arranging, when no location holds the product, or when transfers are
        // unavailable. The destination is the counter's location as last loaded, and it may be
        // null.
        if (IsArranging || row?.BringFromLocationId is not { } storeId || transfers is null) return;
        transfers.Open(new TransferRequest(row.Product.Id, storeId, _hereLocationId));
    }

    /// <summary>
    /// Adds one of the tapped tile to the cart. It honours the out-of-stock policy and the stock
    /// cap, and prices the line at cost when the cart is selling at cost.
    /// </summary>
    [RelayCommand]
    private async Task AddToCart(PosProductRow? row)
    {
        // While arranging, a tap on a tile is a gesture, not a sale.
        if (IsArranging) return;

        if (!row.CanSell)
        {
            StatusMessage = string.Format(CultureInfo.CurrentCulture,
                loc.Get("Str_POS_OutOfStockBlocked"), row.TileName);
            StatusIsError = true;
            return;
        }

        // A line is matched on both the product and the pack, so a single jar and a pack of that
        // jar become separate lines.
        var existing = Cart.FirstOrDefault(i => i.Product?.Id == row.Product.Id && i.Pack?.Id == row.Pack?.Id);
        var parentId = row.Product.Id;

        // The cap is counted in units: a pack adds its units per pack, and a plain product adds 1.
        if (!FitsOneMore(parentId, row.UnitsOnHand, row.Pack?.UnitsPerPack ?? 1))
        {
            ReportStockCap(row.TileName, parentId, row.UnitsOnHand, row.Pack?.UnitsPerPack ?? 1);
            return;
        }

        // An existing line only grows. It keeps the unit price it was added with.
        if (existing != null)
        {
            existing.Quantity++;
            NotifyCartChanged();
            return;
        }

        // At cost, the line is priced at the rounded unit cost times the units in the pack. A unit
        // cost of 1.255 rounds to 1.26, so a pack of 6 costs 7.56. An unknown cost prices the line
        // at 0.
        var cost = IsAtCost ? await UnitCostAsync(row.Product.Id) : (decimal?)null;
        var unitPrice = IsAtCost ? Math.Round((cost ?? 0m) * (row.Pack?.UnitsPerPack ?? 1), 2, MidpointRounding.AwayFromZero) : row.Price;
        // The line takes the units on hand from the row, so the cap can be checked later without
        // the grid.
        Cart.Add(Track(new CartItem(row.Product, row.Pack, unitPrice, row.Stock, _cupCode) { UnitsOnHand = row.UnitsOnHand }));

        // Reported once, here, even though the unit price may not have changed: the
        // operator needs to know the line now reads 0 rather than the shelf price.
        if (IsAtCost && unitPrice == 0m) ReportUnknownCost([row.TileName]);
        NotifyCartChanged();
    }

    /// <summary>
    /// Lines that are not a catalog product: no code scanner can produce one, so they
    /// stay on their own drawer instead of the one that is built around a code.
    /// The drawer only gathers the fields — the cart and the screen's reaction to a
    /// change stay in the view model that owns both.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanAddFreeLine))]
    private async Task AddFreeLine()
    {
        // A null line asks the dialog for a new line. A null answer means the cashier cancelled
        // and nothing changes.
        var draft = await dialogs.ShowCartLineDialogAsync(null, _cupCode);
        if (draft is null) return;

        // This line has no product, so it is never capped by stock and is refused by the write-off
        // commands.
        Cart.Add(Track(new CartItem(draft.Description, draft.Quantity, draft.UnitPrice, _cupCode)));
        NotifyCartChanged();
    }

    /// <summary>
    /// Edits a cart line through the same dialog used for free lines.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanEditLine))]
    private async Task EditLine(CartItem? item)
    {
        // The existing line is passed in so the dialog opens already filled with its values.
        var draft = await dialogs.ShowCartLineDialogAsync(item, _cupCode);
        if (draft is null) return;

        // The line is changed in place, so it keeps its position in the cart and stays the same
        // object everywhere it is referenced.
        item.Description = draft.Description;
        item.Quantity = draft.Quantity;
        item.UnitPrice = draft.UnitPrice;
        NotifyCartChanged();
    }

    /// <summary>Hands the line a sentence to describe itself with when it cannot be sold.</summary>
    private CartItem Track(CartItem item)
    {
        // The format string is taken from the current language each time a line is created.
        item.ShortageNoteFormat = loc.Get("Str_POS_LineShortStock");
        return item;
    }

    /// <summary>
    /// Resolves the price in the base currency.
    /// </summary>
    private async Task<decimal> GetUnitPriceAsync(Guid productId)
    {
        // Without a base currency loaded there is no price to resolve.
        return _baseCurrency is null
            ? 0m
            : await priceResolver.ResolveAsync(session.OrganizationId, productId, _baseCurrency);
    }

    /// <summary>
    /// Adds one to a cart line. Product lines are capped by stock; free lines are not.
    /// </summary>
    [RelayCommand]
    private void IncreaseQuantity(CartItem? item)
    {
        // A free line has no product behind it: nothing to cap it by.
        if (item?.Product is { } product)
        {
            if (!FitsOneMore(product.Id, item.UnitsOnHand, item.UnitsPerPack))
            {
                ReportStockCap(item.Description, product.Id, item.UnitsOnHand, item.UnitsPerPack);
                return;
            }
        }

        item.Quantity++;
        NotifyCartChanged();
    }

    /// <summary>
    /// Whether one more of these fits without pushing the product past what is
    /// on the shelf — counting every jar of the product, not just this row.
    /// A product whose stock is not on this device skips the check rather than
    /// being blocked on something it cannot know.
    /// </summary>
    private bool FitsOneMore(Guid parentId, decimal? unitsOnHand, decimal unitsPerItem)
    {
        // Counts, in units, every cart line of the product, packs included. Two single jars plus
        // one line of one 6-pack count as 8 units taken. Whether one more item fits is then up to
        // the stock policy, given the units on hand and the units that item would add.
        var takenByCart = Cart.Where(i => i.Product?.Id == parentId).Sum(i => i.Quantity * i.UnitsPerPack);
        return PosStockPolicy.CanAddOne(unitsOnHand, _outOfStockMode, takenByCart, unitsPerItem);
    }

    /// <summary>
    /// Hands every cart line the stock its product shows in the freshly loaded grid,
    /// so the stock check reads the shelf there is now, not the one there was when
    /// the line was added. Matched by product.
    /// </summary>
    private void RefreshCartUnitsOnHand()
    {
        // Only products on the current page are updated. A cart line whose product is filtered out
        // of the grid keeps the stock it had before. Pack lines take their parent's units, because
        // every row's Product is the parent.
        foreach (var row in Products)
            foreach (var line in Cart.Where(i => i.Product?.Id == row.Product.Id))
                line.UnitsOnHand = row.UnitsOnHand;
    }

    /// <summary>
    /// Tells the cashier how many more fit. Units not yet in the cart are floored at zero and
    /// divided into whole packs. With 20 on hand, 18 taken and packs of 4, that is 2 units left and
    /// 0 packs. A plain product shows the remaining units as they are, fractions included. Unknown
    /// stock counts as 0.
    /// </summary>
    private void ReportStockCap(string name, Guid parentId, decimal? unitsOnHand, decimal unitsPerItem)
    {
        var taken = Cart.Where(i => i.Product?.Id == parentId).Sum(i => i.Quantity * i.UnitsPerPack);
        var restingOnHand = Math.Max(0m, unitsOnHand.GetValueOrDefault() - taken);
        var addable = unitsPerItem > 1m ? Math.Floor(restingOnHand / unitsPerItem) : restingOnHand;

        StatusMessage = string.Format(CultureInfo.CurrentCulture,
            loc.Get("Str_POS_StockCapReached"), name, CatalogTextFormat.Quantity(addable, CultureInfo.CurrentCulture));
        StatusIsError = true;
    }

    /// <summary>
    /// Sets a line's quantity to a typed value. Zero or less removes the line; otherwise the value
    /// must suit the line's unit.
    /// </summary>
    [RelayCommand]
    private void SetQuantity(QuantityChange? change)
    {
        // Handed up from the change sheet under the cart, never derived from the
        // bound quantity: reading it back while the field is being typed in would
        // snap the field mid-word.
        if (change?.Target is not CartItem item || !Cart.Contains(item)) return;
        // Setting the quantity it already has changes nothing and raises no notifications.
        if (change.Quantity == item.Quantity) return;

        if (change.Quantity <= 0)
        {
            Cart.Remove(item);
            NotifyCartChanged();
            return;
        }

        // A pack is whole: there is no half of one.
        var check = item.Pack != null
            ? QuantityRules.Check(change.Quantity, allowsFraction: false)
            : QuantityRules.Check(change.Quantity, item.Product?.UnitOfMeasure);
        // Units such as 0.25 of a pack, or more decimals than the unit of measure allows, are
        // refused with the matching message. The quantity is left as it was.
        if (check != QuantityCheck.Ok)
        {
            StatusMessage = loc.Get(check == QuantityCheck.NotWhole
                ? "Str_Common_QuantityMustBeWhole" : "Str_Common_QuantityTooPrecise");
            StatusIsError = true;
            return;
        }

        // The typed value is not checked against stock here; only the add and increase commands
        // apply the cap.
        item.Quantity = change.Quantity;
        NotifyCartChanged();
    }

    /// <summary>
    /// Subtracts one unit. A line at 1 or less is removed instead: 1.5 becomes 0.5, and a line at
    /// 0.5 is removed.
    /// </summary>
    [RelayCommand]
    private void DecreaseQuantity(CartItem? item)
    {
        if (item != null && item.Quantity > 1) item.Quantity--;
        else if (item != null) Cart.Remove(item);
        NotifyCartChanged();
    }

    /// <summary>
    /// Removing a line that is not in the cart, or a null line, still republishes the cart.
    /// </summary>
    [RelayCommand]
    private void RemoveItem(CartItem? item)
    {
        if (item != null) Cart.Remove(item);
        NotifyCartChanged();
    }

    /// <summary>
    /// Empties the cart through the cart service.
    /// </summary>
    [RelayCommand]
    private void ClearCart()
    {
        cart.Clear();
        NotifyCartChanged();
    }

    /// <summary>
    /// Parks the cart as an unpaid order for someone else to pay later. No cash moves:
    /// the shift total only counts what the till actually took.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSaveAsOrder))]
    private async Task SaveAsOrder()
    {
        // Saves the cart as an unpaid order. The dialog is told whether a shift is open, because
        // taking a payment straight away needs one.
        if (Cart.Count == 0 || IsProcessing || _cupCurrencyId is null) return;

        var answer = await dialogs.ShowSaveAsOrderDialogAsync(HasActiveShift, _preferredCustomerId);
        if (answer is null) return;

        IsProcessing = true;
        StatusMessage = string.Empty;
        StatusIsError = false;
        try
        {
            // An order is in the base currency at rate 1 and starts undelivered. It keeps the
            // at-cost flag so the document shows how it was priced.
            var order = new Sale
            {
                OrganizationId = session.OrganizationId,
                CreatedByUserId = session.UserId,
                CustomerId = answer.CustomerId,
                CurrencyId = _cupCurrencyId.Value,
                AppliedExchangeRate = 1,
                Total = CartTotal,
                DueDate = answer.DueDate,
                Notes = answer.Notes,
                Fulfilment = SaleFulfilment.Pending,
                AtCost = IsAtCost,
            };
            // Each cart line becomes a sale line carrying the new order's id. A free line has no
            // product and no pack.
            foreach (var i in Cart)
                order.Items.Add(ToSaleItem(order.Id, i));

            await saleService.CreateAsync(order);
            // The audit entry is written only after the order is stored. If CreateAsync throws,
            // the catch below reports the error and no entry is written.
            await auditLogger.LogAsync("order.created",
                AuditCategory.Data, string.Format(CultureInfo.CurrentCulture, loc.Get("Str_Audit_OrderCreated"), order.Sequence),
                entityType: nameof(Sale), entityId: order.Id);

            // Worked out before the cart is cleared. It needs both the cashier's request and an
            // open shift.
            var wantsPaymentNow = answer.TakePaymentNow && _activeShift is not null;
            // The cart is emptied before the payment dialog opens. Declining payment then leaves
            // the order saved and unpaid, and the cart ready for the next customer.
            cart.Clear();
            NotifyCartChanged();
            StatusMessage = string.Format(CultureInfo.CurrentCulture, loc.Get("Str_POS_OrderSaved"), order.Sequence);

            if (wantsPaymentNow)
            {
                await TakePaymentNowAsync(order, answer.CustomerName);
            }
        }
        catch (Exception ex)
        {
            StatusMessage = loc.Get("Str_Common_Error") + " " + ex.Message;
            StatusIsError = true;
        }
        finally
        {
            // Reset in finally so a failure does not leave every write command disabled.
            IsProcessing = false;
        }
    }

    /// <summary>
    /// Takes payment on the order just parked, in one continuous operation.
    /// The cashier gets the same payment screen the orders drawer uses, and each
    /// payment taken there is added to the order.
    /// </summary>
    private async Task TakePaymentNowAsync(Sale pendingOrder, string customerName)
    {
        // The shift is checked again because the payment is recorded against it.
        if (_activeShift is null) return;

        // The row shows the order in its own currency's code, falling back to the base code.
        var row = new SaleRow(pendingOrder, customerName, CurrencyCodeOf(pendingOrder.CurrencyId));

        var result = await dialogs.ShowOrderPaymentDialogAsync(row, _activeShift.Id, false);
        // A dismissed dialog leaves the order saved without payment, and the status keeps the
        // order-saved message.
        if (result is null) return;

        // Payments are added one at a time. If one fails, those already added stay on the order,
        // and the error reaches SaveAsOrder's catch.
        foreach (var payment in result.Payments)
            await saleService.AddPaymentAsync(pendingOrder.Id, payment);

        StatusMessage = string.Format(CultureInfo.CurrentCulture, loc.Get("Str_POS_OrderSavedWithPayment"),
            pendingOrder.Sequence);
    }

    /// <summary>
    /// An unknown currency id falls back to the base currency's code.
    /// </summary>
    private string CurrencyCodeOf(Guid currencyId) =>
        _currencies.FirstOrDefault(c => c.Id == currencyId)?.Code ?? _cupCode;

    /// <summary>
    /// One cart line as a line of the given sale.
    /// </summary>
    private static SaleItem ToSaleItem(Guid saleId, CartItem line) => new()
    {
        SaleId = saleId,
        ProductId = line.Product?.Id,
        PackId = line.Pack?.Id,
        UnitsPerItem = line.UnitsPerPack,
        Description = line.Description,
        Quantity = line.Quantity,
        UnitPrice = line.UnitPrice,
        Subtotal = line.Subtotal,
    };

    /// <summary>
    /// Saving as an order needs lines, no write in progress, and a cart that is not already an
    /// order.
    /// </summary>
    private bool CanSaveAsOrder() => Cart.Count > 0 && !IsProcessing && CanTakeOrders;

    /// <summary>
    /// Write-offs from the counter need the write-off service and its permission. Gifts, house use
    /// and selling at cost share this check.
    /// </summary>
    public bool CanStockActions => writeOffs is not null && session.Can("inventory.writeoff");
    public bool CanGiveAway => CanStockActions;
    public bool ShowTakeOutMenu => CanStockActions || CanTakeOrders;

    /// <summary>
    /// Gifts, house use and selling at cost share one availability, so all three are raised
    /// together.
    /// </summary>
    private void NotifyStockActionsChanged()
    {
        GiveAwayCommand.NotifyCanExecuteChanged();
        HouseConsumptionCommand.NotifyCanExecuteChanged();
        SellAtCostCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// A gift leaves the shelf through the same write-off that an expired or broken
    /// product does — on its own reason, without charging, a customer, or the
    /// shift's sales. Products only: a free line names nothing in stock to take.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanGiveAwayNow))]
    private Task GiveAway() => WriteOffCartAsync(
        "gift", "Str_POS_GiveAway", "Str_POS_GiveAwayAsk",
        "Str_POS_GiveAwayDo", "Str_POS_GiveAwayDone");

    /// <summary>
    /// House use is the same write-off as a gift, with its own reason and its own texts.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanGiveAwayNow))]
    private Task HouseConsumption() => WriteOffCartAsync(
        "house", "Str_POS_HouseUse", "Str_POS_HouseUseAsk",
        "Str_POS_HouseUseDo", "Str_POS_HouseUseDone");

    /// <summary>
    /// Writes the cart off stock under the given reason. When the cart was opened from an order,
    /// that order is cancelled in the same step. The keys name the confirmation's title, question,
    /// button and done message.
    /// </summary>
    private async Task WriteOffCartAsync(string reasonKey, string titleKey, string askKey,
        string doKey, string doneKey)
    {
        if (writeOffs is null || Cart.Count == 0 || IsProcessing) return;

        // A single free line blocks the whole write-off, and nothing leaves the shelf.
        if (Cart.Any(l => l.Product is null))
        {
            StatusMessage = loc.Get("Str_POS_GiveAwayFreeLine");
            StatusIsError = true;
            return;
        }

        // Opened from an order, the stock is about to leave and the order is about
        // to be cancelled: both behind one confirmation, so undoing the removal is
        // simply dismissing the screen.
        Sale? order = null;
        if (Target is { } target)
        {
            // The order is read fresh, because it may have been settled or removed on another
            // device while the cart was open.
            order = await saleRepo.GetByIdAsync(target.SaleId);
            if (order is null || !order.IsOpen)
            {
                StatusMessage = loc.Get("Str_POS_EditingOrderGone");
                StatusIsError = true;
                cart.Clear();
                NotifyCartChanged();
                return;
            }

            // An order that already took money is not written off: the payment
            // would have nowhere to go back to.
            if (order.AmountPaid > 0)
            {
                StatusMessage = loc.Get("Str_POS_OrderHasPayments");
                StatusIsError = true;
                return;
            }
        }

        // A declined confirmation writes off nothing and cancels nothing.
        if (!await dialogs.ConfirmAsync(loc.Get(titleKey), loc.Get(askKey), loc.Get(doKey)))
            return;

        IsProcessing = true;
        StatusMessage = string.Empty;
        StatusIsError = false;
        try
        {
            var org = session.OrganizationId;
            // The source is the counter's location when the grid found one, otherwise the
            // organisation's default location. The lines are grouped per product in units: three
            // single jars plus one pack of 6 of the same jar make a single line of 9.
            var source = _hereLocationId is { } here && here != Guid.Empty
                ? here : DefaultLocation.IdFor(org);

            // One line per product: two counter lines of the same jar are one number.
            var doc = await writeOffs.WriteOffAsync(org, source,
                WriteOffReason.DerivedId(org, reasonKey),
                [.. Cart.GroupBy(l => l.Product!.Id).Select(g =>
                    new WriteOffRequestLine(g.Key, g.Sum(l => l.Quantity * l.UnitsPerPack)))],
                session.UserId);

            // The order is cancelled only after the write-off succeeds. A failed write-off leaves
            // the order open and lands in the catch.
            if (order is not null)
            {
                await saleService.CancelAsync(order.Id, session.UserId,
                    loc.Get("Str_POS_OrderCancelledByWriteOff"));
                await auditLogger.LogAsync("order.cancelled",
                    AuditCategory.Data, string.Format(CultureInfo.CurrentCulture,
                        loc.Get("Str_Audit_OrderCancelled"), order.Sequence),
                    entityType: nameof(Sale), entityId: order.Id);
            }

            cart.Clear();
            NotifyCartChanged();
            // The done message names the write-off document's code.
            StatusMessage = string.Format(CultureInfo.CurrentCulture, loc.Get(doneKey), doc.Code);
            // The grid reloads so the written-off stock shows. It is not awaited, so IsProcessing
            // is cleared straight away.
            _ = LoadProductsAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = loc.Get("Str_Common_Error") + " " + ex.Message;
            StatusIsError = true;
        }
        finally
        {
            IsProcessing = false;
        }
    }


    /// <summary>
    /// Requires the stock-action permission and service, at least one line, and no write in
    /// progress.
    /// </summary>
    private bool CanGiveAwayNow() => CanStockActions && Cart.Count > 0 && !IsProcessing;

    /// <summary>
    /// Re-prices the cart to what the stock costs, so the existing checkout can take the
    /// money: the conversion, the change and the sale are the same operations a normal
    /// sale goes through. Only product lines are repriced: a free line has no stock cost.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanGiveAwayNow))]
    private async Task SellAtCost()
    {
        // Reprices every product line to its stock cost and marks the cart as selling at cost. For
        // an order, it refuses if the new total would fall below what has already been paid.
        if (Cart.Count == 0 || IsProcessing) return;

        var unknown = new List<string>();
        var repriced = new List<(CartItem Item, decimal UnitPrice)>();

        // The loop runs over a copy because it awaits between lines, and the cart could change
        // during those awaits.
        foreach (var line in Cart.Where(l => l.Product is not null).ToList())
        {
            // A pack costs the same jar as its parent, times the units it holds.
            var cost = await UnitCostAsync(line.Product!.Id);

            // The unit cost, already rounded to cents, times the units in the pack, rounded again.
            // An unknown cost reprices the line to 0 and its name is reported.
            repriced.Add((line, Math.Round((cost ?? 0m) * line.UnitsPerPack, 2, MidpointRounding.AwayFromZero)));
            if (cost is null) unknown.Add(line.Product.Name);
        }

        // Repricing an order below what it has already been paid would strand an
        // amount the order cannot give back.
        if (Target is { } target)
        {
            // New prices are only collected at this point, so a refusal below leaves every line as
            // it was.
            var sale = await saleRepo.GetByIdAsync(target.SaleId);
            // Product lines are counted at their new cost and free lines at their current
            // subtotal. If an order has already taken 50 and the cost total is 40, the repricing
            // is refused.
            var cartCost = Cart.Sum(l =>
            {
                var priced = repriced.FirstOrDefault(r => r.Item == l);
                return priced.Item is null ? l.Subtotal : priced.UnitPrice * l.Quantity;
            });
            if (sale is not null && sale.AmountPaid > cartCost)
            {
                StatusMessage = loc.Get("Str_POS_AtCostBelowPaid");
                StatusIsError = true;
                return;
            }
        }

        // Prices are applied only after every check has passed.
        foreach (var (item, unitPrice) in repriced)
            item.UnitPrice = unitPrice;

        IsAtCost = true;
        StatusMessage = string.Empty;
        StatusIsError = false;
        // The unknown-cost warning replaces the cleared status, so the operator sees which lines
        // now read 0.
        if (unknown.Count > 0) ReportUnknownCost(unknown);
        NotifyCartChanged();
    }

    /// <summary>
    /// The cost of one unit of the product, rounded to cents; null when it is not known.
    /// </summary>
    private async Task<decimal?> UnitCostAsync(Guid productId) =>
        costs is null
            ? null
            : (await costs.ResolveUnitCostAsync(session.OrganizationId, productId)) is { } cost
                ? Math.Round(cost, 2, MidpointRounding.AwayFromZero)
                : null;

    /// <summary>
    /// Lists the product names in a single message.
    /// </summary>
    private void ReportUnknownCost(IEnumerable<string> names)
    {
        StatusMessage = string.Format(CultureInfo.CurrentCulture,
            loc.Get("Str_POS_AtCostUnknown"), string.Join(", ", names));
        StatusIsError = true;
    }

    /// <summary>
    /// Writes the cart back into the order it was opened from: the order is the
    /// thing being edited, not a new sale.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSaveOrderChanges))]
    private async Task SaveOrderChanges()
    {
        // Writes the cart back into its order, clears the cart, and confirms with the order's
        // sequence.
        if (Target is not { } target) return;

        IsProcessing = true;
        StatusMessage = string.Empty;
        StatusIsError = false;

        try
        {
            // A null result means the order was gone or closed. That path has already cleared the
            // cart and reported it.
            if (await PersistOrderLinesAsync(target, audit: true) is not null)
            {
                cart.Clear();
                NotifyCartChanged();
                StatusMessage = string.Format(CultureInfo.CurrentCulture, loc.Get("Str_POS_OrderUpdated"), target.Sequence);
            }
        }
        catch (Exception ex)
        {
            StatusMessage = loc.Get("Str_Common_Error") + " " + ex.Message;
            StatusIsError = true;
        }
        finally
        {
            IsProcessing = false;
        }
    }

    /// <summary>
    /// Replaces the order's total and all of its lines with the cart. The at-cost flag is only ever
    /// set here, never cleared. It returns null, after clearing the cart, when the order no longer
    /// exists or is no longer open.
    /// </summary>
    private async Task<Sale?> PersistOrderLinesAsync(CartTarget target, bool audit)
    {
        var order = await saleRepo.GetByIdAsync(target.SaleId);
        if (order is null || !order.IsOpen)
        {
            // Gone or settled from another device while the cart was open here.
            StatusMessage = loc.Get("Str_POS_EditingOrderGone");
            StatusIsError = true;
            cart.Clear();
            NotifyCartChanged();
            return null;
        }

        order.Total = CartTotal;
        if (IsAtCost) order.AtCost = true;   // repriced to cost: say so on the document
        // Lines are rebuilt from scratch rather than matched, so a removed cart line disappears
        // from the order.
        order.Items.Clear();
        foreach (var i in Cart)
            order.Items.Add(ToSaleItem(order.Id, i));

        order.UpdatedAt = DateTime.UtcNow;
        await saleRepo.SaveAsync(order);

        if (audit)
            await auditLogger.LogAsync("order.updated",
                AuditCategory.Data, string.Format(CultureInfo.CurrentCulture, loc.Get("Str_Audit_OrderUpdated"), order.Sequence),
                entityType: nameof(Sale), entityId: order.Id);

        return order;
    }

    /// <summary>
    /// Saving changes needs an order being edited, at least one line, and no write in progress.
    /// </summary>
    private bool CanSaveOrderChanges() => IsEditingOrder && Cart.Count > 0 && !IsProcessing;

    /// <summary>
    /// Drops the edit by emptying the cart. The order itself is not touched.
    /// </summary>
    [RelayCommand]
    private void DiscardOrderEdit()
    {
        cart.Clear();
        NotifyCartChanged();
        StatusMessage = string.Empty;
        StatusIsError = false;
    }

    /// <summary>
    /// Takes payment for the cart as a new sale, or hands over to CheckoutOrderAsync when the cart
    /// is an order.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanCheckout))]
    private async Task Checkout()
    {
        if (Cart.Count == 0 || IsProcessing) return;

        // Re-checked at the moment of the sale, not at screen entry: the shift may
        // have been closed elsewhere while the cashier was still filling the cart.
        await RefreshShiftAsync();
        if (_activeShift is null)
        {
            StatusMessage = loc.Get("Str_POS_CheckoutNoShift");
            StatusIsError = true;
            return;
        }

        // Without a base currency there is nothing to price the sale in, so checkout stops without
        // a message.
        if (_cupCurrencyId is null) return;

        // Settling a tab runs the same payment pipeline as a sale, just without
        // creating a Sale — its own method keeps the two from tangling.
        if (Target is { } target)
        {
            await CheckoutOrderAsync(target);
            return;
        }

        // The dialog gets the cart total, the currencies, a rate table read once, the payment
        // accounts, whether customers are in use, and the live total. The live total lets a cart
        // change made while the dialog is open reach it.
        var checkout = await dialogs.ShowCheckoutDialogAsync(CartTotal, _currencies,
            await BuildRatesToBaseAsync(),
            await paymentAccountRepo.GetAllAsync(session.OrganizationId),
            _useCustomers, _checkoutTotal);
        // The cart is checked again because it may have been emptied while the dialog was open.
        if (checkout is null || Cart.Count == 0) return;

        IsProcessing = true;
        StatusMessage = string.Empty;
        StatusIsError = false;

        try
        {
            // The ticket prints the cart as it was charged, captured before the cart is cleared.
            var cartSnapshot = Cart.ToList();

            // Captured before the cart is cleared, because clearing it resets IsAtCost.
            var checkoutAtCost = IsAtCost;
            // Uses the id the dialog already chose when it chose one, otherwise a new one. The
            // lines come from the snapshot, and a confirmed payment is stamped with the current
            // time.
            var sale = new Sale
            {
                Id = checkout.SaleId ?? Guid.NewGuid(),
                OrganizationId = session.OrganizationId,
                RegisteredInShiftId = _activeShift!.Id,
                CreatedByUserId = session.UserId,
                CurrencyId = _cupCurrencyId.Value,
                AppliedExchangeRate = 1,
                // One key per sale, chosen before the round trip, so a repeated
                // submit can be recognised as the sale already recorded.
                IdempotencyKey = Guid.NewGuid().ToString(),
                CustomerId = checkout.CustomerId,
                Total = CartTotal,
                AtCost = checkoutAtCost,
                Items = [.. cartSnapshot.Select(i => new SaleItem
                {
                    ProductId = i.Product?.Id,
                    PackId = i.Pack?.Id,
                    UnitsPerItem = i.UnitsPerPack,
                    Description = i.Description,
                    Quantity = i.Quantity,
                    UnitPrice = i.UnitPrice,
                    Subtotal = i.Subtotal,
                })],
                Payments = [.. checkout.Payments.Select(p => new SalePayment
                {
                    OrganizationId = session.OrganizationId,
                    ShiftId = _activeShift.Id,
                    Method = p.Method,
                    Amount = p.Amount,
                    CurrencyId = p.CurrencyId,
                    AppliedRate = p.AppliedRate,
                    PaymentAccountId = p.PaymentAccountId,
                    Reference = p.Reference,
                    QrReference = p.QrReference,
                    ConfirmedAt = p.Confirmed ? DateTime.UtcNow : null,
                })],
            };

            await saleService.CreateAsync(sale);
            // The cart is cleared only after the sale is stored. A failure keeps the cart, so the
            // cashier can try again.
            cart.Clear();
            NotifyCartChanged();
            // A sale still waiting for a payment says so. Otherwise the message shows the sale
            // number, plus the change when the dialog worked some out.
            StatusMessage = sale.PaymentState == PaymentState.PendingConfirmation
                ? loc.Get("Str_POS_Transfer_Waiting")
                : checkout.Change > 0m
                    ? string.Format(loc.Get("Str_POS_SaleOkChange"), SalePresentation.Number(sale), $"{checkout.Change:N2} {_cupCode}")
                    : string.Format(loc.Get("Str_POS_SaleOkNumber"), SalePresentation.Number(sale));
            // The grid reloads so the sold stock shows. It is not awaited.
            _ = LoadProductsAsync();

            // A sale still awaiting payment is announced to the pending-payments monitor straight
            // away.
            if (sale.PaymentState == PaymentState.PendingConfirmation)
                await pendingPayments.RefreshAsync();

            // Printing is not awaited. It works from the snapshot, because the cart has already
            // been cleared.
            _ = AutoPrintTicketAsync(sale, cartSnapshot, checkout);
        }
        catch (Exception ex)
        {
            StatusMessage = loc.Get("Str_Common_Error") + " " + ex.Message;
            StatusIsError = true;
        }
        finally
        {
            IsProcessing = false;
        }
    }

    /// <summary>
    /// Charges the open order the cart was opened from. The lines are saved first;
    /// what is left to pay goes through the checkout dialog, and an order with
    /// nothing left to pay is only confirmed and delivered.
    /// </summary>
    private async Task CheckoutOrderAsync(CartTarget target)
    {
        // Charging an order needs the order actions and an open shift. Without either, nothing
        // happens.
        if (orderActions is null || _activeShift is null) return;

        IsProcessing = true;
        StatusMessage = string.Empty;
        StatusIsError = false;

        try
        {
            var order = await PersistOrderLinesAsync(target, audit: true);
            if (order is null) return;

            // Stored so that NotifyCartChanged publishes only the balance to an open dialog. With
            // a total of 120 and 50 already paid, the dialog asks for 70. Trimming the cart to 40
            // while it is open publishes 0.
            _orderPaid = order.AmountPaid;
            // Floored at zero, so an order paid beyond its current total is treated as having
            // nothing left to pay.
            var balance = Math.Max(CartTotal - _orderPaid, 0m);

            CheckoutResult? checkout = null;
            if (balance > 0m)
            {
                var ratesToBase = await BuildRatesToBaseAsync();
                var accounts = await paymentAccountRepo.GetAllAsync(session.OrganizationId);
                // The amount asked for is the balance, not the full total. Customer selection is
                // turned off, because the order already has its customer.
                checkout = await dialogs.ShowCheckoutDialogAsync(balance, _currencies, ratesToBase, accounts,
                    false, _checkoutTotal, true);
                if (checkout is null || Cart.Count == 0) return;

                // The cart may have changed while the dialog was open.
                if (await PersistOrderLinesAsync(target, audit: false) is null) return;
            }
            else if (!await dialogs.ConfirmAsync(loc.Get("Str_Orders_ConfirmDeliverTitle"),
                         string.Format(CultureInfo.CurrentCulture, loc.Get("Str_Orders_ConfirmDeliverMessage"),
                             SalePresentation.Number(order), target.CustomerName),
                         loc.Get("Str_Orders_Deliver")))
            {
                return;
            }

            // The order is delivered unless the dialog asked to keep it open. A fully paid order,
            // which opens no dialog, is always delivered.
            var deliver = checkout is null || !checkout.KeepOpen;
            var snapshot = Cart.ToList();
            // An order with nothing left to pay is charged with no payment lines.
            var charged = await orderActions.ChargeAsync(target.SaleId, order.Sequence, _activeShift.Id,
                checkout?.Payments ?? Array.Empty<CheckoutPaymentLine>(), deliver);

            cart.Clear();
            NotifyCartChanged();
            StatusMessage = string.Format(CultureInfo.CurrentCulture,
                loc.Get(deliver ? "Str_POS_OrderCharged" : "Str_POS_OrderChargedOpen"), order.Sequence);

            // The grid reloads only when the order was delivered.
            if (deliver)
                _ = LoadProductsAsync();

            // A ticket is printed only when the charge returned a sale and a dialog took payments.
            if (charged is not null && checkout is not null)
                _ = AutoPrintTicketAsync(charged, snapshot, checkout);
        }
        catch (Exception ex)
        {
            StatusMessage = loc.Get("Str_Common_Error") + " " + ex.Message;
            StatusIsError = true;
        }
        finally
        {
            // Reset whatever the outcome, so the next sale publishes its full cart total.
            _orderPaid = 0;
            IsProcessing = false;
        }
    }

    /// <summary>
    /// The current rate from each tender to the base one, fetched once per checkout so
    /// the dialog recalculates as the cashier types without going back to the database.
    /// </summary>
    private async Task<Dictionary<Guid, decimal>> BuildRatesToBaseAsync()
    {
        // One query per currency that is not the base; the base maps to 1 and a currency with no
        // rate is left out. Without a base currency the table is empty.
        var rates = new Dictionary<Guid, decimal>();
        if (_cupCurrencyId is null) return rates;

        foreach (var currency in _currencies)
        {
            if (currency.Id == _cupCurrencyId)
            {
                rates[currency.Id] = 1m;
                continue;
            }

            var rate = await exchangeRateRepo.GetCurrentAsync(session.OrganizationId, currency.Id, _cupCurrencyId.Value);
            if (rate is not null) rates[currency.Id] = rate.Rate;
        }

        return rates;
    }

    /// <summary>
    /// Prints a finished sale's ticket when automatic printing is on. The sale is
    /// already recorded either way, so a printing mishap is only reported, never
    /// thrown.
    /// </summary>
    private async Task AutoPrintTicketAsync(Sale sale, IReadOnlyList<CartItem> cartSnapshot, CheckoutResult checkout)
    {
        // With no auto-print service the sale simply ends without a ticket.
        if (autoPrint is null) return;

        try
        {
            var items = cartSnapshot
                .Select(i => new ReceiptLineItem(i.Description, i.Quantity, i.UnitPrice, i.Subtotal))
                .ToList();
            // Each payment shows in its own currency's code, falling back to the base code, with
            // its method label reflecting whether it was confirmed.
            var payments = checkout.Payments.Select(p => new ReceiptPaymentLine(
                _currencies.FirstOrDefault(c => c.Id == p.CurrencyId)?.Code ?? _cupCode,
                SalePresentation.PaymentMethodLabel(loc, p.Method, p.Confirmed),
                p.Amount,
                QrReference: p.QrReference)).ToList();

            // The sale's creation time, converted to local time, as day, month, year and 24-hour
            // time.
            var dateText = LocalDay.ToLocal(sale.CreatedAt).ToString("dd/MM/yyyy HH:mm", CultureInfo.CurrentCulture);
            var number = SalePresentation.Number(sale);
            var cashier = session.UserName;
            var baseCode = _cupCode;

            // The builder runs only once the print service supplies the business name. Change is
            // printed only when there is some.
            var printed = await autoPrint.TryPrintAsync(
                businessName => SaleReceiptPrintDocumentBuilder.Build(
                    businessName, number, dateText, cashier, baseCode,
                    items, payments, sale.Total, checkout.Change,
                    checkout.Change > 0m, loc, sale.AtCost),
                loc.Get("Str_POS_ReceiptTitle"));

            // Only a failed status is reported; any other outcome adds nothing to the status.
            if (printed.Status == AutoPrintStatus.Failed)
            {
                logger.LogWarning(printed.Error, "Ticket could not be printed for sale {SaleId}, but the sale itself was already recorded", sale.Id);
                // Appended to whatever the status line shows when printing ends, since the sale's
                // message was set before printing began.
                StatusMessage += " " + string.Format(
                    loc.Get("Str_POS_TicketNotPrinted"),
                    printed.Error?.Message);
            }
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Ticket could not be printed for sale {SaleId}, but the sale itself was already recorded", sale.Id);
            StatusMessage += " " + string.Format(
                loc.Get("Str_POS_TicketNotPrinted"),
                ex.Message);
        }
    }

    /// <summary>
    /// Checkout needs lines, no write in progress, and an open shift.
    /// </summary>
    private bool CanCheckout() => Cart.Count > 0 && !IsProcessing && HasActiveShift;

    /// <summary>
    /// The single point that republishes everything derived from the cart: totals, counts, button
    /// text, the order being edited, and the availability of every cart command. Every cart change
    /// must end here, or the screen and the commands fall out of step with the lines.
    /// </summary>
    private void NotifyCartChanged()
    {
        // An empty cart is not selling at cost: the flag is only valid with lines behind
        // it, and carrying it into the next sale would mark shelf goods as sold at cost.
        if (Cart.Count == 0) IsAtCost = false;

        // Everything left to collect, floored at zero: an order repriced below what
        // it already took would otherwise show a negative balance.
        _checkoutTotal.Publish(Math.Max(CartTotal - _orderPaid, 0m));

        // Target and the editing banner are raised here as well, because emptying the cart can end
        // the editing of an order.
        OnPropertyChanged(nameof(CartTotal));
        OnPropertyChanged(nameof(CartCount));
        OnPropertyChanged(nameof(CartCountText));
        OnPropertyChanged(nameof(HasItems));
        OnPropertyChanged(nameof(CartTotalFormatted));
        OnPropertyChanged(nameof(CheckoutButtonText));
        OnPropertyChanged(nameof(Target));
        OnPropertyChanged(nameof(IsEditingOrder));
        OnPropertyChanged(nameof(CanTakeOrders));
        OnPropertyChanged(nameof(ShowTakeOutMenu));
        OnPropertyChanged(nameof(EditingBanner));
        CheckoutCommand.NotifyCanExecuteChanged();
        SaveAsOrderCommand.NotifyCanExecuteChanged();
        NotifyStockActionsChanged();
        SaveOrderChangesCommand.NotifyCanExecuteChanged();
    }

    // --- Catalogue arrangement --------------------------------------------
    // POS shows the same tiles the products catalogue holds, in the order it keeps, so a
    // tile moved there sits where the cashier already knows to look — and the two screens
    // can never disagree about a number. Pinning is the same flag for the same reason.

    public bool CanArrange => session.Can("catalog.manage");
    /// <summary>
    /// Adjusting prices uses the same catalogue permission as arranging.
    /// </summary>
    public bool CanAdjustPrice => session.Can("catalog.manage");

    /// <summary>
    /// A move is only offered where it means the same thing as reading the order off
    /// the screen: searching hides tiles between the ones being exchanged, and a
    /// filtered grid knows nothing about the tiles filed in another category.
    /// </summary>
    public bool CanReorderGrid => IsArranging && CanArrange
        && string.IsNullOrWhiteSpace(SearchText) && _selectedCategoryId is null;

    /// <summary>
    /// Refreshes whether moves are allowed, and keeps the blocked hint in step with it.
    /// </summary>
    private void RefreshArrangeAvailability()
    {
        OnPropertyChanged(nameof(CanReorderGrid));

        // Tells the operator on screen instead of going quiet: a drag that produces
        // no movement is otherwise indistinguishable from one that was ignored.
        if (IsArranging && !CanReorderGrid)
        {
            StatusMessage = loc.Get("Str_POS_ArrangeBlockedHint");
            StatusIsError = true;
        }
        else if (StatusMessage == loc.Get("Str_POS_ArrangeBlockedHint"))
        {
            StatusMessage = string.Empty;
            StatusIsError = false;
        }
    }

    [ObservableProperty] private bool isArranging;

    /// <summary>
    /// Reloading waits for arranging to end and for no write to be in progress.
    /// </summary>
    partial void OnIsArrangingChanged(bool value)
    {
        // Remote changes that arrived while arranging were held back; apply them now.
        if (!value && _gridStale && !IsProcessing)
            _ = ReloadAfterRemoteChangesAsync();
    }

    /// <summary>
    /// Switches arranging on or off.
    /// </summary>
    [RelayCommand]
    private void ToggleArrange()
    {
        // Switching off is always allowed, so someone who has lost the permission can still leave
        // arranging.
        if (!CanArrange && !IsArranging) return;
        IsArranging = !IsArranging;
        StatusMessage = string.Empty;
        StatusIsError = false;
        RefreshArrangeAvailability();
    }

    /// <summary>
    /// Opens the same drawer the catalogue offers, for the tile under the cursor.
    /// What moves is the customer-facing price, never the cost.
    /// </summary>
    [RelayCommand]
    private async Task AdjustPrice(PosProductRow? row)
    {
        // Only offered while arranging, with the permission and the dialog, and for a real row.
        if (!IsArranging || !CanAdjustPrice || adjustDialog is null || row is null) return;

        var product = row.Tile;
        try
        {
            await adjustDialog.InitializeAsync(product.Id, product.Name);
            if (!await dialogs.ShowCustomDrawerAsync(
                    loc.Get("Str_Products_AdjustPriceTitle"), adjustDialog, DrawerWidth.Standard))
                return;

            // What the grid already holds for this tile is about to be overwritten, and a
            // price that silently disagrees with the drawer it was changed in is worse
            // than none.
            var price = await GetUnitPriceAsync(product.Id);
            // The row is replaced with a copy carrying the new price. If the row is no longer in
            // the grid, IndexOf returns -1 and nothing is replaced.
            var at = Products.IndexOf(row);
            if (at >= 0) Products[at] = row with { Price = price };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogError(ex, "Adjusting the price of {ProductId} from the counter failed", product.Id);
            StatusMessage = ex.Message;
            StatusIsError = true;
        }
    }

    /// <summary>
    /// The number of gestures queued or running, and the task of the last one queued. Each new
    /// gesture waits on that task, which forms the chain.
    /// </summary>
    private int _arrangePending;
    private Task _arrangeTail = Task.CompletedTask;

    public bool IsArrangeBusy => _arrangePending > 0;

    /// <summary>
    /// Runs arrangement gestures one at a time, in the order they were made: each
    /// waits for the one before it instead of being dropped, so a drag arriving a
    /// moment too early still lands.
    /// </summary>
    private Task EnqueueArrange(Func<Task> gesture)
    {
        // Busy is raised only when the count goes from 0 to 1 and back to 0, not for every
        // gesture.
        _arrangePending++;
        if (_arrangePending == 1) OnPropertyChanged(nameof(IsArrangeBusy));

        // Three quick drags A, B and C chain up: B waits for A and C waits for B, so they apply in
        // the order they were made.
        var run = RunArrangeAsync(_arrangeTail, gesture);
        _arrangeTail = run;
        return run;
    }

    /// <summary>
    /// Waits for the previous gesture, then runs this one, and always counts itself out of the
    /// queue.
    /// </summary>
    private async Task RunArrangeAsync(Task previous, Func<Task> gesture)
    {
        try
        {
            // One gesture showing its error is not a reason to drop the next ones.
            try { await previous; } catch (Exception ex) when (ex is not OutOfMemoryException) { }
            // A gesture's own exception goes to its caller; the next gesture only sees it as a
            // finished previous task.
            await gesture();
        }
        finally
        {
            _arrangePending--;
            if (_arrangePending == 0) OnPropertyChanged(nameof(IsArrangeBusy));
        }
    }

    /// <summary>
    /// Where the tile is right now. Resolved just before applying, never captured
    /// at enqueue time: an earlier gesture may have finished since this one was
    /// queued and moved it, and a stale index would move the wrong tile.
    /// </summary>
    private int IndexOfTile(Guid key)
    {
        // A linear search by key that returns -1 when the tile is no longer shown.
        for (var i = 0; i < Products.Count; i++)
            if (Products[i].Key == key) return i;
        return -1;
    }

    /// <summary>
    /// Concurrent executions are allowed so a second tap is queued rather than refused while the
    /// first is still running.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private Task TogglePin(PosProductRow? row)
    {
        if (row is null) return Task.CompletedTask;
        return EnqueueArrange(() => TogglePinCoreAsync(row.Key));
    }

    private async Task TogglePinCoreAsync(Guid key)
    {
        // The permission is read when the gesture runs, not when it was queued.
        if (!CanArrange) return;

        var at = IndexOfTile(key);
        if (at < 0) return;

        var outcome = await arranger.TogglePinAsync(Products[at].Tile);
        if (outcome.Error.Length > 0)
        {
            StatusMessage = outcome.Error;
            StatusIsError = true;
            return;
        }

        StatusMessage = string.Empty;
        StatusIsError = false;

        // The index is found again after the await, because the grid may have reloaded or moved
        // while the pin was being saved.
        at = IndexOfTile(key);
        if (at < 0) return;
        // The row is replaced with a copy carrying the new pin, then the grid is resorted so the
        // tile moves into its block.
        Products[at] = Products[at] with { IsPinned = outcome.Pinned };
        ResortProductsInPlace();
    }

    [RelayCommand(AllowConcurrentExecutions = true)]
    private Task ReorderRow(RowMoveRequest? request)
    {
        // Both ends of the drag must be grid rows; anything else is ignored.
        if (request?.Moved is not PosProductRow moved || request.Target is not PosProductRow target)
            return Task.CompletedTask;
        return EnqueueArrange(() => ApplyGridMoveAsync(moved.Key, target.Key));
    }

    /// <summary>
    /// One step, from the keyboard. Same queue as a drag, and the neighbour is
    /// resolved at apply time: between the press and the gesture, another may
    /// already have moved this tile or the one beside it.
    /// </summary>
    public Task MoveByAsync(Guid key, int step) => EnqueueArrange(async () =>
    {
        // A step of -1 moves the tile towards the start and +1 towards the end. Stepping off
        // either edge, or naming a tile that is no longer shown, does nothing.
        var at = IndexOfTile(key);
        var beside = at + step;
        if (at < 0 || beside < 0 || beside >= Products.Count) return;
        await ApplyGridMoveAsync(key, Products[beside].Key);
    });

    /// <summary>Applies one move through the arranger and re-sorts the grid in place.</summary>
    private async Task ApplyGridMoveAsync(Guid movedId, Guid targetId)
    {
        // Checked when the move runs, because a search or a filter may have been applied after the
        // gesture was queued.
        if (!CanReorderGrid) return;

        // The catalogue must have a stored order before a move; a freshly stored one is reloaded.
        if (await arranger.EnsureOrderAsync()) await LoadProductsAsync();

        // The arranger receives the tiles in their on-screen order. An empty answer means nothing
        // moved.
        var moved = await arranger.ApplyMoveAsync([.. Products.Select(r => r.Tile)], movedId, targetId);
        if (moved.Count == 0)
        {
            // A refused move only explains itself when it crossed between pinned and unpinned
            // tiles; any other refusal stays quiet.
            if (BlocksDiffer(movedId, targetId))
            {
                StatusMessage = loc.Get("Str_Products_MoveAcrossPinnedBlocked");
                StatusIsError = true;
            }
            return;
        }

        // After a successful move the rows are reordered in place rather than reloaded.
        ResortProductsInPlace();
    }

    /// <summary>
    /// Whether the two tiles sit in different blocks, one pinned and one not — a move
    /// that is refused, and reads better named here than as a silent no-op.
    /// </summary>
    private bool BlocksDiffer(Guid movedId, Guid targetId)
    {
        // When either tile is missing from the grid, the answer is false.
        var moved = Products.FirstOrDefault(r => r.Key == movedId);
        var target = Products.FirstOrDefault(r => r.Key == targetId);
        return moved is not null && target is not null && moved.Tile.IsPinned != target.Tile.IsPinned;
    }

    /// <summary>
    /// Sorts the same collection instead of reloading it, so the rows and their
    /// images stay and the grid keeps its scroll position.
    /// </summary>
    private void ResortProductsInPlace()
    {
        // Rows are keyed by Key and looked up by their tile's Id, so every row's Key must be its
        // tile's Id. A duplicate Key makes ToDictionary throw.
        var byId = Products.ToDictionary(r => r.Key);
        var ordered = PosGridOrder.Sort(Products.Select(r => r.Tile))
            .Select(p => byId[p.Id])
            .ToList();
        ApplyOrder(Products, ordered);
    }

    /// <summary>
    /// Moves rows to match the sorted order with as few collection changes as
    /// possible: a single move when one row out of place explains the difference,
    /// otherwise row by row. Each move is a RemoveAt followed by an Insert.
    /// </summary>
    internal static void ApplyOrder(
        ObservableCollection<PosProductRow> items,
        IReadOnlyList<PosProductRow> sorted)
    {
        // Skips the common prefix; a fully matching list returns without any change. Both lists
        // must hold the same rows.
        var i = 0;
        while (i < sorted.Count && ReferenceEquals(items[i], sorted[i]))
            i++;

        if (i == sorted.Count) return;

        // Either the row that belongs at the first difference was moved down to
        // it, or the row sitting there moved away: try both as one move.
        var moveFrom = IndexOfRow(items, sorted[i]);
        // With items A B C D and sorted A C D B, the first difference is at 1. Moving C up gives A
        // C B D, which does not match. Moving B down to 3 gives A C D B, which does, so a single
        // move is made.
        if (SameOrderAfterMove(items, sorted, moveFrom, i))
        {
            MoveRow(items, moveFrom, i);
            return;
        }
        var moveTo = IndexOfRow(sorted, items[i]);
        if (SameOrderAfterMove(items, sorted, i, moveTo))
        {
            MoveRow(items, i, moveTo);
            return;
        }

        // Fallback: positions are fixed from left to right, each by pulling the row that belongs
        // there forward from further down.
        for (var at = i; at < sorted.Count; at++)
        {
            if (ReferenceEquals(items[at], sorted[at])) continue;
            MoveRow(items, IndexOfRow(items, sorted[at]), at);
        }
    }

    private static void MoveRow(ObservableCollection<PosProductRow> items, int from, int to)
    {
        // Remove then insert keeps the same row object, so its image and bindings survive the
        // move.
        var row = items[from];
        items.RemoveAt(from);
        items.Insert(to, row);
    }

    /// <summary>
    /// Whether moving one row from one index to another gives the sorted order.
    /// Tried on a copy, so a wrong guess leaves the collection untouched.
    /// </summary>
    private static bool SameOrderAfterMove(
        IList<PosProductRow> items, IReadOnlyList<PosProductRow> sorted, int from, int to)
    {
        // The guess above can come back -1; fail closed instead of letting
        // List<T> throw on an argument nobody produced.
        if (from < 0 || to < 0) return false;

        // Works on a copy so that a wrong guess leaves the real collection untouched.
        var candidate = new List<PosProductRow>(items);
        var row = candidate[from];
        candidate.RemoveAt(from);
        candidate.Insert(to, row);
        for (var at = 0; at < sorted.Count; at++)
            if (!ReferenceEquals(candidate[at], sorted[at])) return false;
        return true;
    }

    private static int IndexOfRow(IEnumerable<PosProductRow> rows, PosProductRow row)
    {
        // Matches by reference, not by record equality, so two equal-looking rows are still told
        // apart.
        var i = 0;
        foreach (var candidate in rows)
        {
            if (ReferenceEquals(candidate, row)) return i;
            i++;
        }
        return -1;
    }

    /// <summary>
    /// Sends the tile to the top of its own block without touching the pin:
    /// a pinned tile stays in the pinned block either way.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private Task MoveToTop(PosProductRow? row)
    {
        // Targets the first tile of the row's own block, so a pinned tile rises only to the top of
        // the pinned tiles.
        if (row is null) return Task.CompletedTask;
        return EnqueueArrange(async () =>
        {
            // Checked when the gesture runs, not when it was queued.
            if (!CanReorderGrid) return;
            var head = PosGridOrder.FirstOfBlock(VisibleIds(), row.Key);
            // No block head is found when the tile has left the grid, and nothing moves.
            if (head is not Guid id) return;
            await ApplyGridMoveAsync(row.Key, id);
        });
    }

    /// <summary>
    /// Sends the tile to the bottom of its own block, pin untouched.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private Task MoveToEnd(PosProductRow? row)
    {
        if (row is null) return Task.CompletedTask;
        return EnqueueArrange(async () =>
        {
            if (!CanReorderGrid) return;
            // Targets the last tile of the row's own block. Nothing moves when the tile is no
            // longer shown.
            var last = PosGridOrder.LastOfBlock(VisibleIds(), row.Key);
            if (last is not Guid id) return;
            await ApplyGridMoveAsync(row.Key, id);
        });
    }

    /// <summary>
    /// What the grid shows, in the order it shows it — the picture the block
    /// edges are judged against.
    /// </summary>
    private List<(Guid Key, bool IsPinned)> VisibleIds() =>
        Products.Select(r => (r.Key, r.Tile.IsPinned)).ToList();
}
