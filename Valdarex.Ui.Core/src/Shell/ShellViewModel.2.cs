using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Valdarex.Licensing.Abstractions;
using Valdarex.POS.Enums;
using Valdarex.Ui.Core.Infrastructure.Auth;
using Valdarex.Ui.Core.Infrastructure.Sync;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Services.Notifications;
using Valdarex.Ui.Core.Views.Account;
using Valdarex.Ui.Core.Views.AuditLog;
using Valdarex.Ui.Core.Views.CostSheets;
using Valdarex.Ui.Core.Views.Counts;
using Valdarex.Ui.Core.Views.Customers;
using Valdarex.Ui.Core.Views.Dashboard;
using Valdarex.Ui.Core.Views.Expenses;
using Valdarex.Ui.Core.Views.Instances;
using Valdarex.Ui.Core.Views.Nomenclators;
using Valdarex.Ui.Core.Views.Orders;
using Valdarex.Ui.Core.Views.POS;
using Valdarex.Ui.Core.Views.Purchases;
using Valdarex.Ui.Core.Views.Products;
using Valdarex.Ui.Core.Views.Reports;
using Valdarex.Ui.Core.Views.Settings;
using Valdarex.Ui.Core.Views.Stock;
using Valdarex.Ui.Core.Views.Transfers;
using Valdarex.Ui.Core.Views.WriteOffs;

namespace Valdarex.Ui.Core.Shell;

public partial class ShellViewModel : ObservableObject
{
    private readonly ISessionService _session;
    private readonly INavigationService _navigation;
    private readonly IFeatureService _featureService;
    private readonly IDialogService _dialogService;
    private readonly IPendingPaymentsMonitor _pendingPayments;
    private readonly INotificationCenter _notifications;
    private readonly ICartService _cart;
    private readonly ILocalizationService _loc;
    private readonly ICostSheetLauncher _costSheetLauncher;
    private readonly IUiDispatcher _ui;
    private readonly IServiceScopeFactory? _scopes;
    private readonly BusinessSwitcherViewModel? _businesses;
    private readonly SyncBackgroundService? _syncService;
    private readonly DeviceConfigService? _deviceConfig;
    private readonly OrdersSwitch? _ordersSwitch;
    private readonly ITransferLauncher? _transfers;
    private readonly ViewingLocation? _viewing;
    private readonly SyncPhotosProgress? _photos;

    [ObservableProperty] private int _notificationCount;
    [ObservableProperty] private int _pendingPaymentsCount;
    [ObservableProperty] private object? _currentViewModel;
    [ObservableProperty] private string _rateChipText;
    [ObservableProperty] private string _syncStatusText;
    [ObservableProperty] private bool _isSyncing;
    [ObservableProperty] private string _activeSection;
    private string _openedLanguage;
    private bool _attached;
    private bool _reloadQueued;
    [ObservableProperty] private string _announcement;
    [ObservableProperty] private string _photosProgressText;

    // Business selector for the top bar; optional so hosts that don't
    // register it still build the shell.
    public ViewingLocation? Viewing => _viewing;
    public BusinessSwitcherViewModel? Businesses => _businesses;

    [RelayCommand(CanExecute = nameof(CanNavigate))]
    private async Task SwitchBusiness(BusinessOption? option)
    {
        if (_businesses is null || option is null || option.IsCurrent) return;
        if ((_cart.Items.Count > 0 || _cart.Target is not null)
            && !await _dialogService.ConfirmAsync(
                _loc.Get("Str_Business_SwitchWarnTitle"),
                _loc.Get("Str_Business_SwitchWarnMessage"),
                _loc.Get("Str_Business_SwitchConfirm"), false))
            return;
        _businesses.OpenBusiness(option, true);
    }

    [RelayCommand(CanExecute = nameof(CanNavigate))]
    private async Task NewBusiness()
    {
        if (_businesses is null) return;
        var name = await _dialogService.ShowSimpleNameDialogAsync(
            _loc.Get("Str_Business_NewTitle"),
            _loc.Get("Str_Business_NewNameLabel"));
        if (name is null) return;
        var error = _businesses.Create(name.Name, false);
        if (error is not null)
            await _dialogService.AlertAsync(_loc.Get("Str_Business_NewTitle"), error, _loc.Get("Str_Common_Accept"));
    }

    public ObservableCollection<NotificationItem> Notifications { get; }

