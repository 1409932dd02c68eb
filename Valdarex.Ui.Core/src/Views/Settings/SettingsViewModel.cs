/*
 * Holds the editable state of a settings screen as observable properties and switches between its
 * tabs. The primary constructor takes every service, many of them optional, and copies each into a
 * read-only field. The second constructor, for a machine that hosts the server itself, forwards to
 * it with null for device config, connection, sync, licence view, backups, diagnostics, updater,
 * instances and verifier. CommunityToolkit.Mvvm turns each [ObservableProperty] field into a
 * public property that raises change notifications, and the screen binds to those properties.
 * CurrentTab, set through the generated SetTabCommand, drives the IsXxxTab flags, while the Can*
 * flags ask the session for a permission or check whether an optional service was supplied.
 */
using System.Globalization;
using System.Collections.ObjectModel;

using Valdarex.Auth.Abstractions;
using Valdarex.Catalog.Abstractions;
using Valdarex.Finance;
using Valdarex.Inventory.Abstractions;
using Valdarex.Licensing;
using Valdarex.Licensing.Abstractions;
using Valdarex.Ui.Core.Infrastructure.Auth;
using Valdarex.Ui.Core.Infrastructure.Instances;
using Valdarex.Ui.Core.Infrastructure.Sync;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Services.Backup;
using Valdarex.Ui.Core.Services.Diagnostics;
using Valdarex.Ui.Core.Services.Printing;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Valdarex.Ui.Core.Views.Settings;

