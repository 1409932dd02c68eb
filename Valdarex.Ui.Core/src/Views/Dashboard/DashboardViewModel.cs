/*
 * Builds the dashboard's role-dependent cards (today's sales and revenue, profit, expenses, open
 * shifts, drawer cash, low stock, recent sales, registers, users, a week chart and a sync card)
 * from repositories scoped to the session's organization, and runs the shift open, close and
 * cash-withdrawal actions. InitializeAsync, Refresh, location changes and remote-change reloads
 * all run LoadAsync through the shared SerialReload. LoadAsync also subscribes to sync-status and
 * location events, and Dispose removes those subscriptions. The shift open and close commands take
 * a one-slot semaphore so only one runs at a time. After a successful action they reload the
 * cards, and a failure's message goes to ShiftErrorMessage.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.ComponentModel;
using Valdarex.Ui.Core.Infrastructure.Sync;
using Valdarex.Ui.Core.Views.Login;
using Valdarex.Auth.Abstractions;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Inventory.Abstractions;
using Valdarex.POS;
using Valdarex.POS.Abstractions;
using Valdarex.POS.Entities;
using Valdarex.POS.Enums;
using Valdarex.POS.Services;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Valdarex.Ui.Core.Views.Dashboard;

public partial class DashboardViewModel : ObservableObject, IDisposable, IRemoteChangesAware
{
    private readonly ISaleRepository _saleRepo;
    private readonly IShiftRepository _shiftRepo;
    private readonly ICurrentRegister _currentRegister;
    private readonly IExpenseRepository _expenseRepo;
    private readonly IProductRepository _productRepo;
    private readonly ILotMovementRepository _movementRepo;
    private readonly INotificationMuteRepository _muteRepo;
    private readonly ICurrencyRepository _currencyRepo;
    private readonly ICashRegisterRepository _cashRegisterRepo;
    private readonly IUserRepository _userRepo;
    private readonly IShiftService _shiftService;
    private readonly IDialogService _dialogService;
    private readonly ISessionService _session;
    private readonly ILocalizationService _loc;
    private readonly ISyncStatusSource _syncStatus;
    private readonly IUiDispatcher _ui;
    /// <summary>
    /// Optional. When it is null, stock totals cover all locations and no place-change reloads
    /// happen.
    /// </summary>
    private readonly ViewingLocation? _locations;
    /// <summary>
    /// Serializes dashboard loads. InitializeAsync awaits RunAsync, while Refresh and place changes
    /// call RunLatest without awaiting.
    /// </summary>
    private readonly SerialReload _loads = new();
    /// <summary>
    /// Keeps the exact delegate passed to Subscribe so Dispose can hand the same instance to
    /// Unsubscribe.
    /// </summary>
    private Action? _placeHandler;
    /// <summary>
    /// Set by Dispose. After that, a late place-change callback no longer starts a reload.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// Height of the tallest week bar in pixels. Every other bar is scaled against it.
    /// </summary>
    private const double MaxBarPx = 120;

    /// <summary>The current register's open shift, if any — the shift that Close-shift acts on.
    /// Null when none is open.</summary>
    private Shift? _activeShift;

    /// <summary>
    /// Holds "cashier", "manager" or "admin" from RoleResolver. Changing it re-raises the three
    /// role flags, and it also picks the title and header pill.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCashier))]
    [NotifyPropertyChangedFor(nameof(IsManager))]
    [NotifyPropertyChangedFor(nameof(IsAdmin))]
    private string _variant;
    [ObservableProperty] private string _title;
    [ObservableProperty] private string _roleLabel;
    [ObservableProperty] private string _headerPillText;
    [ObservableProperty] private string _salesTodayText;
    [ObservableProperty] private string _revenueCupText;
    /// <summary>
    /// LowStockAlertsLinkText formats this count, so a change here also notifies that property.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LowStockAlertsLinkText))]
    private string _lowStockText;
    [ObservableProperty] private string _expensesTodayText;
    [ObservableProperty] private string _openShiftText;
    [ObservableProperty] private string _profitTodayText;
    [ObservableProperty] private string _profitCaptionText;
    [ObservableProperty] private string _deviceCountText;
    [ObservableProperty] private string _transactionsText;
    [ObservableProperty] private string _bannerCupText;
    [ObservableProperty] private string _bannerUsdText;
    [ObservableProperty] private string _lastSaleText;
    [ObservableProperty] private string _cashInDrawerText;
    [ObservableProperty] private string _cancelledText;
    [ObservableProperty] private bool _isLoading;
    /// <summary>
    /// Set only by LoadAsync. Each change re-evaluates whether the open, close and withdraw
    /// commands can run.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(OpenShiftCommand))]
    [NotifyCanExecuteChangedFor(nameof(CloseShiftCommand))]
    [NotifyPropertyChangedFor(nameof(CanWithdrawCash))]
    [NotifyCanExecuteChangedFor(nameof(WithdrawCashCommand))]
    private bool _hasActiveShift;
    [ObservableProperty] private string _shiftOpenedAtText;
    [ObservableProperty] private string _shiftErrorMessage;

    /// <summary>
    /// Stores the dependencies and seeds every text with a placeholder ("0", "$0" or "—"). Bindings
    /// show sensible values before the first load finishes.
    /// </summary>
    public DashboardViewModel(
        ISaleRepository saleRepo,
        IShiftRepository shiftRepo,
        ICurrentRegister currentRegister,
        IExpenseRepository expenseRepo,
        IProductRepository productRepo,
        ILotMovementRepository movementRepo,
        INotificationMuteRepository muteRepo,
        ICurrencyRepository currencyRepo,
        ICashRegisterRepository cashRegisterRepo,
        IUserRepository userRepo,
        IShiftService shiftService,
        IDialogService dialogService,
        ISessionService session,
        ILocalizationService loc,
        ISyncStatusSource syncStatus,
        IUiDispatcher ui,
        ViewingLocation? locations = null,
        CashWithdrawalFlow? withdrawalFlow = null)
    {
        // Optional. While it is null, CanWithdrawCash stays false and the withdraw command does
        // nothing.
        _withdrawalFlow = withdrawalFlow;
        _saleRepo = saleRepo;
        _shiftRepo = shiftRepo;
        _currentRegister = currentRegister;
        _expenseRepo = expenseRepo;
        _productRepo = productRepo;
        _movementRepo = movementRepo;
        _muteRepo = muteRepo;
        _currencyRepo = currencyRepo;
        _cashRegisterRepo = cashRegisterRepo;
        _userRepo = userRepo;
        _shiftService = shiftService;
        _dialogService = dialogService;
        _session = session;
        _loc = loc;
        _syncStatus = syncStatus;
        _ui = ui;
        _locations = locations;
        // Resolved here so role visibility binds correctly before LoadAsync runs. LoadAsync
        // resolves it again on every load.
        _variant = RoleResolver.Variant(_session);
        _title = string.Empty;
        _roleLabel = string.Empty;
        _headerPillText = string.Empty;
        _salesTodayText = "0";
        _revenueCupText = "$0";
        _lowStockText = "0";
        _expensesTodayText = "$0";
        _openShiftText = "0";
        _profitTodayText = "—";
        _profitCaptionText = "CUP";
        _deviceCountText = "1";
        _transactionsText = "0";
        _bannerCupText = "$0";
        _bannerUsdText = "$0";
        _lastSaleText = "$0";
        _cashInDrawerText = "—";
        _cancelledText = "0";
        _shiftOpenedAtText = string.Empty;
        _shiftErrorMessage = string.Empty;
        _syncCardText = string.Empty;
    }

    /// <summary>The viewing location the stock cards follow, if any.</summary>
    public ViewingLocation? Locations => _locations;

    /// <summary>The operator switched location: reload the dashboard.</summary>
    private void OnPlaceChanged()
    {
        // Ignores place changes after disposal. Otherwise a reload would be queued without being
        // awaited.
        if (!_closed)
            _loads.RunLatest(LoadAsync);
    }

    public bool IsCashier => Variant == "cashier";
    public bool IsManager => Variant == "manager";
    public bool IsAdmin => Variant == "admin";
    public bool CanSeeRegisters => _session.Can("shifts.view");
    public bool CanSeeUsers => _session.Can("users.view");
    public bool CanManageRegisters => _session.Can("settings.manage");
    public bool CanSeeWeekChart => _session.Can("reports.view");
    /// <summary>
    /// The cashier variant never sees profit, even when it holds costs.view.
    /// </summary>
    public bool CanSeeProfit => !IsCashier && _session.Can("costs.view");
    public bool CanSeeLowStock => _session.Can("inventory.view");

    /// <summary>
    /// These private permission checks feed the command can-execute methods and the per-register
    /// row commands.
    /// </summary>
    private bool CanOpenShiftsHere => _session.Can("shifts.open");
    private bool CanCloseShiftsHere => _session.Can("shifts.close");

    /// <summary>
    /// Inserts the current count into the localized template. With LowStockText "3", the template's
    /// placeholder becomes 3.
    /// </summary>
    public string LowStockAlertsLinkText => string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_Dashboard_ViewAllAlertsCount"), LowStockText);

    public ObservableCollection<WeekBar> WeekBars { get; } = [];
    public ObservableCollection<RecentSaleRow> RecentSales { get; } = [];
    public ObservableCollection<RegisterRow> Registers { get; } = [];
    public ObservableCollection<LowStockRow> LowStockItems { get; } = [];
    public ObservableCollection<UserRow> Users { get; } = [];
    public ObservableCollection<DeviceRow> Devices { get; } = [];

    [ObservableProperty] private string _syncCardText;
    [ObservableProperty] private SyncCardTone _syncCardTone;
    /// <summary>
    /// The last status reported by the sync source, kept so RefreshSyncCard can redraw it at any
    /// time.
    /// </summary>
    private SyncStatus _lastSyncStatus;
    /// <summary>
    /// Guards against adding the StatusChanged handler more than once across repeated loads.
    /// </summary>
    private bool _syncSubscribed;

    /// <summary>
    /// Picks the sync card's text and tone. A disconnected source always shows local-only in a
    /// neutral tone, whatever status was last reported.
    /// </summary>
    private void RefreshSyncCard()
    {
        if (!_syncStatus.IsConnected)
        {
            SyncCardText = _loc.Get("Str_Dashboard_SyncLocalOnly");
            SyncCardTone = SyncCardTone.Neutral;
            return;
        }

        // An idle status with a held block shows the block; otherwise the last reported status shows.
        var status = _lastSyncStatus is SyncStatus.Idle && _syncStatus.BlockedReason is not null
            ? SyncBackgroundService.StatusFor(true, _syncStatus.BlockedReason)
            : _lastSyncStatus;
        (SyncCardText, SyncCardTone) = status switch
        {
            SyncStatus.Syncing => (_loc.Get("Str_Sync_Syncing"), SyncCardTone.Neutral),
            SyncStatus.Synced => (_loc.Get("Str_Sync_Synced"), SyncCardTone.Good),
            SyncStatus.Error => (_loc.Get("Str_Sync_Error"), SyncCardTone.Bad),
            SyncStatus.LicenseBlocked => (_loc.Get("Str_Sync_LicenseBlocked"), SyncCardTone.Bad),
            SyncStatus.DeviceBlocked => (_loc.Get("Str_Sync_DeviceBlocked"), SyncCardTone.Bad),
            _ => (_loc.Get("Str_Settings_AuthMode_Online"), SyncCardTone.Neutral),
        };
    }

    // ISyncStatusSource fires on a background thread: touch the view-model only after hopping
    // to the UI thread through the injected dispatcher.
    private void OnSyncStatusChanged(SyncStatus status) =>
        _ = _ui.InvokeAsync(() =>
        {
            // Cached before the redraw so the next LoadAsync redraws from the same status.
            _lastSyncStatus = status;
            RefreshSyncCard();
        });

    /// <summary>
    /// Safe to call more than once. It detaches the sync handler, marks the view-model closed and
    /// unsubscribes the stored place handler.
    /// </summary>
    public void Dispose()
    {
        if (_syncSubscribed)
            _syncStatus.StatusChanged -= OnSyncStatusChanged;
        _syncSubscribed = false;
        _closed = true;
        if (_placeHandler is not null)
            _locations?.Unsubscribe(_placeHandler);
        _placeHandler = null;
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Remote changes do not trigger a reload while a load is already running.
    /// </summary>
    public bool CanReloadAfterRemoteChanges => !IsLoading;
    /// <summary>
    /// Goes through InitializeAsync, so it shares the same SerialReload as every other load.
    /// </summary>
    public Task ReloadAfterRemoteChangesAsync() => InitializeAsync();

    /// <summary>
    /// The shift commands await this after a successful action, so the cards are current before the
    /// command finishes.
    /// </summary>
    public Task InitializeAsync() => _loads.RunAsync(LoadAsync);

    private async Task LoadAsync()
    {
        // LoadAsync runs many times, so the subscription is added only on the first run.
        if (!_syncSubscribed)
        {
            _syncStatus.StatusChanged += OnSyncStatusChanged;
            _syncSubscribed = true;
        }
        // Drawn before the slow repository calls so the sync card is up to date straight away.
        RefreshSyncCard();

        // The finally block resets IsLoading even when a load throws. The exception still
        // propagates to the caller.
        IsLoading = true;
        try
        {
        if (_locations is not null)
        {
            // Loaded before LocationId is read further down for the stock query.
            await _locations.LoadAsync();
            _placeHandler = OnPlaceChanged;
            _locations.Subscribe(_placeHandler);
        }

        // Resolved again in case the session changed. Setting Variant re-raises the role flags
        // that the cards below depend on.
        Variant = RoleResolver.Variant(_session);
        RoleLabel = _loc.Get(RoleResolver.RoleLabelKey(_session));
        // Any variant other than admin or manager gets the my-shift title.
        Title = _loc.Get(Variant switch
        {
            "admin" => "Str_Dashboard_System",
            "manager" => "Str_Dashboard_Operations",
            _ => "Str_Dashboard_MyShift",
        });

        // Sales and payments use the UTC range from LocalDay.RangeUtc. Expenses are queried with
        // the local dates today and tomorrow directly.
        var today = LocalDay.Today;
        var tomorrow = today.AddDays(1);
        var orgId = _session.OrganizationId;

        var currencies = await _currencyRepo.GetAllAsync(orgId, true);
        var baseCurrency = currencies.FirstOrDefault(c => c.IsBase);
        // May be null. The USD card then reads zero.
        var usdCurrency = currencies.FirstOrDefault(c => c.Code == "USD");

        var (todayFrom, todayTo) = LocalDay.RangeUtc(today, today);
        var todaySales = await _saleRepo.GetByDateRangeAsync(orgId, todayFrom, todayTo);
        // Cancelled sales are left out of the sales and transaction counts but counted separately.
        // Both counts show the same number.
        var active = todaySales.Where(s => s.Fulfilment != SaleFulfilment.Cancelled).ToList();
        var cancelled = todaySales.Count(s => s.Fulfilment == SaleFulfilment.Cancelled);

        SalesTodayText = active.Count.ToString(CultureInfo.CurrentCulture);
        TransactionsText = active.Count.ToString(CultureInfo.CurrentCulture);
        CancelledText = cancelled.ToString(CultureInfo.CurrentCulture);

        // A bucket per currency; the base bucket is what was earned.
        var payments = SaleReporting.Confirmed(await _saleRepo.GetPaymentsByDateRangeAsync(orgId, todayFrom, todayTo)).ToList();
        // With a null currency every payment is included. Otherwise only payments in that currency
        // count, each measured by SaleReporting.Kept against it.
        decimal KeptIn(Guid? currency) => payments
            .Where(p => currency is null || p.CurrencyId == currency)
            .Sum(p => SaleReporting.Kept(p, currency));

        // With no base currency, revenue is the raw sum of Amount across all currencies.
        var revenueCup = baseCurrency is null ? payments.Sum(p => p.Amount) : KeptIn(baseCurrency.Id);
        // USD revenue sums only USD payments, but Kept is measured against the base currency id,
        // not USD's.
        var revenueUsd = usdCurrency is null ? 0m : payments.Where(p => p.CurrencyId == usdCurrency.Id).Sum(p => SaleReporting.Kept(p, baseCurrency?.Id));
        RevenueCupText = Money(revenueCup);
        BannerCupText = Money(revenueCup);
        BannerUsdText = Money(revenueUsd);

        // Taken as the first active sale in the repository's order. It is the latest sale only if
        // that order is newest first.
        var lastSale = active.FirstOrDefault();
        LastSaleText = lastSale is null ? _loc.Get("Str_Common_NA") : Money(lastSale.Total);

        // Without this permission the profit texts keep their earlier values, "—" and "CUP" at
        // first.
        if (CanSeeProfit)
        {
            // What was actually delivered today, against the cost of its stock movements.
            var delivered = await _saleRepo.GetDeliveredInRangeAsync(orgId, todayFrom, todayTo);
            // Movements are fetched only for the ids of delivered sales, so profit pairs each sale
            // with its own stock costs.
            var movements = await _movementRepo.GetSaleMovementsAsync(orgId, delivered.Select(s => s.Id).ToList());
            var result = SaleProfit.Compute(delivered, movements);
            ProfitTodayText = Money(result.Profit);
            // When Compute reports lines left out, the caption shows how many instead of the
            // currency code.
            ProfitCaptionText = result.LinesLeftOut > 0
                ? string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_Dashboard_ProfitLeftOut"), result.LinesLeftOut)
                : "CUP";
        }

        var expenses = await _expenseRepo.GetByDateRangeAsync(orgId, today, tomorrow);
        ExpensesTodayText = Money(expenses.Sum(e => e.Amount));

        // Counts every open shift in the organization. _activeShift below is only the current
        // register's open shift.
        var openShifts = await _shiftRepo.GetAllAsync(orgId, ShiftStatus.Open);
        OpenShiftText = openShifts.Count.ToString(CultureInfo.CurrentCulture);

        // This shift is what CloseShift and WithdrawCash act on, and it decides HasActiveShift.
        _activeShift = await _currentRegister.GetOpenShiftAsync(orgId);
        HasActiveShift = _activeShift is not null;
        // 24-hour local time, for example "08:30".
        ShiftOpenedAtText = _activeShift is null
            ? string.Empty
            : LocalDay.ToLocal(_activeShift.OpenedAt).ToString("HH:mm", CultureInfo.CurrentCulture);
        if (_activeShift is null)
        {
            CashInDrawerText = "—";
        }
        else
        {
            var shift = _activeShift;
            var shiftPayments = await _saleRepo.GetPaymentsByShiftAsync(orgId, _activeShift.Id);
            var shiftExpenses = await _expenseRepo.GetByShiftAsync(_activeShift.Id);
            // Drawer cash per currency. Only currencies in both the currency list and the drawer
            // are shown, ordered by Order and joined, e.g. "$1,500 CUP · $20 USD".
            var drawer = ShiftCash.InDrawer(shift, shiftPayments, shiftExpenses);
            CashInDrawerText = string.Join(" · ", currencies
                .Where(c => drawer.ContainsKey(c.Id))
                .OrderBy(c => c.Order)
                .Select(c => Money(drawer[c.Id]) + " " + c.Code));
            // If no currency matches, the card shows "$0" rather than an empty string.
            if (CashInDrawerText.Length == 0) CashInDrawerText = Money(0m);
        }

        var products = await _productRepo.GetAllAsync(orgId);
        // Lets recent-sale lines without a description show the product name instead.
        var productNames = products.ToDictionary(p => p.Id, p => p.Name);
        LowStockItems.Clear();
        var lowStock = 0;
        var productIds = products.Select(p => p.Id).ToList();
        // Stock follows the chosen location; totals across all locations when none is chosen.
        var stockByProduct = _locations?.LocationId is { } loc
            ? await _movementRepo.SumQuantityByProductsInLocationAsync(orgId, productIds, loc)
            : await _movementRepo.SumQuantityByProductsAsync(orgId, productIds);
        // A muted alert does not count here either; out-of-stock and low-stock alerts are muted separately.
        var mutedLow = await _muteRepo.GetMutedEntityIdsAsync(orgId, "low-stock", nameof(Product));
        var mutedOut = await _muteRepo.GetMutedEntityIdsAsync(orgId, "out-of-stock", nameof(Product));
        foreach (var product in products)
        {
            // A product with no stock entry is skipped and never raises an alert.
            if (!stockByProduct.TryGetValue(product.Id, out var stock)) continue;
            // True when stock is zero or negative, the out-of-stock case, which alerts regardless
            // of MinStock.
            var onHand = stock <= 0;
            // Low stock applies only when MinStock is above zero. With MinStock 10, stock 10
            // alerts and stock 11 does not; with MinStock 0, stock 3 does not.
            var alerting = onHand || (product.MinStock > 0 && stock <= product.MinStock);
            // An out-of-stock product checks the out-of-stock mutes and a low-stock one checks the
            // low-stock mutes, so muting one kind leaves the other live.
            var muted = onHand ? mutedOut.Contains(product.Id) : mutedLow.Contains(product.Id);
            if (!alerting || muted) continue;
            // The count covers every alerting product, but the list shows at most five rows.
            lowStock++;
            if (LowStockItems.Count < 5)
                LowStockItems.Add(new LowStockRow(
                    product.Name,
                    _loc.Get("Str_Products_MinStock") + ": " + CatalogTextFormat.Quantity(product.MinStock, CultureInfo.CurrentCulture),
                    CatalogTextFormat.Quantity(stock, CultureInfo.CurrentCulture),
                    onHand));
        }

        LowStockText = lowStock.ToString(CultureInfo.CurrentCulture);
        // A manager sees e.g. "2 shifts" with the label lowercased. A cashier sees "08:30 · Open"
        // or the no-shift text.
        HeaderPillText = Variant switch
        {
            "admin" => _loc.Get("Str_Dashboard_LicenseActive"),
            "manager" => $"{openShifts.Count} {_loc.Get("Str_Dashboard_KpiShifts").ToLowerInvariant()}",
            _ => HasActiveShift ? $"{ShiftOpenedAtText} · {_loc.Get("Str_Dashboard_StatusOpen")}" : _loc.Get("Str_Dashboard_NoShift")
        };

        // Unlike the counts above, recent sales include cancelled ones, flagged in the last field.
        RecentSales.Clear();
        // Numbers count down from today's total. With 8 sales the six rows read #008 down to #003.
        var n = todaySales.Count;
        foreach (var s in todaySales.Take(6))
        {
            // Up to three items per sale. Each uses its description, else the product name, else
            // "?", plus a quantity with up to two decimals, e.g. "Rice ×2.5".
            var all = string.Join(", ", s.Items.Take(3).Select(i => $"{(string.IsNullOrWhiteSpace(i.Description) ? (i.ProductId is Guid p && productNames.TryGetValue(p, out var pn) ? pn : "?") : i.Description)} ×{i.Quantity:0.##}"));
            // Left empty when the sale's currency is not in the list.
            var code = currencies.FirstOrDefault(c => c.Id == s.CurrencyId)?.Code ?? "";
            RecentSales.Add(new RecentSaleRow(
                $"#{n--:000}",
                string.IsNullOrEmpty(all) ? _loc.Get("Str_Common_NA") : all,
                code,
                Money(s.Total),
                LocalDay.ToLocal(s.CreatedAt).ToString("HH:mm", CultureInfo.CurrentCulture),
                s.Fulfilment == SaleFulfilment.Cancelled));
        }

        // Cleared without permission so rows from an earlier load do not linger.
        if (CanSeeRegisters)
        {
            await LoadRegistersAsync(orgId, today, tomorrow, baseCurrency?.Id);
        }
        else
            Registers.Clear();

        // Users and devices load only for admins with users.view; otherwise both lists keep their
        // earlier contents. Devices lists just this device, so the count reads "1".
        if (IsAdmin && CanSeeUsers)
        {
            Users.Clear();
            var userList = await _userRepo.GetAllAsync(orgId);
            foreach (var u in userList.Take(6))
                Users.Add(new UserRow(Initials(u.Name), u.Name, u.Email, true));
            Devices.Clear();
            Devices.Add(new DeviceRow(_loc.Get("Str_Dashboard_ThisDevice"), _loc.Get("Str_Common_Active"), true));
            DeviceCountText = Devices.Count.ToString(CultureInfo.CurrentCulture);
        }

        // Without reports.view the chart is emptied rather than left stale.
        if (CanSeeWeekChart)
            await LoadWeekBarsAsync(orgId, today, baseCurrency?.Id);
        else
            WeekBars.Clear();
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Rebuilds one row per register. A register without an open shift gets placeholder cells and a
    /// null ShiftId, so the close and details commands ignore that row.
    /// </summary>
    private async Task LoadRegistersAsync(Guid orgId, DateTime today, DateTime tomorrow, Guid? baseCurrencyId)
    {
        Registers.Clear();
        var registers = await _cashRegisterRepo.GetAllAsync(orgId);

        foreach (var register in registers)
        {
            // A day can run more than one shift per register; the operator acts on the one that is open now.
            var openShift = await _shiftRepo.GetOpenAsync(orgId, register.Id);

            if (openShift is null)
            {
                Registers.Add(new RegisterRow(
                    register.Id,
                    register.Name,
                    _loc.Get("Str_Common_NA"),
                    _loc.Get("Str_Common_NA"),
                    _loc.Get("Str_Common_NA"),
                    _loc.Get("Str_Dashboard_StatusClosed"),
                    false,
                    null));
                continue;
            }

            // Revenue sums Kept against the base currency over confirmed payments in every
            // currency. The today card instead keeps only base-currency payments.
            var payments = await _saleRepo.GetPaymentsByShiftAsync(orgId, openShift.Id);
            var shiftPayments = SaleReporting.Confirmed(payments).ToList();
            var revenue = shiftPayments.Sum(p => SaleReporting.Kept(p, baseCurrencyId));
            var user = await _userRepo.GetByIdAsync(openShift.UserId);

            Registers.Add(new RegisterRow(
                register.Id,
                register.Name,
                user?.Name ?? _loc.Get("Str_Common_NA"),
                shiftPayments.Select(p => p.SaleId).Distinct().Count().ToString(CultureInfo.CurrentCulture),
                Money(revenue),
                _loc.Get("Str_Dashboard_StatusOpen"),
                true,
                openShift.Id));
        }
    }

    private async Task LoadWeekBarsAsync(Guid orgId, DateTime today, Guid? baseCurrencyId)
    {
        // DayOfWeek has Sunday as 0. Sunday gives (0+6)%7 = 6 days back to Monday, and Wednesday
        // (3) gives 2.
        var daysSinceMonday = ((int)today.DayOfWeek + 6) % 7;
        var weekStart = today.AddDays(-daysSinceMonday);
        // The chart must read in the operator's language and region, not a hardcoded one.
        var dayLabels = WeekDayLabels(LabelCulture());
        // Indexed from Monday (0) to Sunday (6). Each day is one query, so the week takes seven
        // round trips.
        var weekSales = new decimal[7];

        for (var i = 0; i < 7; i++)
        {
            var day = weekStart.AddDays(i);
            var (from, to) = LocalDay.RangeUtc(day, day);
            var payments = SaleReporting.Confirmed(await _saleRepo.GetPaymentsByDateRangeAsync(orgId, from, to));
            // Only base-currency payments count when a base currency exists, matching the revenue
            // card.
            weekSales[i] = payments.Where(p => baseCurrencyId is null || p.CurrencyId == baseCurrencyId).Sum(p => SaleReporting.Kept(p, baseCurrencyId));
        }

        var maxSale = weekSales.Max();
        WeekBars.Clear();
        for (var i = 0; i < 7; i++)
        {
            // Bars scale linearly against the week's best day. With a 2000 maximum, a 500 day is
            // 120 × 0.25 = 30 px.
            var heightPx = maxSale > 0 ? MaxBarPx * (double)(weekSales[i] / maxSale) : 0;
            var isToday = weekStart.AddDays(i) == today;
            // Every bar is at least 4 px high, so empty days still show a stub. An all-zero week
            // gives seven 4 px bars.
            WeekBars.Add(new WeekBar(dayLabels[i], weekSales[i], Math.Max(heightPx, 4), isToday));
        }
    }

    private CultureInfo LabelCulture()
    {
        // An unknown language name falls back to the current culture instead of failing the load.
        try { return CultureInfo.GetCultureInfo(_loc.CurrentLanguage); }
        catch (CultureNotFoundException) { return CultureInfo.CurrentCulture; }
    }

    /// <summary>Monday-first abbreviated weekday labels of <paramref name="culture"/>, title-cased
    /// and without a trailing dot.</summary>
    public static string[] WeekDayLabels(CultureInfo culture)
    {
        // AbbreviatedDayNames starts on Sunday. Index (i + 1) % 7 maps slot 0 to Monday and slot 6
        // back to Sunday.
        var abbreviated = culture.DateTimeFormat.AbbreviatedDayNames;
        var labels = new string[7];
        for (var i = 0; i < 7; i++)
        {
            // Drops a trailing dot, e.g. "lun." becomes "lun", before title-casing to "Lun".
            var day = abbreviated[(i + 1) % 7].TrimEnd('.');
            labels[i] = culture.TextInfo.ToTitleCase(day);
        }
        return labels;
    }

    /// <summary>
    /// Always prefixes "$" whatever the currency, and rounds to whole units with group separators,
    /// e.g. 1234.6 gives "$1,235" under en-US.
    /// </summary>
    private static string Money(decimal value) => "$" + value.ToString("N0", CultureInfo.CurrentCulture);

    /// <summary>
    /// Joins the first letters of the first and last words, so "alpha beta gamma" gives "AG". A
    /// single word gives its first letter and an empty name gives "?".
    /// </summary>
    private static string Initials(string name)
    {
        var parts = name.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length >= 2
            ? $"{parts[0][0]}{parts[^1][0]}".ToUpperInvariant()
            : name.Length > 0 ? name[..1].ToUpperInvariant() : "?";
    }

    /// <summary>
    /// Calls RunLatest without awaiting, so repeated taps do not stack loads.
    /// </summary>
    [RelayCommand]
    private void Refresh() => _loads.RunLatest(LoadAsync);

    /// <summary>
    /// One slot, so only one open or close action runs at a time. The withdraw and details commands
    /// do not take it.
    /// </summary>
    private readonly SemaphoreSlim _shiftActionGate = new(1, 1);

    /// <summary>
    /// Returns a releaser for a using statement, so the slot is freed on every exit path, including
    /// early returns and exceptions.
    /// </summary>
    private async Task<IDisposable> EnterShiftActionAsync()
    {
        await _shiftActionGate.WaitAsync();
        return new ShiftActionRelease(_shiftActionGate);
    }

    [RelayCommand(CanExecute = nameof(CanOpenShift))]
    private async Task OpenShift()
    {
        using var _ = await EnterShiftActionAsync();
        // Re-check under the gate: the command can have become stale while earlier work finished.
        if (HasActiveShift) return;

        ShiftErrorMessage = string.Empty;
        // The flow runs the whole opening for the current register. On success the cards reload;
        // otherwise its error message is shown.
        var result = await new ShiftOpeningFlow(_currencyRepo, _currentRegister, _dialogService, _shiftService, _session, _loc).RunAsync();
        if (result.Opened)
        {
            await InitializeAsync();
        }
        else
        {
            ShiftErrorMessage = result.Error;
        }
    }

    /// <summary>
    /// Opening needs both no open shift here and the shifts.open permission.
    /// </summary>
    private bool CanOpenShift() => !HasActiveShift && CanOpenShiftsHere;

    [RelayCommand(CanExecute = nameof(CanCloseShift))]
    private async Task CloseShift()
    {
        using var _ = await EnterShiftActionAsync();
        // Re-checked under the gate, since the shift may have closed while the command waited.
        if (_activeShift is null) return;

        ShiftErrorMessage = string.Empty;
        var orgId = _session.OrganizationId;
        // The operator's counts come from the dialog; null means it was cancelled and nothing
        // changes.
        var currencies = await _currencyRepo.GetAllAsync(orgId);
        var payments = await _saleRepo.GetPaymentsByShiftAsync(orgId, _activeShift.Id);
        var counts = await _dialogService.ShowCloseShiftDialogAsync(_activeShift, payments, currencies, _session.UserName);
        if (counts is null) return; // operator cancelled

        try
        {
            // Only InvalidOperationException becomes a message. Any other exception propagates out
            // of the command.
            await _shiftService.CloseAsync(_activeShift.Id, counts);
            await InitializeAsync();
        }
        catch (InvalidOperationException ex)
        {
            ShiftErrorMessage = ex.Message;
        }
    }

    private bool CanCloseShift() => HasActiveShift && CanCloseShiftsHere;

    private readonly CashWithdrawalFlow? _withdrawalFlow;

    /// <summary>
    /// Re-raised only when HasActiveShift changes. It needs an open shift, a configured flow and
    /// shifts.withdraw.
    /// </summary>
    public bool CanWithdrawCash => HasActiveShift && _withdrawalFlow is not null && _session.Can("shifts.withdraw");

    /// <summary>
    /// Runs the cash withdrawal or deposit flow against the open shift, as the POS does; a done
    /// movement reloads the cards, a failed one says why.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanWithdrawCash))]
    private async Task WithdrawCash()
    {
        // Re-checked because the shift or flow may be gone by the time the command runs.
        if (_activeShift is null || _withdrawalFlow is null) return;
        ShiftErrorMessage = string.Empty;
        var result = await _withdrawalFlow.RunAsync(_activeShift);
        if (result.Done)
            await InitializeAsync();
        else
            ShiftErrorMessage = result.Error;
    }

    [RelayCommand]
    private async Task OpenShiftForRegister(RegisterRow row)
    {
        // The permission is checked before taking the gate. The shift is opened for the row's
        // register under the session user.
        if (row is null || !CanOpenShiftsHere) return;

        using var _ = await EnterShiftActionAsync();
        ShiftErrorMessage = string.Empty;
        var orgId = _session.OrganizationId;
        var currencies = await _currencyRepo.GetAllAsync(orgId);
        var counts = await _dialogService.ShowOpenShiftDialogAsync(currencies);
        if (counts is null) return; // operator cancelled

        try
        {
            await _shiftService.OpenAsync(orgId, row.RegisterId, _session.UserId, counts);
            await InitializeAsync();
        }
        catch (InvalidOperationException ex)
        {
            ShiftErrorMessage = ex.Message;
        }
    }

    [RelayCommand]
    private async Task CloseShiftForRegister(RegisterRow row)
    {
        // Rows without an open shift carry no ShiftId, so they do nothing here.
        if (row?.ShiftId is not { } shiftId || !CanCloseShiftsHere) return;

        using var _ = await EnterShiftActionAsync();
        ShiftErrorMessage = string.Empty;
        // The shift is read again by id so the dialog works from current data. If it no longer
        // exists, nothing happens.
        var shift = await _shiftRepo.GetByIdAsync(shiftId);
        if (shift is null) return;

        // The dialog is labelled with the shift owner's name, not the session user's.
        var cashier = await _userRepo.GetByIdAsync(shift.UserId);
        var currencies = await _currencyRepo.GetAllAsync(_session.OrganizationId);
        var payments = await _saleRepo.GetPaymentsByShiftAsync(_session.OrganizationId, shiftId);
        var counts = await _dialogService.ShowCloseShiftDialogAsync(shift, payments, currencies, cashier?.Name ?? _loc.Get("Str_Common_NA"));
        if (counts is null) return;

        try
        {
            await _shiftService.CloseAsync(shiftId, counts);
            await InitializeAsync();
        }
        catch (InvalidOperationException ex)
        {
            ShiftErrorMessage = ex.Message;
        }
    }

    /// <summary>
    /// Read-only, so it skips the gate and can run concurrently. The row's already-formatted
    /// revenue is passed straight to the dialog.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task ViewShiftDetails(RegisterRow row)
    {
        if (row?.ShiftId is not { } shiftId || !CanSeeRegisters) return;

        var shift = await _shiftRepo.GetByIdAsync(shiftId);
        if (shift is null) return;

        var cashier = await _userRepo.GetByIdAsync(shift.UserId);
        var currencies = await _currencyRepo.GetAllAsync(_session.OrganizationId);
        var payments = await _saleRepo.GetPaymentsByShiftAsync(_session.OrganizationId, shiftId);
        await _dialogService.ShowShiftDetailsDialogAsync(shift, payments, currencies, cashier?.Name ?? _loc.Get("Str_Common_NA"), row.Revenue);
    }

    /// <summary>
    /// Frees the semaphore slot on Dispose. Interlocked.Exchange makes sure the slot is freed only
    /// once, even if Dispose is called twice.
    /// </summary>
    private sealed class ShiftActionRelease : IDisposable
    {
        private readonly SemaphoreSlim _gate;
        private int _released;

        public ShiftActionRelease(SemaphoreSlim gate)
        {
            _gate = gate;
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _released, 1) == 0)
                _gate.Release();
        }
    }
}