    [RelayCommand(CanExecute = nameof(CanNavigate))]
    private void OpenNotification(NotificationItem? item)
    {
        switch (item?.SourceKey)
        {
            case "pending-payments": NavigateToPendingPayments(); break;
            // Tap → Stock filtered to low stock.
            case "low-stock": NavigateToStock(); break;
            case "out-of-stock": NavigateToStock(); break;
            // Tap on the sync error → retry the sync.
            case "sync": SyncNow(); break;
            case "license": NavigateToLicense(); break;
            case "update-available": NavigateToUpdates(); break;
            case "recovery-code": NavigateToUsersSecurity(); break;
            case "orders-ready": NavigateToOrdersReady(); break;
            case "orders-overdue": NavigateToOrders(); break;
        }
    }

    [RelayCommand]
    private async Task RefreshNotifications() => await _notifications.RefreshAsync();

    /// <summary>
    /// Marshals a notification refresh onto the UI thread — the center may
    /// raise <see cref="INotificationCenter.Changed"/> off it, which would
    /// throw on the observable collection.
    /// </summary>
    private void OnNotificationsChanged()
        => _ui.InvokeAsync(() =>
        {
            Notifications.Clear();
            foreach (var item in _notifications.Items) Notifications.Add(item);
            NotificationCount = _notifications.Count;
        });

    // Open drawers, bottom to top.
    public ObservableCollection<DrawerEntry> DrawerStack { get; } = new();

    public bool IsDrawerOpen => DrawerStack.Count > 0;

    public bool IsTopDrawerWide => DrawerStack.Count > 0 && DrawerStack[^1].Width == DrawerWidth.Wide;

    public string ActiveDrawerTitle => DrawerStack.Count > 0 ? DrawerStack[^1].Title : string.Empty;

    public string ActiveDrawerKey => DrawerStack.Count > 0 ? DrawerStack[^1].ViewKind.Name : string.Empty;

    public bool IsNavigationLocked => DrawerStack.Any(d => d.BlocksNavigation);

    private bool CanNavigate() => !IsNavigationLocked;

    public ShellViewModel(
        ISessionService session,
        INavigationService navigation,
        IFeatureService featureService,
        IDialogService dialogService,
        IPendingPaymentsMonitor pendingPayments,
        INotificationCenter notifications,
        ICartService cart,
        ILocalizationService loc,
        ICostSheetLauncher costSheetLauncher,
        IUiDispatcher ui,
        IServiceScopeFactory? scopes = null,
        BusinessSwitcherViewModel? businesses = null,
        SyncBackgroundService? syncService = null,
        DeviceConfigService? deviceConfig = null,
        OrdersSwitch? ordersSwitch = null,
        ITransferLauncher? transfers = null,
        ViewingLocation? viewing = null,
        SyncPhotosProgress? photos = null)
    {
        _session = session;
        _navigation = navigation;
        _featureService = featureService;
        _dialogService = dialogService;
        _pendingPayments = pendingPayments;
        _notifications = notifications;
        _cart = cart;
        _loc = loc;
        _costSheetLauncher = costSheetLauncher;
        _ui = ui;
        _scopes = scopes;
        _businesses = businesses;
        _syncService = syncService;
        _deviceConfig = deviceConfig;
        _ordersSwitch = ordersSwitch;
        _transfers = transfers;
        _viewing = viewing;
        _photos = photos;
        Notifications = new ObservableCollection<NotificationItem>();
        _rateChipText = string.Empty;
        _syncStatusText = string.Empty;
        _activeSection = "dashboard";
        _openedLanguage = string.Empty;
        _announcement = string.Empty;
        _photosProgressText = string.Empty;
    }