public partial class SettingsViewModel(
    ISettingsRepository settingsRepo,
    ICurrencyRepository currencyRepo,
    IUserRepository userRepo,
    IPasswordHasher passwordHasher,
    DeviceConfigService? deviceConfig,
    ServerConnection? connection,
    IFeatureService featureService,
    SyncBackgroundService? syncService,
    ISessionService session,
    ILocalizationService loc,
    IThemeService theme,
    Valdarex.Ui.Core.Views.Users.UsersViewModel usersViewModel,
    Valdarex.Ui.Core.Views.AuditLog.AuditLogViewModel auditLogViewModel,
    Valdarex.Ui.Core.Views.License.LicenseViewModel? licenseViewModel,
    IBackupService? backups,
    Services.Diagnostics.IDiagnosticsExporter? diagnostics,
    IDialogService dialogs,
    IFilePicker filePicker,
    IUiDispatcher ui,
    IApplicationHost applicationHost,
    Services.Branding.BusinessIconService businessIcon,
    IProductImageEncoder imageEncoder,
    UserLanguagePreference userLanguage,
    UpdatesViewModel? updates = null,
    ISigningUsers? signingUsers = null,
    IInstanceService? instances = null,
    SyncVerifier? syncVerifier = null,
    OrdersSwitch? ordersSwitch = null,
    IUserSessionRevoker? sessionRevoker = null,
    Valdarex.Ui.Core.Views.Devices.DeviceRosterViewModel? roster = null,
    ILocationRepository? locationRepo = null,
    ITicketPrinter? ticketPrinter = null,
    TicketPrinterSetting? ticketPrinterSetting = null) : ObservableObject
{
    #region Module propertys
    /// <summary>
    /// Each constructor parameter is captured once into a read-only field of the same name.
    /// Optional services stay null when they are not supplied, as the second constructor does for
    /// several of them.
    /// </summary>
    private readonly ISettingsRepository settingsRepo = settingsRepo;
    private readonly ICurrencyRepository currencyRepo = currencyRepo;
    private readonly IUserRepository userRepo = userRepo;
    private readonly IPasswordHasher passwordHasher = passwordHasher;
    private readonly DeviceConfigService deviceConfig = deviceConfig;
    /// <summary>
    /// This is null exactly when no ServerConnection was passed, and IsServerHosted reports that.
    /// </summary>
    private readonly ServerConnection connection = connection;
    private readonly IFeatureService featureService = featureService;
    private readonly SyncBackgroundService syncService = syncService;
    private readonly ISessionService session = session;
    private readonly ILocalizationService loc = loc;
    private readonly IThemeService theme = theme;
    private readonly IBackupService backups = backups;
    private readonly Services.Diagnostics.IDiagnosticsExporter diagnostics = diagnostics;
    private readonly IDialogService dialogs = dialogs;
    private readonly IFilePicker filePicker = filePicker;
    private readonly IUiDispatcher ui = ui;
    private readonly IApplicationHost applicationHost = applicationHost;
    private readonly Services.Branding.BusinessIconService businessIcon = businessIcon;
    private readonly IProductImageEncoder imageEncoder = imageEncoder;
    private readonly UserLanguagePreference userLanguage = userLanguage;
    private readonly ISigningUsers? signingUsers = signingUsers;
    private readonly IInstanceService? instances = instances;
    private readonly SyncVerifier? syncVerifier = syncVerifier;
    private readonly OrdersSwitch? ordersSwitch = ordersSwitch;
    private readonly IUserSessionRevoker? sessionRevoker = sessionRevoker;
    private readonly ILocationRepository? locationRepo = locationRepo;
    private readonly ITicketPrinter? ticketPrinter = ticketPrinter;
    private readonly TicketPrinterSetting? ticketPrinterSetting = ticketPrinterSetting;
    /// <summary>
    /// InstanceNameError next to it is empty when there is no error, and HasInstanceNameError reads
    /// its length.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BusinessIconLetter))]
    private string _instanceName = string.Empty;
    [ObservableProperty] private string _instanceNameError = string.Empty;
    /// <summary>
    /// This is the key of the open tab and starts on general. Each IsXxxTab flag compares it with
    /// one fixed key, so SetTab has to be given exactly one of those strings for any tab to show.
    /// </summary>
    [ObservableProperty] private string _currentTab = "general";
    [ObservableProperty] private bool _hasPurchaseSettings;
    [ObservableProperty] private string _selectedPurchaseDestination = "last";
    [ObservableProperty] private string _businessName = string.Empty;
    [ObservableProperty] private string _posName = string.Empty;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLayoutWarningVisible))]
    [NotifyPropertyChangedFor(nameof(LayoutWarningKey))]
    private string _selectedLanguage = "es";
    [ObservableProperty] private string _selectedTheme = "violet";
    /// <summary>
    /// Numeric settings are kept as the raw text the user typed, so an incomplete or non-numeric
    /// entry can sit in the field. They start from text defaults, such as 0 for the margin and 10
    /// for the pinned limit.
    /// </summary>
    [ObservableProperty] private string _defaultMarginInput = "0";
    /// <summary>
    /// This starts as the string that PriceRounding.SerializeStep gives for a step of 10, so the
    /// selection is held in that serialized form rather than as a decimal.
    /// </summary>
    [ObservableProperty]
    private string _selectedPriceRoundingStep = PriceRounding.SerializeStep(10m);
    /// <summary>
    /// This starts as the default bill denominations rendered as text by ToDisplay.
    /// </summary>
    [ObservableProperty]
    private string _billDenominationsInput = BillCounter.BillDenominations.ToDisplay(BillCounter.BillDenominations.Default);
    [ObservableProperty] private string _pinnedLimitInput = "10";
    [ObservableProperty] private string _selectedOutOfStockMode = "show";
    [ObservableProperty] private bool _posFreeLinesEnabled;
    [ObservableProperty] private bool _posEditLinesEnabled;
    /// <summary>
    /// Changing this flag also raises a change notification for CanChangeUseOrders, so anything
    /// bound to that property reads it again.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanChangeUseOrders))]
    private bool _posUseCustomersEnabled = true;
    [ObservableProperty] private bool _posUseOrdersEnabled = true;
    [ObservableProperty] private string _selectedDecimalSeparator = "auto";
    [ObservableProperty] private string _selectedCostMarginFormula = "markup_on_cost";
    [ObservableProperty] private string _costSheetActivity = "production";
    /// <summary>
    /// The cost-sheet inputs start empty rather than "0", so a field nobody has touched stays
    /// distinct from one holding 0. CostSheetError holds the single message shown for this group.
    /// </summary>
    [ObservableProperty] private string _costSheetVacationPercentInput = string.Empty;
    [ObservableProperty] private string _costSheetProductionOverheadPercentInput = string.Empty;
    [ObservableProperty] private string _costSheetAdminOverheadPercentInput = string.Empty;
    [ObservableProperty] private string _costSheetDistributionOverheadPercentInput = string.Empty;
    [ObservableProperty] private string _costSheetOverheadSalarySharePercentInput = string.Empty;
    [ObservableProperty] private string _costSheetPayrollTaxPercentInput = string.Empty;
    [ObservableProperty] private string _costSheetSalesTaxPercentInput = string.Empty;
    [ObservableProperty] private string _costSheetMonthlyVolumeInput = string.Empty;
    [ObservableProperty] private string _costSheetMaxProfitPercentInput = string.Empty;
    [ObservableProperty] private string _costSheetMaxOverheadProductionInput = string.Empty;
    [ObservableProperty] private string _costSheetMaxOverheadServicesInput = string.Empty;
    [ObservableProperty] private string _costSheetError = string.Empty;
    [ObservableProperty] private bool _costSheetVolumeIsPerDay;
    [ObservableProperty] private string _costSheetPriceRoundingStepInput = string.Empty;
    [ObservableProperty] private string _costSheetPriceRounding = "down";
    [ObservableProperty] private string _costSheetComponentUpdate = "notify";

    /// <summary>
    /// This is the signer picked for the prepared-by slot. Null means nobody is selected, and the
    /// approved-by slot below works the same way.
    /// </summary>
    [ObservableProperty] private Services.SigningUser? _selectedCostSheetPreparedBy;

    [ObservableProperty] private Services.SigningUser? _selectedCostSheetApprovedBy;
    [ObservableProperty] private string _statusMessage = string.Empty;
    [ObservableProperty] private bool _isSyncing;
    [ObservableProperty] private string _syncStatusText = string.Empty;
    [ObservableProperty] private string _lastSyncText = string.Empty;
    /// <summary>Visual preview of the chosen business icon.</summary>
    [ObservableProperty] private object? _businessIconPreview;
    [ObservableProperty] private bool _hasCustomBusinessIcon;
    [ObservableProperty] private string _businessIconError = string.Empty;
    /// <summary>
    /// Size value for the business icon preview, fixed at compile time.
    /// </summary>
    const int BusinessIconPreviewSize = 256;
    [ObservableProperty] private bool _isConnected;
    [ObservableProperty] private string _connectedServer = string.Empty;
    [ObservableProperty] private string _organizationCode = string.Empty;
    /// <summary>
    /// The connect URL field starts filled in with a local address on port 5000.
    /// </summary>
    [ObservableProperty] private string _connectUrl = "http://localhost:5000";
    [ObservableProperty] private string _connectionResult = string.Empty;
    [ObservableProperty] private bool _isConnecting;
    [ObservableProperty] private string? _serverProtocol;
    [ObservableProperty] private string? _serverVersion;
    [ObservableProperty] private string _newServerUrl = string.Empty;
    [ObservableProperty] private bool _isChangingServer;
    [ObservableProperty] private bool _needsReauthorization;
    [ObservableProperty] private string _reauthCode = string.Empty;
    [ObservableProperty] private string _reauthEmail = string.Empty;
    [ObservableProperty] private string _reauthPassword = string.Empty;

    /// <summary>
    /// Password-change inputs. The error text and HasPasswordError are separate properties, so both
    /// have to be set together to stay consistent.
    /// </summary>
    [ObservableProperty] private string _currentPassword = string.Empty;
    [ObservableProperty] private string _newPassword = string.Empty;
    [ObservableProperty] private string _confirmPassword = string.Empty;
    [ObservableProperty] private string _passwordErrorMessage = string.Empty;
    [ObservableProperty] private bool _hasPasswordError;
    [ObservableProperty] private string _passwordStatusMessage = string.Empty;

    /// <summary>
    /// Display text of the base currency, preset to a fixed label until something replaces it.
    /// </summary>
    [ObservableProperty] private string _baseCurrencyDisplay = "CUP — Peso Cubano";
    [ObservableProperty] private bool _isVerifying;
    [ObservableProperty] private string _verifyResult = string.Empty;
    /// <summary>
    /// This starts as an empty array instead of null, so a list bound to it has something to
    /// enumerate from the start.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<string> _verifyDetails = Array.Empty<string>();
    [ObservableProperty] private string _backupStatus = string.Empty;
    [ObservableProperty] private string _diagnosticsStatus = string.Empty;

    /// <summary>
    /// A plain field, not observable, so setting it raises no change notification and no binding
    /// sees it.
    /// </summary>
    private bool _loadingTicketPrinter;
    [ObservableProperty] private string _selectedTicketPrinter = string.Empty;
    [ObservableProperty] private string _ticketPrinterStatus = string.Empty;
    #endregion

    /// <summary>For a machine that hosts the server itself: no connection, sync,
    /// licence view, backups, diagnostics, updater, instances or verifier.</summary>
    public SettingsViewModel(
        ISettingsRepository settingsRepo,
        ICurrencyRepository currencyRepo,
        IUserRepository userRepo,
        IPasswordHasher passwordHasher,
        IFeatureService featureService,
        ISessionService session,
        ILocalizationService loc,
        IThemeService theme,
        Valdarex.Ui.Core.Views.Users.UsersViewModel usersViewModel,
        Valdarex.Ui.Core.Views.AuditLog.AuditLogViewModel auditLogViewModel,
        IDialogService dialogs,
        IFilePicker filePicker,
        IUiDispatcher ui,
        IApplicationHost applicationHost,
        Services.Branding.BusinessIconService businessIcon,
        IProductImageEncoder imageEncoder,
        UserLanguagePreference userLanguage,
        ISigningUsers? signingUsers = null,
        OrdersSwitch? ordersSwitch = null,
        IUserSessionRevoker? sessionRevoker = null,
        Valdarex.Ui.Core.Views.Devices.DeviceRosterViewModel? roster = null,
        ILocationRepository? locationRepo = null,
        ITicketPrinter? ticketPrinter = null,
        TicketPrinterSetting? ticketPrinterSetting = null)
        : this(settingsRepo, currencyRepo, userRepo, passwordHasher, null, null, featureService, null,
               session, loc, theme, usersViewModel, auditLogViewModel, null, null, null,
               dialogs, filePicker, ui, applicationHost, businessIcon, imageEncoder, userLanguage,
               null, signingUsers, null, null, ordersSwitch, sessionRevoker, roster, locationRepo,
               ticketPrinter, ticketPrinterSetting)
    {
    }

    /// <summary>
    /// This is null when no updater is passed, which the server-hosting constructor always does.
    /// CanUpdate reads it.
    /// </summary>
    public UpdatesViewModel? Updates { get; } = updates;

    /// <summary>Shows the Updates tab only where there is an in-app updater.</summary>
    public bool CanUpdate => Updates is not null;

    /// <summary>
    /// Why the updater cannot check or install here (a copy not run from the installer's root, which
    /// UpdateCoordinator answers NotApplicable); empty when nothing blocks it.
    /// </summary>
    public string UpdateBlockedMessage => Updates is { IsInstalled: false }
        ? loc.Get("Str_Settings_Updates_NotInstalled")
        : string.Empty;

    /// <summary>The Devices tab's content.</summary>
    public Valdarex.Ui.Core.Views.Devices.DeviceRosterViewModel? Roster { get; } = roster;

    /// <summary>The Licensing tab's content (null where it is not built).</summary>
    public Valdarex.Ui.Core.Views.License.LicenseViewModel? LicenseViewModel { get; } = licenseViewModel;

    /// <summary>The License tab — shown only to those who can read the licence.</summary>
    public bool CanLicense => session.Can("licensing.view");

    /// <summary>
    /// Each flag is computed from CurrentTab on every read. For example, after SetTab("pos") only
    /// IsPosTab is true, and a key outside this list leaves all of them false.
    /// </summary>
    public bool IsGeneralTab => CurrentTab == "general";
    public bool IsPosTab => CurrentTab == "pos";
    public bool IsFichasTab => CurrentTab == "fichas";
    public bool IsComprasTab => CurrentTab == "compras";
    public bool IsDispositivosTab => CurrentTab == "dispositivos";
    public bool IsUsuariosTab => CurrentTab == "usuarios";
    public bool IsAuditoriaTab => CurrentTab == "auditoria";
    public bool IsLicenciaTab => CurrentTab == "licencia";
    public bool IsEquiposTab => CurrentTab == "equipos";
    /// <summary>
    /// The property pattern makes this false both when Roster is null and when its CanManage is
    /// false.
    /// </summary>
    public bool CanManageDevices => Roster is { CanManage: true };
    public bool IsRespaldoTab => CurrentTab == "respaldo";
    public bool IsActualizacionesTab => CurrentTab == "actualizaciones";

    /// <summary>True when this machine hosts the server itself (no ServerConnection DI).</summary>
    public bool IsServerHosted => connection is null;
    /// <summary>
    /// Child view models for the users and audit-log tabs, exposed as they were injected.
    /// </summary>
    public Valdarex.Ui.Core.Views.Users.UsersViewModel UsersViewModel { get; } = usersViewModel;
    public Valdarex.Ui.Core.Views.AuditLog.AuditLogViewModel AuditLogViewModel { get; } = auditLogViewModel;
    /// <summary>
    /// This asks the session on every read, so it reflects whatever the session answers at that
    /// moment.
    /// </summary>
    public bool CanViewAuditLog => session.Can("audit.view");
    /// <summary>
    /// The toolkit generates SetTabCommand from this method. Its parameter is the tab key, used as
    /// given without any check.
    /// </summary>
    [RelayCommand]
    void SetTab(string tab) => CurrentTab = tab;

    /// <summary>True when this install has an instance service to configure.</summary>
    public bool HasInstanceName => instances is not null;
    /// <summary>
    /// True for any non-empty error text.
    /// </summary>
    public bool HasInstanceNameError => InstanceNameError.Length > 0;
    /// <summary>
    /// The letter the business icon shows where there is no custom image: the first letter of the
    /// business (instance) name, empty while that name is blank.
    /// </summary>
    public string BusinessIconLetter =>
        InstanceName.Trim() is { Length: > 0 } name ? name[..1].ToUpper(CultureInfo.CurrentCulture) : string.Empty;
    /// <summary>
    /// A language picked but not yet saved: Save applies it to the running screens (and stores it for
    /// the user's next sign-in); the page says so while the two differ.
    /// </summary>
    public bool IsLayoutWarningVisible => SelectedLanguage != loc.CurrentLanguage;
    public string LayoutWarningKey => IsLayoutWarningVisible ? loc.Get("Str_Settings_LanguageOnSave") : string.Empty;
    /// <summary>
    /// The collection starts empty and the property has no setter, so options are added to this one
    /// collection rather than replacing it.
    /// </summary>
    public ObservableCollection<OutOfStockOption> PurchaseDestinationOptions { get; } = new();
    /// <summary>
    /// Builds a new list on each read, giving every theme key a label from loc: ocean gets the
    /// ocean string and any other key the violet string. With keys violet and ocean, that yields
    /// two options labelled by Str_Settings_Theme_Violet and Str_Settings_Theme_Ocean, and any
    /// third key would also get the violet label.
    /// </summary>
    public IReadOnlyList<ThemeOption> Themes =>
        theme.AvailableThemes
            .Select(key => new ThemeOption(key, loc.Get(key == "ocean" ? "Str_Settings_Theme_Ocean" : "Str_Settings_Theme_Violet")))
            .ToList();
}
