/*
 * Drives the main window: it tracks the screen now shown, a stack of side drawers, the active
 * sidebar section with its tab strip, and the badges for notifications, pending payments, exchange
 * rate, sync and photo backfill. Initialize must run once after construction. It subscribes to the
 * services' events, points the launcher handlers back at this class, opens the first screen and
 * starts the background refreshes; Detach later removes those subscriptions. Session permissions
 * gate every section, tab and command. While any open drawer blocks navigation, every navigation
 * command reports it cannot execute. Service callbacks hop onto the UI dispatcher before they
 * touch bound properties.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdarex.Ui.Core.Infrastructure.Auth;
using Valdarex.Ui.Core.Infrastructure.Sync;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Services.Notifications;
using Valdarex.Ui.Core.Views.Account;
using Valdarex.Ui.Core.Views.Products;
using Valdarex.Ui.Core.Views.Purchases;
using Valdarex.Ui.Core.Views.Reports;
using Valdarex.Ui.Core.Views.Settings;
using Valdarex.Ui.Core.Views.Counts;
using Valdarex.Ui.Core.Views.CostSheets;
using Valdarex.Ui.Core.Views.Dashboard;
using Valdarex.Ui.Core.Views.Customers;
using Valdarex.Ui.Core.Views.AuditLog;
using Valdarex.Ui.Core.Views.Transfers;
using Valdarex.Ui.Core.Views.Nomenclators;
using Valdarex.Ui.Core.Views.Orders;
using Valdarex.Ui.Core.Views.Expenses;
using Valdarex.Ui.Core.Views.Instances;
using Valdarex.Ui.Core.Views.Stock;
using Valdarex.Ui.Core.Views.WriteOffs;
using Valdarex.Ui.Core.Views.BillCounter;
using Valdarex.Ui.Core.Views.POS;
using BillDrawerVM = Valdarex.Ui.Core.Views.BillCounter.BillCounterViewModel;
using Valdarex.Licensing.Abstractions;
using Microsoft.Extensions.DependencyInjection;

namespace Valdarex.Ui.Core.Shell;

public partial class ShellViewModel : ObservableObject
{
	/// <summary>
	/// Every Can* property calls Can on the session each time it is read, so bindings see a new
	/// answer only when that property's change is raised.
	/// </summary>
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
	/// <summary>
	/// Nullable dependencies switch features off when they are absent. With no scope factory,
	/// OpenAccount returns at once and the bill-counter source is built with a null factory.
	/// </summary>
	private readonly IServiceScopeFactory? _scopes;
	private readonly BusinessSwitcherViewModel? _businesses;
	private readonly SyncBackgroundService? _syncService;
	private readonly DeviceConfigService? _deviceConfig;
	/// <summary>
	/// When present, this switch decides whether orders are active and whether customers are
	/// enabled. When it is null, orders fall back to the license feature and customers count as
	/// enabled.
	/// </summary>
	private readonly OrdersSwitch? _ordersSwitch;
	private readonly ITransferLauncher? _transfers;
	/// <summary>
	/// Told whether the POS screen is showing and reloaded on every screen change.
	/// </summary>
	private readonly ViewingLocation? _viewing;
	public ViewingLocation? Viewing => _viewing;
	private readonly SyncPhotosProgress? _photos;
	/// <summary>
	/// Receives ShowTab as its handler. Its CurrentTab mirrors ActiveTab, and Forget is called
	/// whenever the user picks a tab or leaves every tab.
	/// </summary>
	private readonly IInventoryFlow? _flow;
	private readonly IBillDenominationsSource? _billDenominations;
	private readonly LocalTokenStore? _tokenStore;

	/// <summary>
	/// Set in the same dispatcher call that refills Notifications, so the badge and the list always
	/// come from the same snapshot.
	/// </summary>
	[ObservableProperty]
	private int _notificationCount;

	[ObservableProperty]
	private int _pendingPaymentsCount;

	/// <summary>
	/// Changing this runs OnCurrentViewModelChanged, which updates the section, the tabs, a pending
	/// low-stock request and the viewing location.
	/// </summary>
	[ObservableProperty]
	private object? _currentViewModel;

	[ObservableProperty]
	private string _rateChipText = string.Empty;

	[ObservableProperty]
	private string _syncStatusText = string.Empty;

	[ObservableProperty]
	private bool _isSyncing;

	/// <summary>
	/// Holds sidebar keys such as "dashboard", "pos", "reports", "reports-hub", "inventory",
	/// "customers" and "settings". The generated setter rebuilds the tab strip only when the value
	/// actually changes.
	/// </summary>
	[ObservableProperty]
	private string _activeSection = "dashboard";

	/// <summary>
	/// Only stores dependencies. Nothing is subscribed until Initialize runs, so a freshly built
	/// shell ignores every service event.
	/// </summary>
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
		SyncPhotosProgress? photos = null,
		IInventoryFlow? flow = null,
		IBillDenominationsSource? billDenominations = null,
		LocalTokenStore? tokenStore = null)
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
		_flow = flow;
		_billDenominations = billDenominations;
		_tokenStore = tokenStore;
	}

	public BusinessSwitcherViewModel? Businesses => _businesses;

	/// <summary>
	/// A null option or the current business returns early. Work counts as in progress when the
	/// cart has items or has a target; an empty cart that is editing an order still asks. Declining
	/// the prompt leaves everything unchanged.
	/// </summary>
	[RelayCommand(CanExecute = nameof(CanNavigate))]
	private async Task SwitchBusinessAsync(BusinessOption? option)
	{
		if (_businesses == null || option == null || option.IsCurrent)
			return;

		var inProgress = _cart.Items.Count > 0 || _cart.Target != null;
		if (inProgress && !await _dialogService.ConfirmAsync(
			_loc.Get("Str_Business_SwitchWarnTitle"), _loc.Get("Str_Business_SwitchWarnMessage"),
			_loc.Get("Str_Business_SwitchConfirm"), destructive: false)) return;

		_businesses.OpenBusiness(option, closeThisWindow: true);
	}

	[RelayCommand(CanExecute = nameof(CanNavigate))]
	private async Task NewBusinessAsync()
	{
		if (_businesses == null) return;

		// A null result means the dialog was cancelled, and nothing is created.
		var result = await _dialogService.ShowSimpleNameDialogAsync(
			_loc.Get("Str_Business_NewTitle"), _loc.Get("Str_Business_NewNameLabel"));
		if (result == null) return;

		// Create returns null on success or an error message. The message is shown as returned,
		// under the same dialog title.
		var error = _businesses.Create(result.Name, closeThisWindow: false);
		if (error != null)
			await _dialogService.AlertAsync(_loc.Get("Str_Business_NewTitle"), error, _loc.Get("Str_Common_Accept"));
	}

	public ObservableCollection<NotificationItem> Notifications { get; } = new();

	/// <summary>
	/// A null item or an unknown SourceKey does nothing. Both stock keys lead to the catalog
	/// filtered to low stock. The whole command is disabled while a drawer locks navigation.
	/// </summary>
	[RelayCommand(CanExecute = nameof(CanNavigate))]
	private void OpenNotification(NotificationItem? item)
	{
		switch (item?.SourceKey)
		{
			case "pending-payments":
				NavigateToPendingPayments();
				break;
			case "low-stock":
				NavigateToStock();
				break;
			case "out-of-stock":
				NavigateToStock();
				break;
			case "sync":
				// The command does not wait for the sync to finish.
				_ = SyncNowAsync();
				break;
			case "license":
				NavigateToLicense();
				break;
			case "update-available":
				// NavigateToUpdates is a plain method, not a command, so the only lock check it
				// gets is this command's CanExecute.
				NavigateToUpdates();
				break;
			case "recovery-code":
				NavigateToUsersSecurity();
				break;
			case "orders-overdue":
				NavigateToOrders();
				break;
		}
	}

	[RelayCommand]
	private async Task RefreshNotificationsAsync()
	{
		await _notifications.RefreshAsync();
	}

	/// <summary>
	/// May be raised off the UI thread. The list is cleared and refilled inside the dispatcher
	/// callback rather than diffed.
	/// </summary>
	private void OnNotificationsChanged()
	{
		_ = _ui.InvokeAsync(() =>
		{
			Notifications.Clear();
			foreach (var item in _notifications.Items) Notifications.Add(item);
			NotificationCount = _notifications.Count;
		});
	}

	/// <summary>
	/// The last element is the top drawer. While the stack is not empty, Push, Remove and Replace
	/// keep exactly one entry with IsTop set.
	/// </summary>
	public ObservableCollection<DrawerEntry> DrawerStack { get; } = new();

	public bool IsDrawerOpen => DrawerStack.Count > 0;

	/// <summary>Si el drawer activo pide el ancho doble.</summary>
	public bool IsTopDrawerWide =>
		DrawerStack.Count > 0 && DrawerStack[^1].Width == DrawerWidth.Wide;

	/// <summary>
	/// Both this and ActiveDrawerKey return an empty string when no drawer is open.
	/// </summary>
	public string ActiveDrawerTitle => DrawerStack.Count > 0 ? DrawerStack[^1].Title : string.Empty;

	public string ActiveDrawerKey => DrawerStack.Count > 0 ? DrawerStack[^1].ViewKind.Name : string.Empty;

	// Mientras un drawer abierto bloquea la navegación, no se puede cambiar de sección.
	public bool IsNavigationLocked => DrawerStack.Any(d => d.BlocksNavigation);

	/// <summary>
	/// The CanExecute for every navigation command. Commands re-query it only when
	/// NotifyDrawerChanged calls NotifyCanExecuteChanged.
	/// </summary>
	private bool CanNavigate() => !IsNavigationLocked;

	/// <summary>Cierra, de arriba hacia abajo, los drawers que no tienen cambios sin guardar.</summary>
	public void CloseDrawersBeforeNavigation()
	{
		// The reversed array is a snapshot, so the loop stays valid if closing a drawer removes it
		// from DrawerStack. Drawers with unsaved changes stay open, and a blocking drawer among
		// them keeps navigation locked.
		foreach (var drawer in DrawerStack.Reverse().ToArray())
			if (!drawer.ViewModel.HasUnsavedChanges)
				drawer.RequestClose?.Invoke(false);
	}

	/// <summary>
	/// The old top is demoted before the add, so two entries never both report IsTop.
	/// </summary>
	public void PushDrawer(DrawerEntry entry)
	{
		if (DrawerStack.Count > 0) DrawerStack[^1].IsTop = false;
		DrawerStack.Add(entry);
		entry.IsTop = true;
		NotifyDrawerChanged();
	}

	public void RemoveDrawer(DrawerEntry entry)
	{
		// Whether the entry was on top has to be known before Remove, because afterwards the last
		// element is a different drawer. Removing a middle drawer leaves the top untouched. An
		// entry that is not in the stack returns without raising anything.
		var wasTop = DrawerStack.Count > 0 && DrawerStack[^1] == entry;
		if (!DrawerStack.Remove(entry))
			return;
		if (wasTop && DrawerStack.Count > 0)
			DrawerStack[^1].IsTop = true;
		NotifyDrawerChanged();
	}

	public void ReplaceDrawer(DrawerEntry entry)
	{
	    // The old entries are snapshotted and the stack is cleared before the new drawer goes in.
	    // If a closed drawer then calls RemoveDrawer on itself, Remove finds nothing and returns
	    // early, so the new top is not disturbed.
	    var toClose = DrawerStack.ToArray();
		DrawerStack.Clear();
		foreach (var d in toClose) d.IsTop = false;
		DrawerStack.Add(entry);
		entry.IsTop = true;
		NotifyDrawerChanged();
		// The replaced drawers are closed after the swap, from the top down.
		for (var i = toClose.Length - 1; i >= 0; i--) toClose[i].RequestClose?.Invoke(false);
	}

	/// <summary>
	/// These properties have no backing field, so their change must be raised by hand after every
	/// stack mutation. The command refresh re-enables or disables navigation.
	/// </summary>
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

	/// <summary>
	/// Every command whose CanExecute is CanNavigate has to appear here. One left out keeps its old
	/// enabled state after a drawer opens or closes.
	/// </summary>
	private IEnumerable<IRelayCommand> NavigationCommands() =>
	[
		OpenNotificationCommand, OpenExchangeRatesDrawerCommand, OpenAccountCommand,
		LogoutCommand, SwitchBusinessCommand, NewBusinessCommand,
		NavigateToDashboardCommand, NavigateToPosCommand, NavigateToCatalogCommand,
		NavigateToNewProductCommand, NavigateToStockCommand, NavigateToCostSheetsCommand,
		NavigateToMovementsCommand, NavigateToPendingPaymentsCommand, NavigateToReportsCommand,
		NavigateToShiftsCommand, NavigateToReportsHubCommand, NavigateToPurchasesCommand,
		NavigateToOrdersCommand, NavigateToExpensesCommand, NavigateToNomenclatorsCommand,
		NavigateToSettingsCommand, NavigateToUsersSecurityCommand, NavigateToLicenseCommand,
		NavigateToAuditLogCommand, NavigateToCustomersCommand, NavigateToTransfersCommand
	];

	/// <summary>
	/// Asks only the top drawer to close, and does nothing when none is open. It is not gated by
	/// CanNavigate, so it still works while navigation is locked.
	/// </summary>
	[RelayCommand]
	private void CloseDrawer()
	{
		if (DrawerStack.Count > 0)
			DrawerStack[^1].RequestClose?.Invoke(false);
	}

	public string UserName => _session.UserName;

	/// <summary>
	/// The resolver returns a localization key, which is translated on each read.
	/// </summary>
	public string RoleLabel => _loc.Get(RoleResolver.RoleLabelKey(_session));

	public bool CanPos => _session.Can("sales.create");

	/// <summary>
	/// True with reports.view or inventory.view, the same as CanReports.
	/// </summary>
	public bool CanDashboard => CanReports;

	public bool CanMovements => _session.Can("inventory.view");

	public bool CanStockLookup => _session.Can("inventory.view");

	public bool CanCount => _session.Can("inventory.count");

	public bool CanWriteOff => _session.Can("inventory.writeoff");

	public bool CanProduce => _session.Can("inventory.produce");

	public bool CanWriteOffReport => _session.Can("inventory.writeoff");

	public bool CanPurchasing => _session.Can("purchasing.view");

	/// <summary>The Inventario submenu shows only while at least one of its tabs is
	/// authorized.</summary>
	public bool CanInventory => ShellMenu.InventoryTabs.Any(t => CanTab(t.Key));

	/// <summary>
	/// Gathers the sidebar keys this role may open and lets ShellMenu decide whether the menu
	/// shows. It is recomputed on each read and raised again by NotifySectionGates.
	/// </summary>
	public bool ShowsMenu
	{
		get
		{
			var enabled = new List<string>();
			enabled.AddRange(ShellMenu.VisibleKeys.Where(k => ShellGates.IsAllowed(this, k)));
			return ShellMenu.ShowsMenu(enabled);
		}
	}

	public bool CanCustomersSection => ShellMenu.CustomerTabs.Any(t => CanTab(t.Key));

	/// <summary>Whether the current role may open this tab.</summary>
	public bool CanTab(string tab) => tab switch
	{
		"productos" => CanCatalog,
		"compras" => CanPurchasing,
		"traspasos" => CanTransfers,
		"salidas" => CanWriteOff,
		"elaboracion" => CanProduce,
		"conteo" => CanCount,
		"movimientos" => CanMovements,
		"pedidos" => CanOrdersBoard,
		"clientes" => CanCustomers,
		"ventas" => CanSalesHistory,
		"turnos" => CanSalesHistory && CanSeeAllSales,
		"transferencias" => CanSalesHistory && CanSeeAllSales,
		"gastos" => CanSalesHistory && CanExpenses,
		_ => false,
	};

	/// <summary>Pedidos: requiere el permiso y el módulo activo (el interruptor de pedidos o,
	/// sin él, la licencia).</summary>
	public bool CanOrders =>
		_session.Can("orders.view") &&
		(_ordersSwitch?.IsActive ?? _featureService.IsEnabled("orders"));

	/// <summary>El tablero de pedidos pide además el directorio de clientes o los reportes.</summary>
	public bool CanOrdersBoard => CanOrders && (_session.Can("customers.directory") || _session.Can("reports.view"));

	/// <summary>
	/// Awaits the switch refresh and then raises the dependent gates. Initialize starts it without
	/// awaiting, so bindings first see the switch's earlier state.
	/// </summary>
	public async Task LoadOrdersSwitchAsync()
	{
		if (_ordersSwitch == null) return;
		await _ordersSwitch.RefreshAsync();
		OnPropertyChanged(nameof(CanOrders));
		OnPropertyChanged(nameof(CanCustomers));
		NotifySectionGates();
	}

	/// <summary>
	/// Property changes go through the dispatcher. The notification refresh is started outside it
	/// and is not awaited.
	/// </summary>
	private void OnOrdersSwitchChanged()
	{
		_ = _ui.InvokeAsync(() =>
		{
			OnPropertyChanged(nameof(CanOrders));
			OnPropertyChanged(nameof(CanCustomers));
			NotifySectionGates();
		});
		_ = _notifications.RefreshAsync();
	}

	public bool CanReports => _session.Can("reports.view") || _session.Can("inventory.view");

	public bool CanSalesReports => _session.Can("reports.view");

	/// <summary>
	/// CanSeeAllSales and CanGlobalSearch are false for a user limited to the register shift. That
	/// also hides the turnos and transferencias tabs.
	/// </summary>
	public bool CanSalesHistory => SalesScope.CanSeeSalesHistory(_session);

	public bool CanSeeAllSales => !SalesScope.SeesOnlyRegisterShift(_session);

	public bool CanGlobalSearch => !SalesScope.SeesOnlyRegisterShift(_session);

	public bool CanCatalog => _session.Can("catalog.view");

	public bool CanCostSheets => _session.Can("costsheets.manage");

	public bool CanCatalogNav => CanCatalog || CanMovements;

	/// <summary>
	/// Hidden while the products tab itself is active. RefreshSectionTabs raises it because
	/// ActiveTab changes there.
	/// </summary>
	public bool ShowNewProductButton => _session.Can("catalog.manage") && ActiveTab != "productos";

	public bool CanNomenclators => NomencladoresViewModel.AnyTab(_session);

	public bool CanSettings => _session.Can("settings.manage");

	public bool CanLicense => _session.Can("licensing.view");

	/// <summary>El diario de auditoría, solo al rol que lo revisa.</summary>
	public bool CanAuditLog => _session.Can("audit.view");

	/// <summary>Gastos routine CRUD; reports of spending stay behind sales.history.</summary>
	public bool CanExpenses => _session.Can("expenses.view");

	/// <summary>
	/// Needs the directory permission. When there is no orders switch, customers count as enabled.
	/// </summary>
	public bool CanCustomers => _session.Can("customers.directory") && (_ordersSwitch?.CustomersEnabled ?? true);

	// Sync is a multi-device feature and only means anything against a cloud server
	// (server mode with its own data). SQLite-mode devices are isolated by design.
	public bool CanSync => _syncService != null && _deviceConfig != null
		&& ComputeCanSync(_featureService.IsEnabled("multi_device"), _deviceConfig.AuthMode);

	/// <summary>
	/// A pure check against "local", ignoring case. Licensed with "LOCAL" gives false; licensed
	/// with null gives true, because null never equals "local"; not licensed always gives false.
	/// </summary>
	public static bool ComputeCanSync(bool multiDeviceLicensed, string? authMode)
		=> multiDeviceLicensed
			&& !string.Equals(authMode, "local", StringComparison.OrdinalIgnoreCase);

	/// <summary>
	/// Call once. A second call subscribes every handler again, so each event would be handled
	/// twice.
	/// </summary>
	public void Initialize()
	{
		// The status text shows "synced" until the sync service reports a status.
		SyncStatusText = _loc.Get("Str_Sync_Synced");

		if (_syncService != null)
		{
			_syncService.StatusChanged += OnSyncStatusChanged;
			_syncService.RemoteChangesApplied += OnRemoteChangesApplied;
		}

		WatchPhotos();
		_pendingPayments.CountChanged += OnPendingPaymentsChanged;
		_notifications.Changed += OnNotificationsChanged;
		// Other screens open cost sheets and tabs through these handlers. ShowTab still applies
		// CanTab, so the role gates hold.
		_costSheetLauncher.Handler = NavigateToCostSheets;
		if (_flow != null) _flow.Handler = ShowTab;
		if (_transfers != null)
		{
			// The transfers launcher goes through the inventory flow when there is one. Without
			// it, it navigates directly.
			_transfers.Handler = () =>
			{
				if (_flow != null) _flow.Open(new FlowRequest("traspasos"));
				else NavigateToTransfers();
			};
			_transfers.Changed += OnTransfersAvailabilityChanged;
			_ = RefreshTransfersAsync();
		}

		if (_ordersSwitch != null)
		{
			_ordersSwitch.Changed += OnOrdersSwitchChanged;
			_ = LoadOrdersSwitchAsync();
		}

		WatchLanguage();

		// StartScreen goes straight to the navigation service. ActiveSection then comes from
		// SectionFor once CurrentViewModel changes.
		if (StartScreen is { } start)
			_navigation.NavigateTo(start);
		else
			NavigateToHome();

		if (!string.IsNullOrEmpty(StartAnnouncement))
			Announce(StartAnnouncement);

		// These refreshes run side by side without being awaited. Their results arrive through
		// properties and events.
		_ = RefreshRateChipAsync();
		_viewing?.Forget();
		_ = _viewing?.LoadAsync();
		_ = _pendingPayments.RefreshAsync();
		_ = _notifications.RefreshAsync();
	}

	/// <summary>Screen the session opens on; null opens the user's home section.</summary>
	public Type? StartScreen { get; set; }

	/// <summary>What the first screen announces once. Set from the launch outcome, never
	/// persisted, cleared after four seconds.</summary>
	public string? StartAnnouncement { get; set; }

	/// <summary>
	/// An empty string means no announcement is showing.
	/// </summary>
	[ObservableProperty]
	private string _announcement = string.Empty;

	/// <summary>
	/// The check after the delay stops an older timer from clearing a newer text. If A is set at 0s
	/// and B at 2s, A's timer at 4s sees B and leaves it, and B clears at 6s.
	/// </summary>
	private async void Announce(string text)
	{
		Announcement = text;
		await Task.Delay(TimeSpan.FromSeconds(4));
		if (Announcement == text) Announcement = string.Empty;
	}

	#region Language reload

	/// <summary>Language the shell's localized strings were loaded in — the cached UI is rebuilt
	/// when the current language stops matching it.</summary>
	private string _openedLanguage = string.Empty;
	/// <summary>
	/// True between WatchLanguage and Detach. Both the language reload and the remote-change reload
	/// check it.
	/// </summary>
	private bool _attached;
	/// <summary>
	/// Stops a burst of LanguageChanged events from starting several reloads. It is reset in a
	/// finally block, so a cancelled reload lets a later change try again.
	/// </summary>
	private bool _reloadQueued;

	/// <summary>Arms the live language switch: every screen is built around the strings it was
	/// born with, so a switch made in Account rebuilds this shell instead of leaving it stale.</summary>
	public void WatchLanguage()
	{
		// Records the language as of attach time; reloads happen only when the current language
		// differs from it.
		_openedLanguage = _loc.CurrentLanguage;
		_loc.LanguageChanged += OnLanguageChanged;
		_attached = true;
	}

	/// <summary>The app keeps this shell cached, so detaching is what lets a switched language
	/// tear it down when it is finally shown again.</summary>
	public void Detach()
	{
		// Safe to call more than once: the flag makes every call after the first return at once.
		if (!_attached) return;
		_attached = false;
		_loc.LanguageChanged -= OnLanguageChanged;
		if (_syncService != null) _syncService.StatusChanged -= OnSyncStatusChanged;
		if (_photos != null) _photos.Changed -= OnPhotosChanged;
		if (_syncService != null) _syncService.RemoteChangesApplied -= OnRemoteChangesApplied;
		_pendingPayments.CountChanged -= OnPendingPaymentsChanged;
		_notifications.Changed -= OnNotificationsChanged;
		if (_transfers != null) _transfers.Changed -= OnTransfersAvailabilityChanged;
		if (_ordersSwitch != null) _ordersSwitch.Changed -= OnOrdersSwitchChanged;
	}

	/// <summary>
	/// Raised from the transfers service; the gates are refreshed on the UI thread because tab
	/// visibility depends on CanTransfers.
	/// </summary>
	private void OnTransfersAvailabilityChanged()
	{
		_ = _ui.InvokeAsync(() =>
		{
			OnPropertyChanged(nameof(CanTransfers));
			NotifySectionGates();
		});
	}

	/// <summary>Tells the Inventario and Clientes menus to re-evaluate their gates and rebuilds
	/// the section tabs.</summary>
	private void NotifySectionGates()
	{
		OnPropertyChanged(nameof(CanInventory));
		OnPropertyChanged(nameof(CanCustomersSection));
		OnPropertyChanged(nameof(ShowsMenu));
		OnPropertyChanged(nameof(CanGlobalSearch));
		// Tab visibility depends on CanTab, so the strip is rebuilt whenever a gate may have
		// changed.
		RefreshSectionTabs();
	}

	/// <summary>
	/// The awaitable form. RefreshTransfersAsync only updates the service, while this method also
	/// raises the gates that read it.
	/// </summary>
	public async Task LoadTransfersAsync()
	{
		await RefreshTransfersAsync();
		OnPropertyChanged(nameof(CanTransfers));
		NotifySectionGates();
	}

	private async Task RefreshTransfersAsync()
	{
		if (_transfers == null) return;
		try
		{
			await _transfers.RefreshAsync();
		}
		catch (Exception ex) when (ex is not OutOfMemoryException)
		{
			// A failed refresh leaves the current availability as it is.
		}
	}

	/// <summary>
	/// Ignored when detached, when a reload is already queued, or when the language has not really
	/// changed from the one the shell opened in.
	/// </summary>
	private void OnLanguageChanged()
	{
		if (!_attached || _reloadQueued || _loc.CurrentLanguage == _openedLanguage)
			return;
		_reloadQueued = true;
		_ = ReloadForLanguageAsync();
	}

	/// <summary>Rebuilds the shell in the new language on the screen the user was looking at.
	/// Unsaved drawers (other than Account) ask before their changes are discarded.</summary>
	private async Task ReloadForLanguageAsync()
	{
		// Let the language switch finish before rebuilding.
		await Task.Yield();
		try
		{
			// Checked again after the yield, because the shell may have been detached or the
			// language switched back in the meantime.
			if (!_attached || _loc.CurrentLanguage == _openedLanguage)
				return;

			// Account drawers are left out of the check, so their unsaved state never triggers the
			// prompt. Declining keeps the old-language UI, and the finally block lets a later
			// switch try again.
			if (DrawerStack.Any(d => d.ViewModel is not AccountViewModel && d.ViewModel.HasUnsavedChanges)
				&& !await _dialogService.ConfirmAsync(
					_loc.Get("Str_Common_DiscardChangesTitle"),
					_loc.Get("Str_Common_DiscardChangesMessage"),
					_loc.Get("Str_Common_Discard"),
					destructive: true))
				return;

			// The screen type is captured before the drawers close, so the rebuilt shell reopens
			// the same screen.
			var shown = CurrentViewModel?.GetType();

			foreach (var drawer in DrawerStack.Reverse().ToArray())
				drawer.RequestClose?.Invoke(false);

			// The message is fetched after the switch, so it comes out in the new language.
			_navigation.ReloadShell(shown, _loc.Get("Str_Account_LanguageSaved"));
		}
		finally
		{
			_reloadQueued = false;
		}
	}

	#endregion

	/// <summary>
	/// The count is set on the UI thread, and notifications are refreshed because they include a
	/// pending-payments entry.
	/// </summary>
	private void OnPendingPaymentsChanged(int count)
	{
		_ = _ui.InvokeAsync(() => PendingPaymentsCount = count);
		_ = _notifications.RefreshAsync();
	}

	#region Photos backfill progress

	[ObservableProperty]
	private string _photosProgressText = string.Empty;

	/// <summary>Whether a photo backfill is in progress.</summary>
	public bool HasPhotosProgress => PhotosProgressText.Length > 0;

	/// <summary>
	/// HasPhotosProgress is computed from the text, so its change has to be raised from this
	/// generated hook.
	/// </summary>
	partial void OnPhotosProgressTextChanged(string value) =>
		OnPropertyChanged(nameof(HasPhotosProgress));

	/// <summary>
	/// Empty unless a backfill is running with a positive total, which hides the chip. Running with
	/// done 3 and total 10 formats the resource string with 3 and 10; running with total 0 gives an
	/// empty string.
	/// </summary>
	public static string PhotosText(ILocalizationService loc, bool running, int done, int total) =>
		running && total > 0
			? string.Format(loc.Get("Str_Sync_PhotosProgress"), done, total)
			: string.Empty;

	/// <summary>
	/// The initial text is set at once, so a backfill that is already running shows before its next
	/// Changed event.
	/// </summary>
	internal void WatchPhotos()
	{
		if (_photos == null) return;
		_photos.Changed += OnPhotosChanged;
		PhotosProgressText = PhotosText(_loc, _photos.Running, _photos.Done, _photos.Total);
	}

	/// <summary>
	/// Only WatchPhotos subscribes this handler, and it does so after its null check, so _photos is
	/// non-null here.
	/// </summary>
	private void OnPhotosChanged() => _ = _ui.InvokeAsync(() =>
		PhotosProgressText = PhotosText(_loc, _photos!.Running, _photos.Done, _photos.Total));

	#endregion

	/// <summary>Reads the live exchange rates and updates the chip text.</summary>
	public async Task RefreshRateChipAsync()
	{
		// The chip text is the dialog service's summary of the live rates.
		RateChipText = await _dialogService.GetRateSummaryAsync();
	}

	[RelayCommand(CanExecute = nameof(CanNavigate))]
	private async Task OpenExchangeRatesDrawerAsync()
	{
		// The chip is read again after the drawer call returns, so any rate edits made there
		// appear.
		await _dialogService.ShowExchangeRatesDrawerAsync();
		await RefreshRateChipAsync();
	}

	/// <summary>El contador de billetes está siempre disponible, como el botón de tasas.</summary>
	[RelayCommand]
	private async Task OpenBillCounterAsync()
	{
		// Uses the injected source when there is one. Otherwise it builds one from the scope
		// factory and the session.
		var denominations = await (_billDenominations ?? new BillDenominationsSource(_scopes, _session)).GetAsync();
		await _dialogService.ShowCustomDrawerAsync(
			_loc.Get("Str_BillCounter_Title"), new BillDrawerVM(denominations));
	}

	public ObservableCollection<SectionTabItem> SectionTabs { get; } = new();

	/// <summary>
	/// The strip shows only with two or more tabs; a section with a single allowed tab shows none.
	/// </summary>
	public bool HasSectionTabs => SectionTabs.Count > 1;

	/// <summary>
	/// Written only by RefreshSectionTabs, as the tab of the current screen or an empty string.
	/// </summary>
	public string ActiveTab { get; private set; } = string.Empty;

	/// <summary>Which tab a loaded screen belongs to, or null when it has none.</summary>
	public static string? TabFor(object? viewModel) => viewModel switch
	{
		ProductCatalogViewModel product => product.CurrentTab,
		PurchasesViewModel => "compras",
		TransfersViewModel => "traspasos",
		StockWriteOffViewModel => "salidas",
		StockProductionViewModel => "elaboracion",
		StockCountViewModel => "conteo",
		OrdersViewModel => "pedidos",
		Valdarex.Ui.Core.Views.Customers.CustomersViewModel => "clientes",
		ReportsViewModel reports => reports.CurrentTab,
		TransferPaymentsViewModel => "transferencias",
		ExpensesViewModel => "gastos",
		_ => null
	};

	/// <summary>
	/// Changing the section swaps which tab list the strip draws from.
	/// </summary>
	partial void OnActiveSectionChanged(string value) => RefreshSectionTabs();

	/// <summary>Rebuilds the section's tab strip from the screen being shown.</summary>
	public void RefreshSectionTabs()
	{
		// The active tab comes from the screen itself, for example the catalog's or reports' own
		// CurrentTab.
		ActiveTab = TabFor(CurrentViewModel) ?? string.Empty;
		// Off every tab, the pending inventory flow is dropped.
		if (ActiveTab.Length == 0) _flow?.Forget();
		// The flow sees null rather than an empty string when no tab is active.
		if (_flow != null)
			_flow.CurrentTab = ActiveTab.Length == 0 ? null : ActiveTab;

		// Sections without tabs give null, which turns into an empty list and hides the strip.
		var section = ShellMenu.TabsOf(ActiveSection);
		var visible = section?.Where(t => CanTab(t.Key)).ToList() ?? [];

		// The strip is rebuilt only when the allowed key sequence changes, for example when a role
		// loses traspasos. A plain tab switch keeps the existing items and commands and only flips
		// IsActive.
		if (SectionTabs.Count != visible.Count
			|| !SectionTabs.Select(t => t.Key).SequenceEqual(visible.Select(t => t.Key)))
		{
			SectionTabs.Clear();
			foreach (var tab in visible)
			{
				var key = tab.Key;
				// Each item's command captures its own copy of the key, so every tab selects
				// itself.
				SectionTabs.Add(new SectionTabItem(key, _loc.Get(ShellMenu.LabelKey(key)),
					new RelayCommand(() => SelectTab(key))));
			}
		}

		foreach (var tab in SectionTabs)
			tab.IsActive = tab.Key == ActiveTab;

		OnPropertyChanged(nameof(HasSectionTabs));
		OnPropertyChanged(nameof(ActiveTab));
		OnPropertyChanged(nameof(ShowNewProductButton));
	}

	public void NavigateToInventory() => OpenFirstTab(ShellMenu.InventoryTabs);

	public void NavigateToCustomersSection() => OpenFirstTab(ShellMenu.CustomerTabs);

	/// <summary>Opens the section on its first tab the role is allowed into.</summary>
	private void OpenFirstTab(IReadOnlyList<ShellMenu.Tab> tabs)
	{
		// Honors the navigation lock and drops any pending flow. If the role may open none of the
		// tabs, nothing happens.
		if (!CanNavigate()) return;
		_flow?.Forget();
		var first = tabs.FirstOrDefault(t => CanTab(t.Key));
		if (first != null) ShowTab(first.Key);
	}

	/// <summary>Opens a tab the user picked; re-picking the current tab does nothing.</summary>
	public void SelectTab(string tab)
	{
		// The flow is dropped even when the current tab is picked again; only the navigation is
		// skipped.
		if (!CanNavigate() || !CanTab(tab)) return;
		_flow?.Forget();
		if (tab == ActiveTab) return;
		ShowTab(tab);
	}

	public void ShowTab(string tab)
	{
		// "pos" is not one of CanTab's keys, so it is gated by CanPos. Any unknown tab fails
		// CanTab and returns.
		if (tab == "pos" ? !CanPos : !CanTab(tab)) return;

		switch (tab)
		{
			case "pos":
				NavigateToPos();
				break;
			case "productos":
				// The section is set before navigating. The catalog's tab is then set on the
				// screen found in CurrentViewModel.
				ActiveSection = "inventory";
				_navigation.NavigateTo<ProductCatalogViewModel>();
				if (CurrentViewModel is ProductCatalogViewModel pc) pc.CurrentTab = "productos";
				break;
			case "movimientos":
				NavigateToMovements();
				break;
			case "compras":
				NavigateToPurchases();
				break;
			case "traspasos":
				NavigateToTransfers();
				break;
			case "salidas":
				ActiveSection = "inventory";
				_navigation.NavigateTo<StockWriteOffViewModel>();
				break;
			case "elaboracion":
				ActiveSection = "inventory";
				_navigation.NavigateTo<StockProductionViewModel>();
				break;
			case "conteo":
				ActiveSection = "inventory";
				_navigation.NavigateTo<StockCountViewModel>();
				break;
			case "pedidos":
				NavigateToOrders();
				break;
			case "clientes":
				_ = NavigateToCustomersAsync();
				break;
			// When reports are already showing, only their tab is switched in place. Otherwise
			// turnos opens the shifts view and ventas opens the plain reports.
			case "ventas":
			case "turnos":
				if (CurrentViewModel is ReportsViewModel rp) rp.CurrentTab = tab;
				else if (tab == "turnos") NavigateToShifts();
				else NavigateToReports();
				break;
			case "transferencias":
				ActiveSection = "reports";
				_navigation.NavigateTo<TransferPaymentsViewModel>();
				break;
			case "gastos":
				NavigateToExpenses();
				break;
		}

		// An in-place tab switch leaves CurrentViewModel unchanged, so its change hook never runs;
		// this call updates ActiveTab and the strip instead.
		RefreshSectionTabs();
	}

	/// <summary>The low-stock attention link opens the catalog with the Inventory tab
	/// showing exactly the products short of stock. Set before navigating so the flag
	/// survives <see cref="OnCurrentViewModelChanged"/>.</summary>
	private bool _lowStockOnNextCatalog;

	/// <summary>Asks the catalog to open filtered to products short of stock.</summary>
	public void ExpectLowStockCatalog()
	{
		// If the catalog is already showing, the filter applies at once. Otherwise the flag waits
		// for the next screen change.
		_lowStockOnNextCatalog = true;
		ApplyExpectedLowStock();
	}

	/// <summary>Drops a pending low-stock request.</summary>
	public void CancelExpectedLowStockCatalog() => _lowStockOnNextCatalog = false;

	/// <summary>
	/// Works once: the flag is cleared as soon as a catalog receives the filter.
	/// </summary>
	private void ApplyExpectedLowStock()
	{
		if (!_lowStockOnNextCatalog || CurrentViewModel is not ProductCatalogViewModel catalog) return;
		_lowStockOnNextCatalog = false;
		catalog.CurrentTab = "productos";
		catalog.ProductsViewModel.ApplyLowStockFilter();
	}

	/// <summary>
	/// The low-stock request is applied first, then the section is derived from the screen, and
	/// after that the tabs, the viewing location and the transfers availability are refreshed.
	/// </summary>
	partial void OnCurrentViewModelChanged(object? value)
	{
		ApplyExpectedLowStock();
		var section = SectionFor(value);
		// A screen that SectionFor does not know keeps the previous section highlighted.
		if (section != null) ActiveSection = section;
		RefreshSectionTabs();
		if (_viewing != null)
		{
			_viewing.OnPos = value is PosViewModel;
			_ = _viewing.LoadAsync();
		}
		_ = RefreshTransfersAsync();
	}

	/// <summary>Which sidebar section a loaded screen belongs to, or null when it belongs to none.</summary>
	public static string? SectionFor(object? viewModel) => viewModel switch
	{
		DashboardViewModel => "dashboard",
		PosViewModel => "pos",
		ReportsViewModel or TransferPaymentsViewModel or ExpensesViewModel => "reports",
		ReportsHubViewModel or AvailableProductsViewModel or ProductControlViewModel or StockLookupViewModel
			or WriteOffReportViewModel or SalesByProductViewModel or SalesByDayViewModel or SalesByHourViewModel
			or InventoryValueViewModel or PeriodResultViewModel or BusinessGrowthViewModel or SlowMovingViewModel
			or SalesTallySheetViewModel => "reports-hub",
		ProductCatalogViewModel or StockCountViewModel or StockWriteOffViewModel or StockProductionViewModel
			or PurchasesViewModel or TransfersViewModel => "inventory",
		OrdersViewModel or CustomersViewModel => "customers",
		CostSheetsViewModel => "costsheets",
		NomencladoresViewModel => "nomenclators",
		SettingsViewModel => "settings",
		AuditLogViewModel => "audit",
		_ => null,
	};

	/// <summary>
	/// A status outside the listed ones keeps the current text. Synced appends the local time as
	/// hours and minutes.
	/// </summary>
	private void OnSyncStatusChanged(SyncStatus status) =>
		_ = _ui.InvokeAsync(() =>
		{
			IsSyncing = status == SyncStatus.Syncing;
			SyncStatusText = status switch
			{
				SyncStatus.Syncing         => _loc.Get("Str_Sync_Syncing"),
				SyncStatus.Synced          => $"{_loc.Get("Str_Sync_Synced")} · {Formatting.LocalDay.Now:HH:mm}",
				SyncStatus.Error           => _loc.Get("Str_Sync_Error"),
				SyncStatus.LicenseBlocked  => _loc.Get("Str_Sync_LicenseBlocked"),
				SyncStatus.DeviceBlocked   => _loc.Get("Str_Sync_DeviceBlocked"),
				SyncStatus.ProtocolMismatch => _loc.Get("Str_Sync_ProtocolMismatch"),
				_                          => SyncStatusText
			};
		});

	/// <summary>
	/// Ignored once detached. Notifications and pending payments are refreshed without waiting for
	/// the screen reload.
	/// </summary>
	private void OnRemoteChangesApplied(SyncCycleResult result)
	{
		if (!_attached) return;
		// The reload is started on the UI thread and its result is discarded.
		_ = _ui.InvokeAsync(() => _ = ReloadCurrentScreenAsync(result));
		_ = _notifications.RefreshAsync();
		_ = _pendingPayments.RefreshAsync();
	}

	/// <summary>Recarga la pantalla activa tras una sincronización si ella lo pide y ningún drawer
	/// tiene cambios sin guardar.</summary>
	public async Task<bool> ReloadCurrentScreenAsync(SyncCycleResult? result = null)
	{
		// Returns false at every refusal and true only after the screen has reloaded.
		if (CurrentViewModel is not IRemoteChangesAware reloader) return false;

		// A null result, as in a manual call, skips the screen's own check of whether the cycle
		// matters to it.
		if (result is not null && !reloader.WantsReloadAfter(result))
			return false;

		if (!reloader.CanReloadAfterRemoteChanges)
			return false;

		// Any drawer with unsaved changes blocks the reload, so edits are never lost under it.
		if (DrawerStack.Any(d => d.ViewModel.HasUnsavedChanges))
			return false;

		try
		{
			await reloader.ReloadAfterRemoteChangesAsync();
			return true;
		}
		catch (Exception ex) when (ex is not OutOfMemoryException)
		{
			// A failed reload is reported as false and the screen stays as it was.
			return false;
		}
	}

	/// <summary>Where this user's app opens: the dashboard for report readers, the register for
	/// sellers, otherwise the first section the role is allowed into.</summary>
	public string HomeSectionKey => CanDashboard
		? "dashboard"
		: CanPos
			? "pos"
            : ShellMenu.VisibleKeys.FirstOrDefault(k => ShellGates.IsAllowed(this, k)) ?? "dashboard";

	/// <summary>
	/// The home key can come from ShellMenu.VisibleKeys, and NavigateToSection sends keys it does
	/// not list, such as "audit", to the dashboard.
	/// </summary>
	private void NavigateToHome() => NavigateToSection(HomeSectionKey);

	/// <summary>
	/// Inventory and customers open on their first allowed tab. Every other known key calls its own
	/// navigation command method.
	/// </summary>
	private void NavigateToSection(string key)
	{
		switch (key)
		{
			case "pos":
				NavigateToPos();
				break;
			case "reports":
				NavigateToReports();
				break;
			case "reports-hub":
				NavigateToReportsHub();
				break;
			case "inventory":
				NavigateToInventory();
				break;
			case "customers":
				NavigateToCustomersSection();
				break;
			case "costsheets":
				NavigateToCostSheets();
				break;
			case "nomenclators":
				NavigateToNomenclators();
				break;
			case "settings":
				NavigateToSettings();
				break;
			default:
				NavigateToDashboard();
				break;
		}
	}

	[RelayCommand(CanExecute = nameof(CanNavigate))]
	private void NavigateToDashboard()
	{
		// The section is set before NavigateTo. The strip is rebuilt once for the section change
		// and again when the new screen loads.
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
		ActiveSection = "inventory";
		_navigation.NavigateTo<ProductCatalogViewModel>();
	}

	[RelayCommand(CanExecute = nameof(CanNavigate))]
	private void NavigateToNewProduct()
	{
		ActiveSection = "inventory";
		_navigation.NavigateTo<ProductCatalogViewModel>();
		// The add dialog is requested on the catalog found right after navigating.
		if (CurrentViewModel is ProductCatalogViewModel pc)
			pc.ProductsViewModel.ShouldOpenAddDialogOnLoad = true;
	}

	[RelayCommand(CanExecute = nameof(CanNavigate))]
	private void NavigateToStock()
	{
		ActiveSection = "inventory";
		_navigation.NavigateTo<ProductCatalogViewModel>();
		// Shows the products tab with the low-stock filter, the destination of both stock
		// notifications.
		if (CurrentViewModel is ProductCatalogViewModel pc)
		{
			pc.CurrentTab = "productos";
			pc.ProductsViewModel.ApplyLowStockFilter();
		}
	}

	public void OpenDashboardLink(DashboardLink link)
	{
		// Both the navigation lock and DashboardLinks.CanOpen must allow the link, or nothing
		// happens.
		if (!CanNavigate() || !DashboardLinks.CanOpen(this, link)) return;
		switch (link)
		{
			case DashboardLink.Sales:
				ShowTab("ventas");
				break;
			case DashboardLink.Shifts:
				ShowTab("turnos");
				break;
			case DashboardLink.LowStock:
				// The request is recorded before ShowTab, so the catalog picks it up whether it is
				// already showing or loads next.
				ExpectLowStockCatalog();
				ShowTab("productos");
				break;
			case DashboardLink.Users:
				NavigateToUsersSecurity();
				break;
			case DashboardLink.License:
				NavigateToLicense();
				break;
			case DashboardLink.Devices:
				// The multi-device screens live under Configuración.
				ActiveSection = "settings";
				_navigation.NavigateTo<SettingsViewModel>();
				// Role-based tab: users who can manage devices land on equipos, others on
				// dispositivos.
				if (CurrentViewModel is SettingsViewModel sv)
					sv.CurrentTab = sv.CanManageDevices ? "equipos" : "dispositivos";
				break;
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
		ActiveSection = "inventory";
		_navigation.NavigateTo<TransfersViewModel>();
	}

	[RelayCommand(CanExecute = nameof(CanNavigate))]
	private void NavigateToMovements()
	{
		ActiveSection = "inventory";
		_navigation.NavigateTo<ProductCatalogViewModel>();
		if (CurrentViewModel is ProductCatalogViewModel pc)
			pc.CurrentTab = "movimientos";
	}

	[RelayCommand(CanExecute = nameof(CanNavigate))]
	private void NavigateToPendingPayments()
	{
		ActiveSection = "reports";
		_navigation.NavigateTo<ReportsViewModel>();
		if (CurrentViewModel is ReportsViewModel rp)
			rp.ShowOnlyPendingPayments();
	}

	[RelayCommand(CanExecute = nameof(CanNavigate))]
	private void NavigateToReports()
	{
		ActiveSection = "reports";
		_navigation.NavigateTo<ReportsViewModel>();
	}

	[RelayCommand(CanExecute = nameof(CanNavigate))]
	private void NavigateToShifts()
	{
		ActiveSection = "reports";
		_navigation.NavigateTo<ReportsViewModel>();
		if (CurrentViewModel is ReportsViewModel rp)
			rp.CurrentTab = "turnos";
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
		ActiveSection = "inventory";
		_navigation.NavigateTo<PurchasesViewModel>();
	}

	// Traspasos: permiso de traspaso y más de una ubicación en el negocio.
	public bool CanTransfers => _session.Can("inventory.transfer") && (_transfers?.HasSeveralLocations ?? false);

	[RelayCommand(CanExecute = nameof(CanNavigate))]
	private void NavigateToOrders()
	{
		// Without the orders board the user lands on the POS if allowed. Otherwise nothing
		// happens.
		if (!CanOrdersBoard) { if (CanPos) NavigateToPos(); return; }
		ActiveSection = "customers"; // Orders is a Clientes tab, not a Reportes/commerce page
		_navigation.NavigateTo<OrdersViewModel>();
	}

	[RelayCommand(CanExecute = nameof(CanNavigate))]
	private void NavigateToExpenses()
	{
		ActiveSection = "reports";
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
		if (CurrentViewModel is SettingsViewModel sv)
			sv.CurrentTab = "usuarios";
	}

	[RelayCommand(CanExecute = nameof(CanNavigate))]
	private void NavigateToLicense()
	{
		ActiveSection = "settings";
		_navigation.NavigateTo<SettingsViewModel>();
		if (CurrentViewModel is SettingsViewModel sv)
			sv.CurrentTab = "licencia";
	}

	private void NavigateToUpdates()
	{
		ActiveSection = "settings";
		_navigation.NavigateTo<SettingsViewModel>();
		if (CurrentViewModel is SettingsViewModel sv)
			sv.CurrentTab = "actualizaciones";
	}

	[RelayCommand(CanExecute = nameof(CanNavigate))]
	private void NavigateToAuditLog()
	{
		ActiveSection = "audit";
		_navigation.NavigateTo<AuditLogViewModel>();
	}

	[RelayCommand(CanExecute = nameof(CanNavigate))]
	private async Task NavigateToCustomersAsync()
	{
		// Returns without navigating when the directory permission or the customers switch is off.
		if (!CanCustomers) return;
		ActiveSection = "customers";
		_navigation.NavigateTo<CustomersViewModel>();
	}

	[RelayCommand(CanExecute = nameof(CanNavigate))]
	private async Task OpenAccountAsync()
	{
		if (_scopes == null) return;
		// The scope carries the current session, so the account view model it resolves works as
		// this user.
		var scope = _scopes.CreateScopeWithSession(_session);
		try
		{
			var account = scope.ServiceProvider.GetRequiredService<AccountViewModel>();
			// The account is loaded before the drawer opens, so the drawer shows filled-in data.
			await account.LoadAsync();
			await _dialogService.ShowCustomDrawerAsync(_loc.Get("Str_Account_Title"), account);
		}
		finally
		{
			// The scope is disposed once the drawer call returns or throws.
			scope.Dispose();
		}
	}

	[RelayCommand(CanExecute = nameof(CanNavigate))]
	private async Task LogoutAsync()
	{
		// Unsaved work in an open drawer is confirmed before it is discarded.
		if (DrawerStack.Any(d => d.ViewModel.HasUnsavedChanges)
			&& !await _dialogService.ConfirmAsync(
				_loc.Get("Str_Common_DiscardChangesTitle"),
				_loc.Get("Str_Common_DiscardChangesMessage"),
				_loc.Get("Str_Common_Discard"),
				destructive: true))
			return;

		// An open cart or order is confirmed before the session ends, so the next user
		// does not inherit it.
		var inProgress = _cart.Items.Count > 0 || _cart.Target != null;
		if (inProgress && !await _dialogService.ConfirmAsync(
			_loc.Get("Str_Account_LogoutCartTitle"),
			_loc.Get(_cart.Target != null ? "Str_Account_LogoutOrderMessage" : "Str_Account_LogoutCartMessage"),
			_loc.Get("Str_Nav_Logout"),
			destructive: true)) return;

		// Drawers are closed top-down before the cart and session are cleared, and the login
		// screen comes last.
		foreach (var drawer in DrawerStack.Reverse().ToArray())
			drawer.RequestClose?.Invoke(false);

		_cart.Clear();
		_session.ClearSession();
		_tokenStore?.Clear();
		_navigation.ShowLogin();
	}

	[RelayCommand]
	private async Task SyncNowAsync()
	{
		// Does nothing when no sync service was injected.
		if (_syncService != null)
			await _syncService.SyncNowAsync();
	}
}