    /// <summary>
    /// Lands the shell: hooks the sync, photo, pending-payments, notification,
    /// transfer and orders-switch events, wires the cost-sheet and transfer
    /// launchers, navigates to the start screen (or the dashboard) and fires
    /// the first refreshes.
    /// </summary>
    public void Initialize()
    {
        SyncStatusText = _loc.Get("Str_Sync_Synced");
        if (_syncService is not null)
        {
            _syncService.StatusChanged += OnSyncStatusChanged;
            _syncService.RemoteChangesApplied += OnRemoteChangesApplied;
        }
        WatchPhotos();
        _pendingPayments.CountChanged += OnPendingPaymentsChanged;
        _notifications.Changed += OnNotificationsChanged;
        _costSheetLauncher.Handler = NavigateToCostSheets;
        if (_transfers is not null)
        {
            _transfers.Handler = NavigateToTransfers;
            _transfers.Changed += OnTransfersAvailabilityChanged;
            _ = RefreshTransfersAsync();
        }
        if (_ordersSwitch is not null)
        {
            _ordersSwitch.Changed += OnOrdersSwitchChanged;
            _ = LoadOrdersSwitchAsync();
        }
        WatchLanguage();
        var start = StartScreen;
        if (start is not null)
            _navigation.NavigateTo(start);
        else
            NavigateToDashboard();
        if (!string.IsNullOrEmpty(StartAnnouncement))
            Announce(StartAnnouncement);
        _ = RefreshRateChipAsync();
        if (_viewing is not null)
        {
            _viewing.Forget();
            _ = _viewing.LoadAsync();
        }
        _ = _pendingPayments.RefreshAsync();
        _ = _notifications.RefreshAsync();
    }

    /// <summary>
    /// Where a deep link asked the shell to land. Null falls back to the
    /// dashboard.
    /// </summary>
    public Type? StartScreen { get; set; }

    /// <summary>One-shot message shown after a deep-linked boot (self-clearing).</summary>
    public string? StartAnnouncement { get; set; }

    /// <summary>Shows <paramref name="text"/> in the top bar, then clears (4 s).</summary>
    /// <remarks>Async void is the fire-and-forget shape here: nothing observes
    /// the task.</remarks>
    private async void Announce(string text)
    {
        Announcement = text;
        await Task.Delay(TimeSpan.FromSeconds(4));
        if (Announcement == text) Announcement = string.Empty;
    }

    /// <summary>
    /// Remembers the language the shell opened with and listens for changes;
    /// a different language reloads the whole shell.
    /// </summary>
    public void WatchLanguage()
    {
        _openedLanguage = _loc.CurrentLanguage;
        _loc.LanguageChanged += OnLanguageChanged;
        _attached = true;
    }

    /// <summary>
    /// Stops listening when the shell leaves the visual tree (logout), so a
    /// detached shell no longer answers for a later session.
    /// </summary>
    public void Detach()
    {
        if (!_attached) return;
        _attached = false;
        _loc.LanguageChanged -= OnLanguageChanged;
        if (_syncService is not null) _syncService.StatusChanged -= OnSyncStatusChanged;
        if (_photos is not null) _photos.Changed -= OnPhotosChanged;
        if (_syncService is not null) _syncService.RemoteChangesApplied -= OnRemoteChangesApplied;
        _pendingPayments.CountChanged -= OnPendingPaymentsChanged;
        _notifications.Changed -= OnNotificationsChanged;
        if (_transfers is not null) _transfers.Changed -= OnTransfersAvailabilityChanged;
        if (_ordersSwitch is not null) _ordersSwitch.Changed -= OnOrdersSwitchChanged;
    }

    private void OnTransfersAvailabilityChanged() =>
        _ui.InvokeAsync(() => OnPropertyChanged(nameof(CanTransfers)));

    /// <summary>Awaitable form: refreshes transfer availability and repaints the menu.</summary>
    public async Task LoadTransfersAsync()
    {
        await RefreshTransfersAsync();
        OnPropertyChanged(nameof(CanTransfers));
    }

    private async Task RefreshTransfersAsync()
    {
        if (_transfers is null) return;
        try { await _transfers.RefreshAsync(); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // A missed refresh leaves the nav as it was until the next one.
        }
    }

    private void OnLanguageChanged()
    {
        // Only one reload at a time, and only for a real change of language.
        if (!_attached || _reloadQueued || _loc.CurrentLanguage == _openedLanguage) return;
        _reloadQueued = true;
        _ = ReloadForLanguageAsync();
    }

    private async Task ReloadForLanguageAsync()
    {
        // Yield to the next dispatcher turn before showing any modal.
        await Task.Yield();
        try
        {
            if (!_attached || _loc.CurrentLanguage == _openedLanguage) return;
            // Confirm before discarding drawer work.
            if (DrawerStack.Any(d => d.ViewModel is not AccountViewModel
                                     && d.ViewModel.HasUnsavedChanges)
                && !await _dialogService.ConfirmAsync(
                    _loc.Get("Str_Common_DiscardChangesTitle"),
                    _loc.Get("Str_Common_DiscardChangesMessage"),
                    _loc.Get("Str_Common_Discard"), true))
                return;
            var screen = CurrentViewModel?.GetType();
            foreach (var drawer in DrawerStack.Reverse().ToArray())
                drawer.RequestClose?.Invoke(false);
            _navigation.ReloadShell(screen, _loc.Get("Str_Account_LanguageSaved"));
        }
        finally
        {
            _reloadQueued = false;
        }
    }

