using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Valdarex.Auth.Abstractions;
using Valdarex.Catalog;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Catalog.Enums;
using Valdarex.Finance;
using Valdarex.Inventory.Abstractions;
using Valdarex.Inventory.Entities;
using Valdarex.Licensing.Abstractions;
using Valdarex.Sync;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Infrastructure.Auth;
using Valdarex.Ui.Core.Infrastructure.Instances;
using Valdarex.Ui.Core.Infrastructure.Sync;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Services.Backup;
using Valdarex.Ui.Core.Services.Branding;
using Valdarex.Ui.Core.Services.Diagnostics;
using Valdarex.Ui.Core.Views.Account;
using Valdarex.Ui.Core.Views.AuditLog;
using Valdarex.Ui.Core.Views.CostSheets;
using Valdarex.Ui.Core.Views.Devices;
using Valdarex.Ui.Core.Views.Finance;
using Valdarex.Ui.Core.Views.License;
using Valdarex.Ui.Core.Views.Purchases;
using Valdarex.Ui.Core.Views.Users;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Valdarex.Ui.Core.Views.Settings;

public partial class SettingsViewModel : ObservableObject
{
    private readonly ISettingsRepository _settingsRepo;
    private readonly ICurrencyRepository _currencyRepo;
    private readonly IUserRepository _userRepo;
    private readonly IPasswordHasher _passwordHasher;
    private readonly DeviceConfigService? _deviceConfig;
    private readonly ServerConnection? _connection;
    private readonly IFeatureService _featureService;
    private readonly SyncBackgroundService? _syncService;
    private readonly ISessionService _session;
    private readonly ILocalizationService _loc;
    private readonly IThemeService _theme;
    private readonly IBackupService _backups;
    private readonly IDiagnosticsExporter _diagnostics;
    private readonly IDialogService _dialogs;
    private readonly IFilePicker _filePicker;
    private readonly IUiDispatcher _ui;
    private readonly IApplicationHost _applicationHost;
    private readonly BusinessIconService _businessIcon;
    private readonly IProductImageEncoder _imageEncoder;
    private readonly UserLanguagePreference _userLanguage;
    private readonly ISigningUsers? _signingUsers;
    private readonly IInstanceService? _instances;
    private readonly SyncVerifier? _syncVerifier;
    private readonly OrdersSwitch? _ordersSwitch;
    private readonly IUserSessionRevoker? _sessionRevoker;
    private readonly ILocationRepository? _locationRepo;

    [ObservableProperty] private string _instanceName;
    [ObservableProperty] private string _instanceNameError;

    public bool IsServerHosted => _connection == null;

    public bool HasInstanceName => _instances != null;

    public bool HasInstanceNameError => InstanceNameError.Length > 0;

    [ObservableProperty]
    private string _currentTab;

    /// <summary>
    /// Null when hosted on a server: there is nothing installed here to update.
    /// </summary>
    public UpdatesViewModel? Updates { get; }

    public bool CanUpdate => Updates != null;

    public DeviceRosterViewModel? Roster { get; }

    public bool CanManageDevices => Roster is { CanManage: true };

    [ObservableProperty] private bool _hasPurchaseSettings;

    [ObservableProperty] private string _selectedPurchaseDestination;

    public ObservableCollection<OutOfStockOption> PurchaseDestinationOptions { get; } = [];

    public LicenseViewModel? LicenseViewModel { get; }

    public bool CanLicense => _session.Can("licensing.view");

    [ObservableProperty] private string _businessName;
    [ObservableProperty] private string _posName;
    [ObservableProperty] private string _selectedLanguage;
    [ObservableProperty] private string _selectedTheme;

    // Plain string bound to a numeric TextBox, parsed with the current culture on save.
    [ObservableProperty] private string _defaultMarginInput;

    [ObservableProperty] private string _selectedPriceRoundingStep;

    /// <summary>
    /// Orders need customers: the orders switch only applies while customers are on.
    /// </summary>
    public bool CanChangeUseOrders => PosUseCustomersEnabled;