    /// <summary>
    /// Marshals a monitor update onto the UI thread — the monitor may raise
    /// it off it — and refreshes the notifications.
    /// </summary>
    private void OnPendingPaymentsChanged(int count)
    {
        _ui.InvokeAsync(() => PendingPaymentsCount = count);
        _ = _notifications.RefreshAsync();
    }

    /// <summary>True while the photo sync shows progress (top bar).</summary>
    public bool HasPhotosProgress => PhotosProgressText.Length > 0;

    /// <summary>Top-bar label for the photo counter; empty when idle.</summary>
    public static string PhotosText(ILocalizationService loc, bool running, int done, int total)
        => running && total > 0 ? string.Format(loc.Get("Str_Sync_PhotosProgress"), done, total) : string.Empty;

    internal void WatchPhotos()
    {
        if (_photos is null) return;
        _photos.Changed += OnPhotosChanged;
        PhotosProgressText = PhotosText(_loc, _photos.Running, _photos.Done, _photos.Total);
    }

    private void OnPhotosChanged() =>
        _ui.InvokeAsync(() => PhotosProgressText = PhotosText(_loc, _photos!.Running, _photos.Done, _photos.Total));

    public async Task RefreshRateChipAsync()
        => RateChipText = await _dialogService.GetRateSummaryAsync();

    /// <summary>
    /// Clicking the rate chip opens the exchange-rates drawer; the chip
    /// refreshes on the way out.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanNavigate))]
    private async Task OpenExchangeRatesDrawer()
    {
        await _dialogService.ShowExchangeRatesDrawerAsync();
        await RefreshRateChipAsync();
    }

    // Flags that the next catalog shown should open filtered to low stock;
    // cleared as soon as it is applied.
    private bool _lowStockOnNextCatalog;

    /// <summary>
    /// Asks for the low-stock filter on the catalog — applied now if the
    /// catalog is current, otherwise when it next becomes current.
    /// </summary>
    public void ExpectLowStockCatalog()
    {
        _lowStockOnNextCatalog = true;
        ApplyExpectedLowStock();
    }

    // Cancel before the catalog appears: the filter must not ride along onto
    // a manual visit.
    public void CancelExpectedLowStockCatalog() => _lowStockOnNextCatalog = false;

    private void ApplyExpectedLowStock()
    {
        if (_lowStockOnNextCatalog
            && CurrentViewModel is ProductCatalogViewModel catalog)
        {
            _lowStockOnNextCatalog = false;
            catalog.CurrentTab = "productos";
            catalog.ProductsViewModel.ApplyLowStockFilter();
        }
    }

    /// <summary>
    /// Maps the current screen to the sidebar section that owns it, so
    /// cross-screen jumps light up the right entry. Null for screens no
    /// sidebar entry owns.
    /// </summary>
    public static string? SectionFor(object? viewModel) => viewModel switch
    {
        DashboardViewModel => "dashboard",
        PosViewModel => "pos",
        ReportsViewModel => "reports",
        ReportsHubViewModel or AvailableProductsViewModel or ProductControlViewModel
            or StockLookupViewModel or WriteOffReportViewModel or SalesByProductViewModel => "reports-hub",
        ProductCatalogViewModel or StockCountViewModel or StockWriteOffViewModel => "products",
        ExpensesViewModel => "expenses",
        OrdersViewModel => "orders",
        CostSheetsViewModel => "costsheets",
        PurchasesViewModel => "purchases",
        NomencladoresViewModel => "nomenclators",
        SettingsViewModel => "settings",
        Views.AuditLog.AuditLogViewModel => "audit",
        CustomersViewModel => "customers",
        TransfersViewModel => "transfers",
        _ => null,
    };

    partial void OnCurrentViewModelChanged(object? value)
    {
        ApplyExpectedLowStock();
        var section = SectionFor(value);
        if (section is not null) ActiveSection = section;
        if (_viewing is not null)
        {
            _viewing.OnPos = value is PosViewModel;
            _ = _viewing.LoadAsync();
        }

        _ = RefreshTransfersAsync();
    }

    partial void OnActiveSectionChanged(string value) => OnPropertyChanged(nameof(ShowNewProductButton));

    partial void OnPhotosProgressTextChanged(string value) => OnPropertyChanged(nameof(HasPhotosProgress));

    /// <summary>
    /// Pushes an entry on the drawer stack: the previous top stops being the
    /// top one, the new entry becomes it.
    /// </summary>
    public void PushDrawer(DrawerEntry entry)
    {
        if (DrawerStack.Count > 0) DrawerStack[^1].IsTop = false;
        DrawerStack.Add(entry);
        entry.IsTop = true;
        NotifyDrawerChanged();
    }

    /// <summary>Pops an entry; if it was the top one the one below becomes the top.</summary>
    public void RemoveDrawer(DrawerEntry entry)
    {
        var wasTop = DrawerStack.Count > 0 && DrawerStack[^1] == entry;
        if (!DrawerStack.Remove(entry)) return;
        if (wasTop && DrawerStack.Count > 0) DrawerStack[^1].IsTop = true;
        NotifyDrawerChanged();
    }

    /// <summary>
    /// Replaces the whole stack with a single new entry, then asks the
    /// replaced drawers to close, topmost first.
    /// </summary>
    public void ReplaceDrawer(DrawerEntry entry)
    {
        var preserved = DrawerStack.ToArray();
        DrawerStack.Clear();
        foreach (var p in preserved) p.IsTop = false;
        DrawerStack.Add(entry);
        entry.IsTop = true;
        NotifyDrawerChanged();
        for (var i = preserved.Length - 1; i >= 0; i--)
            preserved[i].RequestClose?.Invoke(false);
    }

    private void NotifyDrawerChanged()
    {
        OnPropertyChanged(nameof(IsDrawerOpen));
        OnPropertyChanged(nameof(IsTopDrawerWide));
        OnPropertyChanged(nameof(ActiveDrawerTitle));
        OnPropertyChanged(nameof(ActiveDrawerKey));
        OnPropertyChanged(nameof(IsNavigationLocked));

        foreach (var command in NavigationCommands())
            command.NotifyCanExecuteChanged();
    }

    private IEnumerable<IRelayCommand> NavigationCommands() =>
    [
        OpenNotificationCommand,
        OpenExchangeRatesDrawerCommand,
        OpenAccountCommand,
        LogoutCommand,
        SwitchBusinessCommand,
        NewBusinessCommand,
        NavigateToDashboardCommand,
        NavigateToPosCommand,
        NavigateToCatalogCommand,
        NavigateToNewProductCommand,
        NavigateToStockCommand,
        NavigateToCostSheetsCommand,
        NavigateToMovementsCommand,
        NavigateToPendingPaymentsCommand,
        NavigateToReportsCommand,
        NavigateToReportsHubCommand,
        NavigateToPurchasesCommand,
        NavigateToOrdersCommand,
        NavigateToExpensesCommand,
        NavigateToNomenclatorsCommand,
        NavigateToSettingsCommand,
        NavigateToUsersSecurityCommand,
        NavigateToLicenseCommand,
        NavigateToAuditLogCommand,
        NavigateToCustomersCommand,
        NavigateToTransfersCommand,
    ];

    /// <summary>Scrim click / close button: the drawer itself decides (guards unsaved edits).</summary>
    [RelayCommand]
    private void CloseDrawer() => DrawerStack.LastOrDefault()?.RequestClose?.Invoke(false);

    public string UserName => _session.UserName;
    public string RoleLabel => _loc.Get(RoleResolver.RoleLabelKey(_session));

    public bool CanPos => _session.Can("sales.create");
    public bool CanMovements => _session.Can("inventory.view");
    // Moves need at least two places: a single-location business sees nothing.
    public bool CanTransfers => _session.Can("inventory.transfer") && (_transfers?.HasSeveralLocations ?? false);
    public bool CanStockLookup => _session.Can("inventory.view");
    public bool CanCount => _session.Can("inventory.count");
    public bool CanWriteOff => _session.Can("inventory.writeoff");
    public bool CanWriteOffReport => _session.Can("inventory.writeoff");
    public bool CanPurchasing => _session.Can("purchasing.view");

    // Orders need the permission AND the orders switch; without a switch the
    // licensed feature decides.
    public bool CanOrders => _session.Can("orders.view")
        && (_ordersSwitch?.IsActive ?? _featureService.IsEnabled("orders"));