    [ObservableProperty] private string _pinnedLimitInput;
    [ObservableProperty] private string _selectedOutOfStockMode;
    [ObservableProperty] private bool _posFreeLinesEnabled;
    [ObservableProperty] private bool _posEditLinesEnabled;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanChangeUseOrders))] private bool _posUseCustomersEnabled;
    [ObservableProperty] private bool _posUseOrdersEnabled;
    [ObservableProperty] private string _selectedDecimalSeparator;
    [ObservableProperty] private string _selectedCostMarginFormula;

    [ObservableProperty] private string _costSheetActivity;
    [ObservableProperty] private string _costSheetVacationPercentInput;
    [ObservableProperty] private string _costSheetProductionOverheadPercentInput;
    [ObservableProperty] private string _costSheetAdminOverheadPercentInput;
    [ObservableProperty] private string _costSheetDistributionOverheadPercentInput;
    [ObservableProperty] private string _costSheetOverheadSalarySharePercentInput;
    [ObservableProperty] private string _costSheetPayrollTaxPercentInput;
    [ObservableProperty] private string _costSheetSalesTaxPercentInput;
    [ObservableProperty] private string _costSheetMonthlyVolumeInput;
    [ObservableProperty] private string _costSheetMaxProfitPercentInput;
    [ObservableProperty] private string _costSheetMaxOverheadProductionInput;
    [ObservableProperty] private string _costSheetMaxOverheadServicesInput;
    [ObservableProperty] private string _costSheetError;
    [ObservableProperty] private bool _costSheetVolumeIsPerDay;
    [ObservableProperty] private string _costSheetPriceRoundingStepInput;
    [ObservableProperty] private string _costSheetPriceRounding;
    [ObservableProperty] private string _costSheetComponentUpdate;
    [ObservableProperty] private SigningUser? _selectedCostSheetPreparedBy;
    [ObservableProperty] private SigningUser? _selectedCostSheetApprovedBy;

    [ObservableProperty] private string _statusMessage;

    public IReadOnlyList<ThemeOption> Themes =>
    [
        .. _theme.AvailableThemes.Select(key => new ThemeOption(key,
            _loc.Get(key == "ocean" ? "Str_Settings_Theme_Ocean" : "Str_Settings_Theme_Violet"))),
    ];

    public IReadOnlyList<OutOfStockOption> PriceRoundingOptions =>
    [
        .. PriceRounding.Options.Select(step => new OutOfStockOption(
            PriceRounding.SerializeStep(step),
            step == 0 ? _loc.Get("Str_Settings_PriceRounding_None") : PriceRounding.SerializeStep(step))),
    ];

    /// <summary>
    /// Gate, not switch: false means the orders feature is not licensed here.
    /// </summary>
    public bool CanUseOrdersSwitch => _featureService.IsEnabled("orders");

    public IReadOnlyList<OutOfStockOption> OutOfStockOptions =>
    [
        new(PosStockPolicy.Serialize(OutOfStockMode.Sell), _loc.Get("Str_Settings_OutOfStock_Sell")),
        new(PosStockPolicy.Serialize(OutOfStockMode.Show), _loc.Get("Str_Settings_OutOfStock_Show")),
        new(PosStockPolicy.Serialize(OutOfStockMode.Hide), _loc.Get("Str_Settings_OutOfStock_Hide")),
    ];

    public IReadOnlyList<DecimalSeparatorOption> DecimalSeparatorOptions =>
    [
        new(global::Valdarex.Ui.Core.Formatting.NumberFormatPreference.Serialize(DecimalSeparatorChoice.Auto),
            _loc.Get("Str_Settings_DecimalSeparator_Auto")),
        new(global::Valdarex.Ui.Core.Formatting.NumberFormatPreference.Serialize(DecimalSeparatorChoice.Point),
            _loc.Get("Str_Settings_DecimalSeparator_Point")),
        new(global::Valdarex.Ui.Core.Formatting.NumberFormatPreference.Serialize(DecimalSeparatorChoice.Comma),
            _loc.Get("Str_Settings_DecimalSeparator_Comma")),
    ];

    public IReadOnlyList<CostMarginFormulaOption> CostMarginFormulaOptions =>
    [
        new("markup_on_cost", _loc.Get("Str_Settings_CostMarginFormula_MarkupOnCost")),
        new("margin_on_price", _loc.Get("Str_Settings_CostMarginFormula_MarginOnPrice")),
    ];

    public IReadOnlyList<CostSheetActivityOption> CostSheetComponentUpdateOptions =>
    [
        new("notify", _loc.Get("Str_Settings_CostSheet_ComponentUpdateNotify")),
        new("auto", _loc.Get("Str_Settings_CostSheet_ComponentUpdateAuto")),
    ];

    public IReadOnlyList<CostSheetActivityOption> CostSheetPriceRoundingOptions =>
    [
        new("down", _loc.Get("Str_Settings_CostSheet_RoundingDown")),
        new("nearest", _loc.Get("Str_Settings_CostSheet_RoundingNearest")),
        new("up", _loc.Get("Str_Settings_CostSheet_RoundingUp")),
    ];

    /// <summary>
    /// The stored volume is monthly; an entry read as per-day is converted to its monthly total.
    /// </summary>
    private decimal? CostSheetMonthlyVolume()
    {
        if (!DecimalInput.TryParse(CostSheetMonthlyVolumeInput, out var entered) || entered <= 0)
            return null;
        return CostSheetVolumeIsPerDay
            ? global::Valdarex.Recipes.CostSheetAutoFill.MonthlyFromDaily(entered)
            : entered;
    }

    /// <summary>Who may be named on a sheet - active users only, a deactivated one signs nothing.</summary>
    public ObservableCollection<SigningUser> CostSheetSigners { get; } = [];

    public IReadOnlyList<CostSheetActivityOption> CostSheetActivityOptions =>
    [
        new("production", _loc.Get("Str_Settings_CostSheet_ActivityProduction")),
        new("services", _loc.Get("Str_Settings_CostSheet_ActivityServices")),
    ];

    [ObservableProperty] private bool _isSyncing;
    [ObservableProperty] private string _syncStatusText;
    [ObservableProperty] private string _lastSyncText;

    public IReadOnlyList<LanguageOption> Languages { get; }

    /// <summary>Reload the business logo preview after an icon is picked or cropped elsewhere.</summary>
    public async Task ReloadBusinessIconAsync() => await LoadBusinessIconAsync();

    private async Task LoadBusinessIconAsync()
    {
        var png = await _businessIcon.GetPngAsync();
        BusinessIconPreview = png == null ? null : _imageEncoder.Decode(png, BusinessIconPreviewSize);
        HasCustomBusinessIcon = BusinessIconPreview != null;
    }

    [ObservableProperty] private object? _businessIconPreview;
    [ObservableProperty] private bool _hasCustomBusinessIcon;

    [ObservableProperty] private string _businessIconError;

    private const int BusinessIconPreviewSize = 256;

    public bool HasSettingsManage => _session.Can("settings.manage");
    public bool HasBackupManage => _session.Can("backup.manage");

    public async Task ApplyBusinessIconPngAsync(byte[] png)
    {
        if (!HasSettingsManage) return;

        BusinessIconError = string.Empty;
        if (!await _businessIcon.SetPrerenderedPngAsync(png))
        {
            BusinessIconError = _loc.Get("Str_Settings_BusinessIcon_Invalid");
            return;
        }
        await LoadBusinessIconAsync();
    }

    [RelayCommand(CanExecute = nameof(HasSettingsManage))]
    private async Task ResetBusinessIcon()
    {
        if (!HasSettingsManage) return;

        BusinessIconError = string.Empty;
        if (IsServerHosted)
            await _businessIcon.ClearSettingOnlyAsync();
        else
            await _businessIcon.ClearAsync();
        await LoadBusinessIconAsync();
    }

    [ObservableProperty]
    private bool _isConnected;
    [ObservableProperty] private string _connectedServer;
    [ObservableProperty] private string _organizationCode;
    [ObservableProperty] private string _connectUrl;
    [ObservableProperty] private string _connectionResult;
    [ObservableProperty]
    private bool _isConnecting;

    /// <summary>The server no longer accepts this device's credential - ask for a fresh code.</summary>
    [ObservableProperty] private bool _needsReauthorization;
    [ObservableProperty] private string _reauthCode;
    [ObservableProperty] private string _reauthEmail;
    [ObservableProperty] private string _reauthPassword;

    [ObservableProperty] private string _currentPassword;
    [ObservableProperty] private string _newPassword;
    [ObservableProperty] private string _confirmPassword;
    [ObservableProperty] private string _passwordErrorMessage;
    [ObservableProperty] private bool _hasPasswordError;
    [ObservableProperty] private string _passwordStatusMessage;
    [ObservableProperty] private string _baseCurrencyDisplay;

    [ObservableProperty]
    private bool _isVerifying;

    /// <summary>
    /// ES: resultado de "Verificar con el servidor" en texto llano, en el idioma del usuario.
    /// </summary>
    [ObservableProperty] private string _verifyResult;

    /// <summary>
    /// Cada tabla del desglose y cada razón de rechazo por separado.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<string> _verifyDetails;

    /// <summary>Estado de la operación de respaldo (creado/restaurado o el motivo del fallo).</summary>
    [ObservableProperty] private string _backupStatus;

    /// <summary>Estado de la exportación de diagnóstico, en su propia sección de la pestaña.</summary>
    [ObservableProperty] private string _diagnosticsStatus;

    public UsersViewModel UsersViewModel { get; }
    public AuditLogViewModel AuditLogViewModel { get; }
    public bool IsGeneralTab => CurrentTab == "general";
    public bool IsPosTab => CurrentTab == "pos";
    public bool IsFichasTab => CurrentTab == "fichas";
    public bool IsComprasTab => CurrentTab == "compras";
    public bool IsDispositivosTab => CurrentTab == "dispositivos";
    public bool IsUsuariosTab => CurrentTab == "usuarios";
    public bool IsAuditoriaTab => CurrentTab == "auditoria";
    public bool IsLicenciaTab => CurrentTab == "licencia";
    public bool IsEquiposTab => CurrentTab == "equipos";
    public bool IsRespaldoTab => CurrentTab == "respaldo";
    public bool IsActualizacionesTab => CurrentTab == "actualizaciones";
    public bool CanViewAuditLog => _session.Can("audit.view");

    [RelayCommand]
    private void SetTab(string tab) => CurrentTab = tab;

    public ObservableCollection<BackupRow> Backups { get; } = [];
    public string BackupsLocation => string.Format(CultureInfo.CurrentCulture,
        _loc.Get("Str_Backup_Location"), InstanceLocation.BackupsDirectory);

    public SettingsViewModel(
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
        UsersViewModel usersViewModel,
        AuditLogViewModel auditLogViewModel,
        LicenseViewModel? licenseViewModel,
        IBackupService backups,
        IDiagnosticsExporter diagnostics,
        IDialogService dialogs,
        IFilePicker filePicker,
        IUiDispatcher ui,
        IApplicationHost applicationHost,
        BusinessIconService businessIcon,
        IProductImageEncoder imageEncoder,
        UserLanguagePreference userLanguage,
        UpdatesViewModel? updates = null,
        ISigningUsers? signingUsers = null,
        IInstanceService? instances = null,
        SyncVerifier? syncVerifier = null,
        OrdersSwitch? ordersSwitch = null,
        IUserSessionRevoker? sessionRevoker = null,
        DeviceRosterViewModel? roster = null,
        ILocationRepository? locationRepo = null)
    {
        _settingsRepo = settingsRepo;
        _currencyRepo = currencyRepo;
        _userRepo = userRepo;
        _passwordHasher = passwordHasher;
        _deviceConfig = deviceConfig;
        _connection = connection;
        _featureService = featureService;
        _syncService = syncService;
        _session = session;
        _loc = loc;
        _theme = theme;
        _backups = backups;
        _diagnostics = diagnostics;
        _dialogs = dialogs;
        _filePicker = filePicker;
        _ui = ui;
        _applicationHost = applicationHost;
        _businessIcon = businessIcon;
        _imageEncoder = imageEncoder;
        _userLanguage = userLanguage;
        _signingUsers = signingUsers;
        _instances = instances;
        _syncVerifier = syncVerifier;
        _ordersSwitch = ordersSwitch;
        _sessionRevoker = sessionRevoker;
        _locationRepo = locationRepo;
        _instanceName = string.Empty;
        _instanceNameError = string.Empty;
        Updates = updates;
        Roster = roster;
        LicenseViewModel = licenseViewModel;
        _currentTab = "general";
        UsersViewModel = usersViewModel;
        AuditLogViewModel = auditLogViewModel;
        _selectedPurchaseDestination = "last";
        _businessName = string.Empty;
        _posName = string.Empty;
        _selectedLanguage = "es";
        _selectedTheme = "violet";
        _defaultMarginInput = "0";
        _selectedPriceRoundingStep = PriceRounding.SerializeStep(10m);
        _pinnedLimitInput = "10";
        _selectedOutOfStockMode = "show";
        _posUseCustomersEnabled = true;
        _posUseOrdersEnabled = true;
        _selectedDecimalSeparator = "auto";
        _selectedCostMarginFormula = "markup_on_cost";
        _costSheetActivity = "production";
        _costSheetVacationPercentInput = string.Empty;
        _costSheetProductionOverheadPercentInput = string.Empty;
        _costSheetAdminOverheadPercentInput = string.Empty;
        _costSheetDistributionOverheadPercentInput = string.Empty;
        _costSheetOverheadSalarySharePercentInput = string.Empty;
        _costSheetPayrollTaxPercentInput = string.Empty;
        _costSheetSalesTaxPercentInput = string.Empty;
        _costSheetMonthlyVolumeInput = string.Empty;
        _costSheetMaxProfitPercentInput = string.Empty;
        _costSheetMaxOverheadProductionInput = string.Empty;
        _costSheetMaxOverheadServicesInput = string.Empty;
        _costSheetError = string.Empty;
        _costSheetPriceRoundingStepInput = string.Empty;
        _costSheetPriceRounding = "down";
        _costSheetComponentUpdate = "notify";
        _statusMessage = string.Empty;
        _syncStatusText = string.Empty;
        _lastSyncText = string.Empty;
        Languages =
        [
            new LanguageOption("es", _loc.Get("Str_Settings_Language_Es")),
            new LanguageOption("en", _loc.Get("Str_Settings_Language_En")),
        ];
        _businessIconError = string.Empty;
        _connectedServer = string.Empty;
        _organizationCode = string.Empty;
        _connectUrl = "http://localhost:5000";
        _connectionResult = string.Empty;
        _reauthCode = string.Empty;
        _reauthEmail = string.Empty;
        _reauthPassword = string.Empty;
        _currentPassword = string.Empty;
        _newPassword = string.Empty;
        _confirmPassword = string.Empty;
        _passwordErrorMessage = string.Empty;
        _passwordStatusMessage = string.Empty;
        _baseCurrencyDisplay = "CUP — Peso Cubano";
        _verifyResult = string.Empty;
        _verifyDetails = [];
        _backupStatus = string.Empty;
        _diagnosticsStatus = string.Empty;
    }

    public SettingsViewModel(
        ISettingsRepository settingsRepo,
        ICurrencyRepository currencyRepo,
        IUserRepository userRepo,
        IPasswordHasher passwordHasher,
        IFeatureService featureService,
        ISessionService session,
        ILocalizationService loc,
        IThemeService theme,
        UsersViewModel usersViewModel,
        AuditLogViewModel auditLogViewModel,
        IDialogService dialogs,
        IFilePicker filePicker,
        IUiDispatcher ui,
        IApplicationHost applicationHost,
        BusinessIconService businessIcon,
        IProductImageEncoder imageEncoder,
        UserLanguagePreference userLanguage,
        ISigningUsers? signingUsers = null,
        OrdersSwitch? ordersSwitch = null,
        IUserSessionRevoker? sessionRevoker = null,
        DeviceRosterViewModel? roster = null,
        ILocationRepository? locationRepo = null)
        : this(settingsRepo, currencyRepo, userRepo, passwordHasher, null, null, featureService, null,
            session, loc, theme, usersViewModel, auditLogViewModel, null, null!, null!, dialogs, filePicker, ui,
            applicationHost, businessIcon, imageEncoder, userLanguage, null, signingUsers, null, null,
            ordersSwitch, sessionRevoker, roster, locationRepo)
    {
    }

    /// <summary>Call once after construction to load current values.</summary>
    public async Task InitializeAsync()
    {
        var orgId = _session.OrganizationId;

        if (_instances is not null)
            InstanceName = _instances.Current.Name;

        SelectedLanguage = await _userLanguage.GetAsync(orgId, _session.UserId) ?? "es";
        SelectedTheme = (await _settingsRepo.GetAsync(orgId, "app", "theme", SettingScope.User, _session.UserId))?.Payload
                        ?? _deviceConfig?.Theme ?? _theme.CurrentTheme;
        BusinessName = (await _settingsRepo.GetAsync(orgId, "app", "business_name"))?.Payload ?? string.Empty;
        PosName = (await _settingsRepo.GetAsync(orgId, "app", "pos_name"))?.Payload ?? string.Empty;
        DefaultMarginInput = (await _settingsRepo.GetAsync(orgId, "purchasing", "default_margin"))?.Payload ?? "0";
        SelectedCostMarginFormula = (await _settingsRepo.GetAsync(orgId, "app", "cost_margin_formula"))?.Payload ?? "markup_on_cost";
        SelectedPriceRoundingStep = PriceRounding.SerializeStep(PriceRounding.ParseStep(
            (await _settingsRepo.GetAsync(orgId, "app", "price_rounding_step"))?.Payload));
        PinnedLimitInput = PosGridOrder.ParsePinnedLimit(
                (await _settingsRepo.GetAsync(orgId, "app", "pos_pinned_limit"))?.Payload)
            .ToString(CultureInfo.CurrentCulture);
        SelectedOutOfStockMode = PosStockPolicy.Serialize(PosStockPolicy.Parse(
            (await _settingsRepo.GetAsync(orgId, "app", "pos_out_of_stock"))?.Payload));
        PosFreeLinesEnabled = PosLineOptions.Parse((await _settingsRepo.GetAsync(orgId, "app", "pos_free_lines"))?.Payload);
        PosEditLinesEnabled = PosLineOptions.Parse((await _settingsRepo.GetAsync(orgId, "app", "pos_edit_lines"))?.Payload);

        var useOrdersSetting = await _settingsRepo.GetAsync(orgId, "app", "use_orders");
        var useCustomersSetting = await _settingsRepo.GetAsync(orgId, "app", "use_customers");
        PosUseCustomersEnabled = PosLineOptions.ParseUseCustomers(useCustomersSetting?.Payload);
        PosUseOrdersEnabled = PosUseCustomersEnabled && PosLineOptions.ParseUseOrders(useOrdersSetting?.Payload);
        SelectedDecimalSeparator = global::Valdarex.Ui.Core.Formatting.NumberFormatPreference.Serialize(
            global::Valdarex.Ui.Core.Formatting.NumberFormatPreference.Parse(
                (await _settingsRepo.GetAsync(orgId, "app", "decimal_separator"))?.Payload));

        var places = _locationRepo is null
            ? []
            : (await _locationRepo.GetAllAsync(orgId)).Where(l => l.Active).ToList();

        PurchaseDestinationOptions.Clear();
        PurchaseDestinationOptions.Add(new OutOfStockOption("last", _loc.Get("Str_Settings_PurchaseDestination_Last")));
        foreach (var place in places)
            PurchaseDestinationOptions.Add(new OutOfStockOption(place.Id.ToString(), place.Name));

        HasPurchaseSettings = HasSettingsManage && places.Count >= 2;

        var defaultId = PurchaseDestination.ParseDefault(
            (await _settingsRepo.GetAsync(orgId, "inventory", "purchase_default"))?.Payload);
        SelectedPurchaseDestination = PurchaseDestination.SerializeDefault(places.Any(p => p.Id == defaultId) ? defaultId : null);

        // Defaults for the cost sheet wizard.
        var costSheet = await CostSheetDefaults.LoadAsync(_settingsRepo, orgId);
        CostSheetActivity = CostSheetDefaults.SerializeActivity(costSheet.Activity);
        CostSheetVacationPercentInput = FormatPercent(costSheet.VacationPercent);
        CostSheetProductionOverheadPercentInput = FormatPercent(costSheet.ProductionOverheadPercent);
        CostSheetAdminOverheadPercentInput = FormatPercent(costSheet.AdminOverheadPercent);
        CostSheetDistributionOverheadPercentInput = FormatPercent(costSheet.DistributionOverheadPercent);
        CostSheetOverheadSalarySharePercentInput = FormatPercent(costSheet.OverheadSalarySharePercent);
        CostSheetPayrollTaxPercentInput = FormatPercent(costSheet.PayrollTaxPercent);
        CostSheetSalesTaxPercentInput = FormatPercent(costSheet.SalesTaxPercent);
        CostSheetVolumeIsPerDay = false;
        CostSheetMonthlyVolumeInput = FormatPercent(costSheet.MonthlyVolume);
        CostSheetPriceRoundingStepInput = FormatPercent(costSheet.PriceRoundingStep);
        CostSheetMaxProfitPercentInput = FormatPercent(costSheet.MaxProfitPercent);
        CostSheetMaxOverheadProductionInput = FormatPercent(costSheet.MaxOverheadPercentProduction);
        CostSheetMaxOverheadServicesInput = FormatPercent(costSheet.MaxOverheadPercentServices);
        CostSheetPriceRounding = CostSheetDefaults.SerializePriceRounding(costSheet.PriceRounding);
        CostSheetComponentUpdate = costSheet.ComponentUpdate;

        CostSheetSigners.Clear();
        if (_signingUsers != null)
            foreach (var user in await _signingUsers.GetActiveAsync())
                CostSheetSigners.Add(user);
        SelectedCostSheetPreparedBy = CostSheetSigners.FirstOrDefault(u => u.Id == costSheet.PreparedByUserId);
        SelectedCostSheetApprovedBy = CostSheetSigners.FirstOrDefault(u => u.Id == costSheet.ApprovedByUserId);

        RefreshConnection();

        await LoadBusinessIconAsync();

        if (_syncService != null)
            _syncService.StatusChanged += OnSyncStatusChanged;

        SyncStatusText = _loc.Get("Str_Sync_Synced");
        LastSyncText = LocalDay.Now.ToString("HH:mm", CultureInfo.CurrentCulture);

        var baseCurrency = (await _currencyRepo.GetAllAsync(orgId, true)).FirstOrDefault(c => c.IsBase);
        BaseCurrencyDisplay = baseCurrency != null
            ? $"{baseCurrency.Code} — {baseCurrency.Name}"
            : "CUP — Peso Cubano";

        OnPropertyChanged(nameof(DeviceId));
    }

    private static string FormatPercent(decimal? value)
        => value?.ToString("0.####", CultureInfo.CurrentCulture) ?? string.Empty;

    private static decimal? ParsePercent(string? text)
        => DecimalInput.TryParse(text, out var value) ? value : null;

    private void OnSyncStatusChanged(SyncStatus status)
    {
        _ = _ui.InvokeAsync(() =>
        {
            IsSyncing = status == SyncStatus.Syncing;
            SyncStatusText = status switch
            {
                SyncStatus.Syncing => _loc.Get("Str_Sync_Syncing"),
                SyncStatus.Synced => _loc.Get("Str_Sync_Synced"),
                SyncStatus.Error => _loc.Get("Str_Sync_Error"),
                SyncStatus.LicenseBlocked => _loc.Get("Str_Sync_LicenseBlocked"),
                SyncStatus.DeviceBlocked => _loc.Get("Str_Sync_DeviceBlocked"),
                _ => SyncStatusText,
            };
            if (status == SyncStatus.Synced)
                LastSyncText = LocalDay.Now.ToString("HH:mm", CultureInfo.CurrentCulture);
        });
    }

    /// <summary>
    /// One failing field names the label and the accepted range, not a bare "invalid".
    /// </summary>
    internal string? ValidateCostSheetValues()
    {
        var culture = CultureInfo.CurrentCulture;

        string? CheckRange(string label, string? text, decimal max)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            return DecimalInput.TryParse(text, out var value) && value >= 0 && value <= max
                ? null
                : string.Format(culture, _loc.Get("Str_Settings_CostSheet_ErrorRange"), _loc.Get(label), max.ToString("0.##", culture));
        }

        var rangeError =
            CheckRange("Str_Settings_CostSheet_VacationPercent", CostSheetVacationPercentInput, 100)
            ?? CheckRange("Str_Settings_CostSheet_ProductionOverhead", CostSheetProductionOverheadPercentInput, 100)
            ?? CheckRange("Str_Settings_CostSheet_AdminOverhead", CostSheetAdminOverheadPercentInput, 100)
            ?? CheckRange("Str_Settings_CostSheet_DistributionOverhead", CostSheetDistributionOverheadPercentInput, 100)
            ?? CheckRange("Str_Settings_CostSheet_SalaryShare", CostSheetOverheadSalarySharePercentInput, 100)
            ?? CheckRange("Str_Settings_CostSheet_PayrollTax", CostSheetPayrollTaxPercentInput, 100)
            ?? CheckRange("Str_Settings_CostSheet_SalesTax", CostSheetSalesTaxPercentInput, 100)
            ?? CheckRange("Str_Settings_CostSheet_MaxProfit", CostSheetMaxProfitPercentInput, 100)
            ?? CheckRange("Str_Settings_CostSheet_MaxOverheadProduction", CostSheetMaxOverheadProductionInput, 1000)
            ?? CheckRange("Str_Settings_CostSheet_MaxOverheadServices", CostSheetMaxOverheadServicesInput, 1000);
        if (rangeError is not null) return rangeError;

        // The summed overheads may not exceed the activity's cap: 150 by default in production,
        // 100 in services.
        var overhead = (ParsePercent(CostSheetProductionOverheadPercentInput) ?? 0)
                       + (ParsePercent(CostSheetAdminOverheadPercentInput) ?? 0)
                       + (ParsePercent(CostSheetDistributionOverheadPercentInput) ?? 0);
        var services = CostSheetDefaults.ParseActivity(CostSheetActivity)
                       == global::Valdarex.Recipes.Enums.CostSheetActivity.Services;
        var cap = ParsePercent(services
                  ? CostSheetMaxOverheadServicesInput : CostSheetMaxOverheadProductionInput)
              ?? (services ? 100m : 150m);
        return overhead > cap
            ? string.Format(culture,
                _loc.Get("Str_Settings_CostSheet_ErrorOverheadAboveCap"),
                overhead.ToString("0.####", culture), cap.ToString("0.##", culture))
            : null;
    }

    [RelayCommand]
    private async Task Save()
    {
        CostSheetError = string.Empty;
        if (HasSettingsManage)
        {
            var costSheetError = ValidateCostSheetValues();
            if (costSheetError is not null)
            {
                CostSheetError = costSheetError;
                CurrentTab = "fichas";
                return;
            }
        }

        InstanceNameError = string.Empty;
        if (_instances is not null)
        {
            var newName = InstanceName.Trim();
            if (newName.Length > 0 && newName != _instances.Current.Name)
            {
                if (_instances.NameIsTaken(newName, exceptId: true))
                {
                    InstanceNameError = _loc.Get("Str_Install_InstanceNameTaken");
                    return;
                }
                _instances.RenameCurrent(newName);
            }
        }

        await _userLanguage.SetAsync(_session.OrganizationId, _session.UserId, SelectedLanguage);

        if (!string.IsNullOrWhiteSpace(BusinessName))
            await _settingsRepo.SaveAsync(new Setting
            {
                OrganizationId = _session.OrganizationId,
                Group = "app",
                Name = "business_name",
                Payload = BusinessName,
                UpdatedAt = DateTime.UtcNow,
            });

        if (!string.IsNullOrWhiteSpace(PosName))
            await _settingsRepo.SaveAsync(new Setting
            {
                OrganizationId = _session.OrganizationId,
                Group = "app",
                Name = "pos_name",
                Payload = PosName,
                UpdatedAt = DateTime.UtcNow,
            });

        await _settingsRepo.SaveAsync(new Setting
        {
            OrganizationId = _session.OrganizationId,
            Group = "app",
            Name = "theme",
            Scope = SettingScope.User,
            ScopeId = _session.UserId,
            Payload = SelectedTheme,
            UpdatedAt = DateTime.UtcNow,
        });

        if (DecimalInput.TryParse(DefaultMarginInput, out var marginValue))
            await _settingsRepo.SaveAsync(new Setting
            {
                OrganizationId = _session.OrganizationId,
                Group = "purchasing",
                Name = "default_margin",
                Payload = marginValue.ToString("G", CultureInfo.CurrentCulture),
                UpdatedAt = DateTime.UtcNow,
            });

        await _settingsRepo.SaveAsync(new Setting
        {
            OrganizationId = _session.OrganizationId,
            Group = "app",
            Name = "cost_margin_formula",
            Payload = SelectedCostMarginFormula,
            UpdatedAt = DateTime.UtcNow,
        });

        await _settingsRepo.SaveAsync(new Setting
        {
            OrganizationId = _session.OrganizationId,
            Group = "app",
            Name = "pos_pinned_limit",
            Payload = PosGridOrder.ParsePinnedLimit(PinnedLimitInput)
                .ToString(CultureInfo.CurrentCulture),
            UpdatedAt = DateTime.UtcNow,
        });

        await _settingsRepo.SaveAsync(new Setting
        {
            OrganizationId = _session.OrganizationId,
            Group = "app",
            Name = "price_rounding_step",
            Payload = PriceRounding.SerializeStep(PriceRounding.ParseStep(SelectedPriceRoundingStep)),
            UpdatedAt = DateTime.UtcNow,
        });

        await _settingsRepo.SaveAsync(new Setting
        {
            OrganizationId = _session.OrganizationId,
            Group = "app",
            Name = "pos_out_of_stock",
            Payload = PosStockPolicy.Serialize(PosStockPolicy.Parse(SelectedOutOfStockMode)),
            UpdatedAt = DateTime.UtcNow,
        });

        await _settingsRepo.SaveAsync(new Setting
        {
            OrganizationId = _session.OrganizationId,
            Group = "app",
            Name = "pos_free_lines",
            Payload = PosLineOptions.Serialize(PosFreeLinesEnabled),
            UpdatedAt = DateTime.UtcNow,
        });

        await _settingsRepo.SaveAsync(new Setting
        {
            OrganizationId = _session.OrganizationId,
            Group = "app",
            Name = "pos_edit_lines",
            Payload = PosLineOptions.Serialize(PosEditLinesEnabled),
            UpdatedAt = DateTime.UtcNow,
        });

        await _settingsRepo.SaveAsync(new Setting
        {
            OrganizationId = _session.OrganizationId,
            Group = "app",
            Name = "use_customers",
            Payload = PosLineOptions.Serialize(PosUseCustomersEnabled),
            UpdatedAt = DateTime.UtcNow,
        });

        await _settingsRepo.SaveAsync(new Setting
        {
            OrganizationId = _session.OrganizationId,
            Group = "app",
            Name = "use_orders",
            Payload = PosLineOptions.Serialize(PosUseOrdersEnabled),
            UpdatedAt = DateTime.UtcNow,
        });

        _ordersSwitch?.Set(PosUseCustomersEnabled, PosUseOrdersEnabled);

        if (HasPurchaseSettings)
            await _settingsRepo.SaveAsync(new Setting
            {
                OrganizationId = _session.OrganizationId,
                Group = "inventory",
                Name = "purchase_default",
                Payload = PurchaseDestination.SerializeDefault(
                    PurchaseDestination.ParseDefault(SelectedPurchaseDestination)),
                UpdatedAt = DateTime.UtcNow,
            });

        var decimalSeparator = global::Valdarex.Ui.Core.Formatting.NumberFormatPreference.Parse(SelectedDecimalSeparator);
        await _settingsRepo.SaveAsync(new Setting
        {
            OrganizationId = _session.OrganizationId,
            Group = "app",
            Name = "decimal_separator",
            Payload = global::Valdarex.Ui.Core.Formatting.NumberFormatPreference.Serialize(decimalSeparator),
            UpdatedAt = DateTime.UtcNow,
        });

        if (HasSettingsManage)
        {
            var sheetDefaults = new CostSheetDefaults(
                activity: CostSheetDefaults.ParseActivity(CostSheetActivity),
                vacationPercent: ParsePercent(CostSheetVacationPercentInput),
                productionOverheadPercent: ParsePercent(CostSheetProductionOverheadPercentInput),
                adminOverheadPercent: ParsePercent(CostSheetAdminOverheadPercentInput),
                distributionOverheadPercent: ParsePercent(CostSheetDistributionOverheadPercentInput),
                overheadSalarySharePercent: ParsePercent(CostSheetOverheadSalarySharePercentInput),
                payrollTaxPercent: ParsePercent(CostSheetPayrollTaxPercentInput),
                salesTaxPercent: ParsePercent(CostSheetSalesTaxPercentInput),
                preparedByUserId: SelectedCostSheetPreparedBy?.Id,
                approvedByUserId: SelectedCostSheetApprovedBy?.Id)
            {
                MonthlyVolume = CostSheetMonthlyVolume(),
            };
            // A field the user blanked, or typed nonsense into, falls back to its default rather
            // than saving null.
            sheetDefaults.PriceRoundingStep = ParsePercent(CostSheetPriceRoundingStepInput) is >= 0 and var step
                ? step : 10m;
            sheetDefaults.PriceRounding = CostSheetDefaults.ParsePriceRounding(CostSheetPriceRounding);
            sheetDefaults.ComponentUpdate = CostSheetDefaults.ParseComponentUpdate(CostSheetComponentUpdate);
            sheetDefaults.MaxProfitPercent = ParsePercent(CostSheetMaxProfitPercentInput) is > 0 and var maxProfit
                ? maxProfit : 30m;
            sheetDefaults.MaxOverheadPercentProduction = ParsePercent(CostSheetMaxOverheadProductionInput) is >= 0 and var capProduction
                ? capProduction : 150m;
            sheetDefaults.MaxOverheadPercentServices = ParsePercent(CostSheetMaxOverheadServicesInput) is >= 0 and var capServices
                ? capServices : 100m;
            await sheetDefaults.SaveAsync(_settingsRepo, _session.OrganizationId);
        }

        _deviceConfig?.SetTheme(SelectedTheme);
        _loc.SetDecimalSeparator(decimalSeparator);
        _theme.Apply(SelectedTheme);
        StatusMessage = _loc.Get("Str_Settings_SavedOk");
    }

    public bool CanVerifyNow => HasSettingsManage && _syncVerifier != null && !IsVerifying;
    public bool HasVerifyResult => VerifyResult.Length > 0;
    public bool HasVerifyDetails => VerifyDetails.Count > 0;

    [RelayCommand(CanExecute = nameof(CanVerifyNow))]
    private async Task VerifyWithServer()
    {
        if (_syncVerifier == null) return;
        IsVerifying = true;
        VerifyResult = _loc.Get("Str_Settings_Server_Verify_Working");
        VerifyDetails = [];
        try
        {
            var result = await _syncVerifier.VerifyAsync();
            VerifyResult = DescribeVerification(result);
            VerifyDetails = DescribeDetails(result);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            VerifyResult = _loc.Get(Valdarex.Ui.Core.Infrastructure.Auth.ServerErrorKeys.For(
                Valdarex.Ui.Core.Infrastructure.Auth.ServerError.Unreachable));
        }
        finally
        {
            IsVerifying = false;
        }
    }

    /// <summary>
    /// The outcome and the moment, not just the outcome.
    /// </summary>
    private string DescribeVerification(SyncVerifyResult result)
    {
        var when = LocalDay.ToLocal(result.CheckedAtUtc).ToString("HH:mm", CultureInfo.CurrentCulture);
        return result.Outcome switch
        {
            SyncVerifyOutcome.Matches => string.Format(CultureInfo.CurrentCulture,
                _loc.Get("Str_Settings_Server_Verify_Match"), when),
            SyncVerifyOutcome.Differs => string.Format(CultureInfo.CurrentCulture,
                _loc.Get("Str_Settings_Server_Verify_Differs"), when),
            SyncVerifyOutcome.Inconclusive => _loc.Get("Str_Settings_Server_Verify_Inconclusive"),
            SyncVerifyOutcome.Blocked when result.Blocked is { } reason
                => _loc.Get(Valdarex.Ui.Core.Infrastructure.Auth.ServerErrorKeys.For(reason)),
            _ => _loc.Get(Valdarex.Ui.Core.Infrastructure.Auth.ServerErrorKeys.For(
                Valdarex.Ui.Core.Infrastructure.Auth.ServerError.Unreachable)),
        };
    }

    private List<string> DescribeDetails(SyncVerifyResult result)
    {
        var lines = new List<string>();
        if (result.PendingEvents > 0)
            lines.Add(string.Format(CultureInfo.CurrentCulture,
                _loc.Get("Str_Settings_Server_Verify_Pending"), result.PendingEvents));
        if (result.ServerHasUnpulled)
            lines.Add(_loc.Get("Str_Settings_Server_Verify_ServerAhead"));
        foreach (var reason in result.Rejections ?? [])
            lines.Add(string.Format(CultureInfo.CurrentCulture,
                _loc.Get("Str_Settings_Server_Verify_Rejected"), reason));
        foreach (var difference in result.Differences)
        {
            var row = string.Format(CultureInfo.CurrentCulture,
                _loc.Get("Str_Settings_Server_Verify_Row"),
                TableLabel(difference.EntityType), difference.LocalCount, difference.ServerCount);
            lines.Add(difference.SameCountDifferentContent
                ? row + " " + _loc.Get("Str_Settings_Server_Verify_SameCount")
                : row);
        }
        if (result.Differences.Count > 0 || result.Outcome == SyncVerifyOutcome.Inconclusive)
            lines.Add(_loc.Get("Str_Settings_Server_Verify_NothingChanged"));
        return lines;
    }

    private string TableLabel(string entityType)
    {
        var key = "Str_Sync_Table_" + entityType;
        var label = _loc.Get(key);
        return label == key || string.IsNullOrWhiteSpace(label)
            ? Regex.Replace(entityType, "(?<=[a-z])(?=[A-Z])", " ")
            : label;
    }

    [RelayCommand(CanExecute = nameof(HasSettingsManage))]
    private async Task ForceSync()
    {
        await _syncService!.SyncNowAsync();
    }

    [RelayCommand]
    private async Task ChangePassword()
    {
        HasPasswordError = false;
        PasswordStatusMessage = string.Empty;

        var changer = new PasswordChanger(_userRepo, _passwordHasher, _session, _sessionRevoker);
        var outcome = await changer.ChangeAsync(CurrentPassword, NewPassword, ConfirmPassword);

        if (outcome != PasswordChangeOutcome.Success)
        {
            ShowPasswordError(PasswordChanger.ErrorKey(outcome));
            return;
        }

        CurrentPassword = string.Empty;
        NewPassword = string.Empty;
        ConfirmPassword = string.Empty;
        PasswordStatusMessage = _loc.Get("Str_Settings_PasswordChanged");
    }

    private void ShowPasswordError(string key)
    {
        PasswordErrorMessage = _loc.Get(key);
        HasPasswordError = true;
    }

    private void LoadBackups()
    {
        Backups.Clear();
        foreach (var file in _backups.List())
            Backups.Add(ToRow(file));
    }

    private BackupRow ToRow(BackupFile file)
        => new(
            file,
            file.CreatedAt.ToString("dd/MM/yyyy HH:mm", CultureInfo.CurrentCulture),
            FormatSize(file.SizeBytes),
            _loc.Get(file.IsAutomatic ? "Str_Backup_Automatic" : "Str_Backup_Manual"));

    private static string FormatSize(long bytes)
        => bytes < 1024 * 1024
            ? $"{bytes / 1024.0:N0} KB"
            : $"{bytes / 1024.0 / 1024.0:N1} MB";

    [RelayCommand(CanExecute = nameof(HasBackupManage))]
    private async Task CreateBackup()
    {
        if (!HasBackupManage) return;

        try
        {
            var file = await _backups.CreateAsync(false);
            LoadBackups();
            BackupStatus = string.Format(CultureInfo.CurrentCulture,
                _loc.Get("Str_Backup_Created"), Path.GetFileName(file.Path));
        }
        catch (Exception ex)
        {
            BackupStatus = string.Format(CultureInfo.CurrentCulture,
                _loc.Get("Str_Backup_Failed"), ex.Message);
        }
    }

    [RelayCommand(CanExecute = nameof(HasBackupManage))]
    private async Task RestoreBackup(BackupRow row)
        => await RestoreFromAsync(row.File.Path, row.When);

    [RelayCommand(CanExecute = nameof(HasBackupManage))]
    private async Task ExportDiagnostics()
    {
        if (!HasBackupManage) return;

        var destination = await _filePicker.PickFileToSaveAsync(
            _loc.Get("Str_Diagnostics_FileFilter"), _diagnostics.SuggestedFileName);
        if (destination == null) return;

        try
        {
            await _diagnostics.ExportAsync(destination);
            DiagnosticsStatus = string.Format(CultureInfo.CurrentCulture,
                _loc.Get("Str_Diagnostics_Exported"), destination);
        }
        catch (Exception ex)
        {
            DiagnosticsStatus = string.Format(CultureInfo.CurrentCulture,
                _loc.Get("Str_Diagnostics_Failed"), ex.Message);
        }
    }

    [RelayCommand(CanExecute = nameof(HasBackupManage))]
    private async Task RestoreFromFile()
    {
        if (!HasBackupManage) return;

        var path = await _filePicker.PickFileToOpenAsync(
            _loc.Get("Str_Backup_FileFilter"), InstanceLocation.BackupsDirectory);
        if (path == null) return;

        await RestoreFromAsync(path, Path.GetFileName(path));
    }

    private async Task RestoreFromAsync(string path, string label)
    {
        if (!HasBackupManage) return;

        if (!await _dialogs.ConfirmAsync(
                _loc.Get("Str_Backup_ConfirmTitle"),
                string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_Backup_ConfirmMessage"), label),
                _loc.Get("Str_Backup_ConfirmAction"),
                destructive: true))
            return;

        var validation = await _backups.StageRestoreAsync(path);
        if (!validation.IsValid)
        {
            await _dialogs.AlertAsync(
                _loc.Get("Str_Backup_RejectedTitle"), DescribeProblem(validation), _loc.Get("Str_Common_Close"));
            return;
        }

        await _dialogs.AlertAsync(
            _loc.Get("Str_Backup_StagedTitle"), _loc.Get("Str_Backup_StagedMessage"), _loc.Get("Str_Common_Close"));
        _applicationHost.Shutdown();
    }

    private string DescribeProblem(BackupValidation validation) => validation.Problem switch
    {
        BackupProblem.NotAValdarexDatabase => _loc.Get("Str_Backup_Rejected_NotValdarex"),
        BackupProblem.FromNewerVersion => string.Format(CultureInfo.CurrentCulture,
            _loc.Get("Str_Backup_Rejected_Newer"), validation.Detail),
        BackupProblem.FileMissing => _loc.Get("Str_Backup_Rejected_Missing"),
        _ => _loc.Get("Str_Backup_Rejected_Unreadable"),
    };

    partial void OnInstanceNameErrorChanged(string value) => OnPropertyChanged(nameof(HasInstanceNameError));

    partial void OnCurrentTabChanged(string value)
    {
        OnPropertyChanged(nameof(IsGeneralTab));
        OnPropertyChanged(nameof(IsPosTab));
        OnPropertyChanged(nameof(IsFichasTab));
        OnPropertyChanged(nameof(IsComprasTab));
        OnPropertyChanged(nameof(IsDispositivosTab));
        OnPropertyChanged(nameof(IsUsuariosTab));
        OnPropertyChanged(nameof(IsAuditoriaTab));
        OnPropertyChanged(nameof(IsLicenciaTab));
        OnPropertyChanged(nameof(IsRespaldoTab));
        OnPropertyChanged(nameof(IsActualizacionesTab));
        OnPropertyChanged(nameof(IsEquiposTab));
        if (value == "respaldo")
            LoadBackups();
        if (value == "actualizaciones")
            Updates?.Refresh();
    }

    partial void OnPosUseCustomersEnabledChanged(bool value)
    {
        if (!value)
            PosUseOrdersEnabled = false;
    }

    partial void OnCostSheetVolumeIsPerDayChanged(bool value)
    {
        if (!DecimalInput.TryParse(CostSheetMonthlyVolumeInput, out var volume)) return;
        var converted = value ? volume / 30 : volume * 30;
        CostSheetMonthlyVolumeInput = FormatPercent(Math.Round(converted, 4));
    }

    partial void OnSyncStatusTextChanged(string value) => OnPropertyChanged(nameof(LastSyncDisplay));

    partial void OnLastSyncTextChanged(string value) => OnPropertyChanged(nameof(LastSyncDisplay));

    partial void OnIsConnectedChanged(bool value)
    {
        OnPropertyChanged(nameof(IsLocalMode));
        OnPropertyChanged(nameof(AuthModeLabel));
    }

    partial void OnIsConnectingChanged(bool value)
    {
        OnPropertyChanged(nameof(CanConnectNow));
        ConnectToServerCommand.NotifyCanExecuteChanged();
        ReauthorizeDeviceCommand.NotifyCanExecuteChanged();
    }

    partial void OnIsVerifyingChanged(bool value)
    {
        OnPropertyChanged(nameof(CanVerifyNow));
        VerifyWithServerCommand.NotifyCanExecuteChanged();
    }

    partial void OnVerifyResultChanged(string value) => OnPropertyChanged(nameof(HasVerifyResult));

    partial void OnVerifyDetailsChanged(IReadOnlyList<string> value) => OnPropertyChanged(nameof(HasVerifyDetails));

    // --- Servidor / organización ---

    public string DeviceId => _session.DeviceId.ToString();
    public string AuthModeLabel => _loc.Get(IsConnected ? "Str_Settings_AuthMode_Online" : "Str_Settings_AuthMode_Local");
    public string LastSyncDisplay => $"{SyncStatusText} · {_loc.Get("Str_Common_TodayAt")}{LastSyncText}";
    public bool IsLocalMode => !IsConnected;

    /// <summary>Whether this device is entitled to sync to a server at all.</summary>
    public bool HasMultiDeviceLicense => _featureService.IsEnabled("multi_device");
    public string LicenseDisplay => _loc.Get(HasMultiDeviceLicense ? "Str_Settings_Server_LicenseOk" : "Str_Settings_Server_LicenseMissing");

    public bool CanConnectNow => HasSettingsManage && HasMultiDeviceLicense && !IsConnecting;
    public bool HasConnectBlockedReason => ConnectBlockedReason.Length > 0;

    // A disabled button alone does not explain why nothing happens; this does.
    public string ConnectBlockedReason
    {
        get
        {
            if (!HasSettingsManage)
                return _loc.Get("Str_Settings_Server_NeedsPermission");
            if (!HasMultiDeviceLicense)
                return _loc.Get("Str_Settings_Server_NeedsLicense");
            return string.Empty;
        }
    }

    private void RefreshConnection()
    {
        if (_connection == null) return;
        IsConnected = _connection.IsConnected;
        ConnectedServer = _connection.ServerUrl ?? string.Empty;
        OrganizationCode = _connection.OrganizationCode ?? string.Empty;
        if (!IsConnected && _connection.CredentialUnreadable)
            OfferReauthorization();
        OnPropertyChanged(nameof(HasMultiDeviceLicense));
        OnPropertyChanged(nameof(LicenseDisplay));
        OnPropertyChanged(nameof(ConnectBlockedReason));
        OnPropertyChanged(nameof(HasConnectBlockedReason));
        OnPropertyChanged(nameof(CanConnectNow));
        ConnectToServerCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand(CanExecute = nameof(CanConnectNow))]
    private async Task ConnectToServer()
    {
        ConnectionResult = string.Empty;
        var url = ConnectUrl.Trim();
        if (string.IsNullOrWhiteSpace(url))
        {
            ConnectionResult = _loc.Get("Str_Install_ServerUrlRequired");
            return;
        }

        IsConnecting = true;
        try
        {
            // The business name, falling back to the user's name when none is set.
            var name = (await _settingsRepo.GetAsync(_session.OrganizationId, "app", "business_name"))?.Payload;
            var outcome = await _connection!.RegisterAsync(
                url,
                _session.OrganizationId,
                string.IsNullOrWhiteSpace(name) ? _session.UserName : name,
                _session.DeviceId);
            if (!outcome.Succeeded)
            {
                ConnectionResult = _loc.Get(ServerErrorKeys.For(outcome.Error));
                // The server wants the current credential for this device: offer re-authorization.
                if (outcome.Error == ServerError.CurrentCredentialRequired)
                    OfferReauthorization();
                return;
            }
            NeedsReauthorization = false;
            RefreshConnection();
            ConnectionResult = string.Format(
                CultureInfo.CurrentCulture, _loc.Get("Str_Settings_Server_Connected"), outcome.OrganizationCode);

            // Upload what is already queued without waiting for the next sync; not awaited.
            _connection.StartFirstSyncInBackground();
        }
        finally
        {
            IsConnecting = false;
        }
    }

    /// <summary>Turn the bind gate on, prefilled with what this device already knows.</summary>
    private void OfferReauthorization()
    {
        if (ReauthCode.Length == 0)
            ReauthCode = _connection?.OrganizationCode ?? string.Empty;
        NeedsReauthorization = true;
    }

    [RelayCommand(CanExecute = nameof(CanConnectNow))]
    private async Task ReauthorizeDevice()
    {
        ConnectionResult = string.Empty;
        var url = ConnectUrl.Trim();
        if (string.IsNullOrWhiteSpace(url))
        {
            ConnectionResult = _loc.Get("Str_Install_ServerUrlRequired");
            return;
        }
        if (string.IsNullOrWhiteSpace(ReauthCode) || string.IsNullOrWhiteSpace(ReauthEmail) ||
            ReauthPassword.Length == 0)
        {
            ConnectionResult = _loc.Get("Str_Settings_Server_Reauth_Required");
            return;
        }

        IsConnecting = true;
        try
        {
            var outcome = await _connection!.ReauthorizeAsync(
                url, ReauthCode.Trim(), ReauthEmail.Trim(), ReauthPassword, _session.DeviceId);
            ReauthPassword = string.Empty;
            if (!outcome.Succeeded)
            {
                ConnectionResult = _loc.Get(ServerErrorKeys.For(outcome.Error));
                return;
            }
            NeedsReauthorization = false;
            RefreshConnection();
            ConnectionResult = string.Format(
                CultureInfo.CurrentCulture, _loc.Get("Str_Settings_Server_Connected"), outcome.OrganizationCode);

            // Same reason as ConnectToServer - see the comment there.
            _connection.StartFirstSyncInBackground();
        }
        finally
        {
            IsConnecting = false;
        }
    }

    [RelayCommand(CanExecute = nameof(HasSettingsManage))]
    private void Disconnect()
    {
        _connection!.Disconnect();
        RefreshConnection();
        ConnectionResult = _loc.Get("Str_Settings_Server_Disconnected");
    }

    [RelayCommand]
    private void CopyOrganizationCode() => _applicationHost.CopyToClipboard(OrganizationCode);

    [RelayCommand]
    private void CopyDeviceId() => _applicationHost.CopyToClipboard(DeviceId);
}