    /// <summary>Reads the switch and repaints the menu.</summary>
    public async Task LoadOrdersSwitchAsync()
    {
        if (_ordersSwitch is null) return;
        await _ordersSwitch.RefreshAsync();
        OnPropertyChanged(nameof(CanOrders));
        OnPropertyChanged(nameof(CanCustomers));
    }

    private void OnOrdersSwitchChanged()
    {
        _ui.InvokeAsync(() =>
        {
            OnPropertyChanged(nameof(CanOrders));
            OnPropertyChanged(nameof(CanCustomers));
        });
        _ = _notifications.RefreshAsync();
    }

    /// <summary>Reports show to staff who may view reports or inventory.</summary>
    public bool CanReports => _session.Can("reports.view") || _session.Can("inventory.view");

    /// <summary>The consolidated sales reports need the reports permission.</summary>
    public bool CanSalesReports => _session.Can("reports.view");

    /// <summary>
    /// Sidebar/palette gate for the by-product sales history, decided by
    /// <see cref="SalesScope.CanSeeSalesHistory"/>.
    /// </summary>
    public bool CanSalesHistory => SalesScope.CanSeeSalesHistory(_session);
    public bool CanCatalog => _session.Can("catalog.view");
    public bool CanCostSheets => _session.Can("costsheets.manage");
    public bool CanCatalogNav => CanCatalog || CanMovements;

    /// <summary>
    /// The per-screen "Nuevo producto" button would restate the catalog's own
    /// "add new" button, so it stands down in the Products section.
    /// </summary>
    public bool ShowNewProductButton => _session.Can("catalog.manage")
        && ActiveSection != "products";

    /// <summary>The Nomenclators tile hub shows to anyone who may manage any tile.</summary>
    public bool CanNomenclators => NomencladoresViewModel.AnyTab(_session);

    /// <summary>The Settings hub needs the settings permission.</summary>
    public bool CanSettings => _session.Can("settings.manage");

    /// <summary>Licensing tile and its notification.</summary>
    public bool CanLicense => _session.Can("licensing.view");

    /// <summary>The audit trail screen is for staff with the permission.</summary>
    public bool CanAuditLog => _session.Can("audit.view");

    public bool CanExpenses => _session.Can("expenses.view");

    /// <summary>
    /// Customer directory: needs the permission and the customers switch
    /// (on when no switch is registered).
    /// </summary>
    public bool CanCustomers => _session.Can("customers.directory")
        && (_ordersSwitch?.CustomersEnabled ?? true);

    public bool CanSync => _syncService is not null && _deviceConfig is not null
        && ComputeCanSync(_featureService.IsEnabled("multi_device"), _deviceConfig.AuthMode);

    /// <summary>
    /// Syncing requires the multi-device license AND a device that is not in
    /// local authentication mode.
    /// </summary>
    public static bool ComputeCanSync(bool multiDeviceLicensed, string? authMode)
        => multiDeviceLicensed && !string.Equals(authMode, "local", StringComparison.OrdinalIgnoreCase);

    private void OnSyncStatusChanged(SyncStatus status)
        => _ui.InvokeAsync(() =>
        {
            IsSyncing = status == SyncStatus.Syncing;
            SyncStatusText = status switch
            {
                SyncStatus.Syncing => _loc.Get("Str_Sync_Syncing"),
                SyncStatus.Synced => $"{_loc.Get("Str_Sync_Synced")} · {Formatting.LocalDay.Now:HH:mm}",
                SyncStatus.Error => _loc.Get("Str_Sync_Error"),
                SyncStatus.LicenseBlocked => _loc.Get("Str_Sync_LicenseBlocked"),
                SyncStatus.DeviceBlocked => _loc.Get("Str_Sync_DeviceBlocked"),
                _ => SyncStatusText,
            };
        });

    /// <summary>
    /// A pull applied rows from another device: reload the screen the user is
    /// looking at on the UI thread and refresh notifications and pending
    /// payments.
    /// </summary>
    private void OnRemoteChangesApplied(SyncCycleResult result)
    {
        if (!_attached) return;
        _ui.InvokeAsync(() => { _ = ReloadCurrentScreenAsync(result); });
        _ = _notifications.RefreshAsync();
        _ = _pendingPayments.RefreshAsync();
    }

    /// <summary>
    /// Reloads the active screen in-place when it can refresh without data
    /// loss; returns whether it did. Busy screens and open drawers with
    /// unsaved changes are left alone.
    /// </summary>
    public async Task<bool> ReloadCurrentScreenAsync(SyncCycleResult? result = null)
    {
        if (CurrentViewModel is not IRemoteChangesAware aware) return false;
        if (result is not null && !aware.WantsReloadAfter(result)) return false;
        if (!aware.CanReloadAfterRemoteChanges) return false;
        // A drawer with unsaved changes keeps its draft; no reload now.
        if (DrawerStack.Any(d => d.ViewModel.HasUnsavedChanges)) return false;
        try
        {
            await aware.ReloadAfterRemoteChangesAsync();
            return true;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanNavigate))]
    private void NavigateToDashboard()
    {
        ActiveSection = "dashboard";
        _navigation.NavigateTo<DashboardViewModel>();
    }

    [RelayCommand(CanExecute = nameof(CanNavigate))]
    private void NavigateToPos()
    {
        ActiveSection = "pos";
        _navigation.NavigateTo<PosViewModel>();
    }

    [RelayCommand(CanExecute = nameof(CanNavigate))]
    private void NavigateToCatalog()
    {
        ActiveSection = "products";
        _navigation.NavigateTo<ProductCatalogViewModel>();
    }

    [RelayCommand(CanExecute = nameof(CanNavigate))]
    private void NavigateToNewProduct()
    {
        // Opens the catalog with its add-product dialog requested on load.
        ActiveSection = "products";
        _navigation.NavigateTo<ProductCatalogViewModel>();
        if (CurrentViewModel is ProductCatalogViewModel catalog)
            catalog.ProductsViewModel.ShouldOpenAddDialogOnLoad = true;
    }


    // The menu's "Low stock" entry lands already filtered.
    [RelayCommand(CanExecute = nameof(CanNavigate))]
    private void NavigateToStock()
    {
        ActiveSection = "products";
        _navigation.NavigateTo<ProductCatalogViewModel>();
        if (CurrentViewModel is ProductCatalogViewModel catalog)
        {
            catalog.CurrentTab = "productos";
            catalog.ProductsViewModel.ApplyLowStockFilter();
        }
    }

    [RelayCommand(CanExecute = nameof(CanNavigate))]
    private void NavigateToCostSheets()
    {
        ActiveSection = "costsheets";
        _navigation.NavigateTo<CostSheetsViewModel>();
    }

    [RelayCommand(CanExecute = nameof(CanNavigate))]
    private void NavigateToTransfers()
    {
        ActiveSection = "transfers";
        _navigation.NavigateTo<TransfersViewModel>();
    }

    /// <summary>Movements live in the catalog as a separate tab.</summary>
    [RelayCommand(CanExecute = nameof(CanNavigate))]
    private void NavigateToMovements()
    {
        ActiveSection = "products";
        _navigation.NavigateTo<ProductCatalogViewModel>();
        if (CurrentViewModel is ProductCatalogViewModel catalog)
            catalog.CurrentTab = "movimientos";
    }

    // Tap on the pending-payments notification: Reports scoped to pending
    // payments only.
    [RelayCommand(CanExecute = nameof(CanNavigate))]
    private void NavigateToPendingPayments()
    {
        ActiveSection = "reports";
        _navigation.NavigateTo<ReportsViewModel>();
        if (CurrentViewModel is ReportsViewModel reports)
            reports.OnlyPendingPayments = true;
    }

    [RelayCommand(CanExecute = nameof(CanNavigate))]
    private void NavigateToReports()
    {
        ActiveSection = "reports";
        _navigation.NavigateTo<ReportsViewModel>();
    }

    [RelayCommand(CanExecute = nameof(CanNavigate))]
    private void NavigateToReportsHub()
    {
        ActiveSection = "reports-hub";
        _navigation.NavigateTo<ReportsHubViewModel>();
    }

    [RelayCommand(CanExecute = nameof(CanNavigate))]
    private void NavigateToPurchases()
    {
        ActiveSection = "purchases";
        _navigation.NavigateTo<PurchasesViewModel>();
    }

    [RelayCommand(CanExecute = nameof(CanNavigate))]
    private void NavigateToOrders()
    {
        // The command does not follow CanOrders, so check it here.
        if (!CanOrders)
            return;
        ActiveSection = "orders";
        _navigation.NavigateTo<OrdersViewModel>();
    }

    // Tap on a ready-orders notification: the board focused on ready orders.
    private void NavigateToOrdersReady()
    {
        if (!CanOrders)
            return;
        ActiveSection = "orders";
        _navigation.NavigateTo<OrdersViewModel>();
        if (CurrentViewModel is OrdersViewModel orders)
            orders.FocusOn(SaleFulfilment.Ready);
    }

    [RelayCommand(CanExecute = nameof(CanNavigate))]
    private void NavigateToExpenses()
    {
        ActiveSection = "expenses";
        _navigation.NavigateTo<ExpensesViewModel>();
    }

    [RelayCommand(CanExecute = nameof(CanNavigate))]
    private void NavigateToNomenclators()
    {
        ActiveSection = "nomenclators";
        _navigation.NavigateTo<NomencladoresViewModel>();
    }


    [RelayCommand(CanExecute = nameof(CanNavigate))]
    private void NavigateToSettings()
    {
        ActiveSection = "settings";
        _navigation.NavigateTo<SettingsViewModel>();
    }

    [RelayCommand(CanExecute = nameof(CanNavigate))]
    private void NavigateToUsersSecurity()
    {
        ActiveSection = "settings";
        _navigation.NavigateTo<SettingsViewModel>();
        if (CurrentViewModel is SettingsViewModel settings)
            settings.CurrentTab = "usuarios";
    }

    // The licensing view is a tab of the Settings screen, so landing there is
    // the Settings navigation plus the tab.
    [RelayCommand(CanExecute = nameof(CanNavigate))]
    private void NavigateToLicense()
    {
        ActiveSection = "settings";
        _navigation.NavigateTo<SettingsViewModel>();
        if (CurrentViewModel is SettingsViewModel settings)
            settings.CurrentTab = "licencia";
    }

    /// <summary>Settings' updates tab — the update notification's target.</summary>
    private void NavigateToUpdates()
    {
        ActiveSection = "settings";
        _navigation.NavigateTo<SettingsViewModel>();
        if (CurrentViewModel is SettingsViewModel settings)
            settings.CurrentTab = "actualizaciones";
    }


    [RelayCommand(CanExecute = nameof(CanNavigate))]
    private void NavigateToAuditLog()
    {
        ActiveSection = "audit";
        _navigation.NavigateTo<AuditLogViewModel>();
    }

    // No parameter, so the command can also be executed from code.
    [RelayCommand(CanExecute = nameof(CanNavigate))]
    private async Task NavigateToCustomers()
    {
        if (!CanCustomers)
            return;
        ActiveSection = "customers";
        _navigation.NavigateTo<CustomersViewModel>();
    }

    // No parameter, so the command can also be executed from code.
    [RelayCommand(CanExecute = nameof(CanNavigate))]
    private async Task OpenAccount()
    {
        if (_scopes is null) return;
        // The scope lives as long as the drawer is shown.
        using var scope = _scopes.CreateScopeWithSession(_session);
        var account = scope.ServiceProvider.GetRequiredService<AccountViewModel>();
        await account.LoadAsync();
        await _dialogService.ShowCustomDrawerAsync(
            _loc.Get("Str_Account_Title"),
            account,
            DrawerWidth.Standard);
    }

    [RelayCommand(CanExecute = nameof(CanNavigate))]
    private async Task Logout()
    {
        // One confirm covers every open drawer with unsaved changes.
        if (DrawerStack.Any(d => d.ViewModel.HasUnsavedChanges)
            && !await _dialogService.ConfirmAsync(
                _loc.Get("Str_Common_DiscardChangesTitle"),
                _loc.Get("Str_Common_DiscardChangesMessage"),
                _loc.Get("Str_Common_Discard"), true))
            return;
        if ((_cart.Items.Count > 0 || _cart.Target is not null)
            && !await _dialogService.ConfirmAsync(
                _loc.Get("Str_Account_LogoutCartTitle"),
                _loc.Get(_cart.Target is not null ? "Str_Account_LogoutOrderMessage" : "Str_Account_LogoutCartMessage"),
                _loc.Get("Str_Nav_Logout"), true))
            return;

        // Close the drawers topmost first, then clear cart and session.
        foreach (var drawer in DrawerStack.Reverse().ToArray())
            drawer.RequestClose?.Invoke(false);
        _cart.Clear();
        _session.ClearSession();
        _navigation.ShowLogin();
    }

    [RelayCommand]
    private async Task SyncNow()
    {
        if (_syncService is not null)
            await _syncService.SyncNowAsync();
    }
}
