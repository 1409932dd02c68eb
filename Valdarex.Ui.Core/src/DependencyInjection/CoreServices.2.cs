using System.Net.Http;
using Valdarex.Audit.Abstractions;
using Valdarex.Auth.Abstractions;
using Valdarex.Catalog.Abstractions;
using Valdarex.Finance;
using Valdarex.Finance.Abstractions;
using Valdarex.Inventory;
using Valdarex.Inventory.Abstractions;
using Valdarex.Licensing;
using Valdarex.Licensing.Abstractions;
using Valdarex.POS;
using Valdarex.POS.Abstractions;
using Valdarex.Purchasing.Abstractions;
using Valdarex.Recipes.Abstractions;
using Valdarex.Sync.Abstractions;
using Valdarex.Ui.Core.Infrastructure.Auth;
using Valdarex.Ui.Core.Infrastructure.Data;
using Valdarex.Ui.Core.Infrastructure.Data.Repositories;
using Valdarex.Ui.Core.Infrastructure.Instances;
using Valdarex.Ui.Core.Infrastructure.Licensing;
using Valdarex.Ui.Core.Infrastructure.Services;
using Valdarex.Ui.Core.Infrastructure.Sync;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Services.Backup;
using Valdarex.Ui.Core.Services.Diagnostics;
using Valdarex.Ui.Core.Services.Notifications;
using Valdarex.Ui.Core.Shell;
using Valdarex.Ui.Core.Services.Branding;
using Valdarex.Ui.Core.Views.Account;
using Valdarex.Ui.Core.Views.AuditLog;
using Valdarex.Ui.Core.Views.CostSheets;
using Valdarex.Ui.Core.Views.Counts;
using Valdarex.Ui.Core.Views.Customers;
using Valdarex.Ui.Core.Views.Dashboard;
using Valdarex.Ui.Core.Views.Devices;
using Valdarex.Ui.Core.Views.Expenses;
using Valdarex.Ui.Core.Views.Install;
using Valdarex.Ui.Core.Views.Login;
using Valdarex.Ui.Core.Views.Movements;
using Valdarex.Ui.Core.Views.Nomenclators;
using Valdarex.Ui.Core.Views.Orders;
using Valdarex.Ui.Core.Views.Products;
using Valdarex.Ui.Core.Operator;
using Valdarex.Ui.Core.Views.POS;
using Valdarex.Ui.Core.Views.Purchases;
using Valdarex.Ui.Core.Views.Reports;
using Valdarex.Ui.Core.Views.Settings;
using Valdarex.Ui.Core.Views.Stock;
using Valdarex.Ui.Core.Views.Transfers;
using Valdarex.Ui.Core.Views.License;
using Valdarex.Ui.Core.Views.Users;
using Valdarex.Ui.Core.Views.WriteOffs;
using Valdarex.Purchasing;
using Valdarex.Recipes;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Valdarex.Ui.Core.DependencyInjection;

/// <summary>
/// Composition root for Valdarex — registers services, repositories and view‑models
/// against the host's <see cref="IServiceCollection"/>. <para/>
///
/// <b>These registrations are defined once, not once per host.</b> They are shared
/// across the desktop, server and mobile hosts, except for one real difference: the
/// desktop and mobile app are per-device and their stores hold one user's data on one
/// machine, so they stay process-wide singletons, while the server serves many users
/// and each gets their own store, scoped to their request. Each host states its own
/// profile and the rest is decided here.
/// </summary>
public static class CoreServices
{
    /// <summary>
    /// Wire every Valdarex service — the whole composition root. The host states only its
    /// profile; the server gets its own view-model set, the device hosts the full one.
    /// </summary>
    /// <param name="svc">The service collection to add to.</param>
    /// <param name="configuration">The host configuration (used for, e.g., the API URL).</param>
    /// <param name="profile">Which Valdarex host is registering — the one genuine difference.</param>
    public static IServiceCollection AddValdarexCore(
        this IServiceCollection svc, IConfiguration configuration,
        ValdarexHostProfile profile = ValdarexHostProfile.Desktop)
    {
        ArgumentNullException.ThrowIfNull(svc);

        var server = profile == ValdarexHostProfile.Server;
        var mobile = profile == ValdarexHostProfile.Mobile;

        AddInfrastructure(svc, configuration, server);
        AddAuth(svc, server, mobile);
        AddRepositories(svc, server);
        AddDomainServices(svc, server);
        AddNotifications(svc, server);
        AddSyncAndLicensing(svc, server, mobile);

        // The view-models are decided by `profile`: the server gets its own set, every
        // other host the full device set.
        if (server) AddServerViewModels(svc); else AddValdarexViewModels(svc);
        return svc;
    }

    /// <summary>
    /// Infrastructure the device keeps to itself — the local database, its files, the
    /// audit trail. A server has none. For it <paramref name="server"/> is true and the
    /// database options are not registered here.
    /// </summary>
    private static void AddInfrastructure(IServiceCollection svc, IConfiguration configuration, bool server)
    {
        svc.AddScoped<IAuditLogger, AuditLogger>();
        svc.AddScoped<IAuditLogRepository, AuditLogRepository>();
        if (server) return;

        InstanceLocation.EnsureDirectories();
        svc.AddDbContext<ValdarexDbContext>(opts =>
            opts.UseSqlite("Data Source=" + InstanceLocation.DatabasePath),
            ServiceLifetime.Scoped, ServiceLifetime.Scoped);

        svc.AddHttpClient("api", (sp, client) =>
        {
            // Prefer the URL from the device configuration, falling back to appsettings only
            // if it has none.
            var deviceConfig = sp.GetRequiredService<DeviceConfigService>();
            var apiUrl = deviceConfig.ApiUrl ?? configuration?["ApiUrl"] ?? "http://localhost:5000";
            client.BaseAddress = new Uri(apiUrl);
            client.DefaultRequestHeaders.Add("X-Protocol-Version", "4.4");
        }).ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
        {
            AutomaticDecompression = System.Net.DecompressionMethods.All,
        });

        // Instances inventory + its own files.
        svc.AddSingleton<IInstanceService, InstanceService>();

        // Diagnostics — the log file, and the exporter of diagnostics.
        svc.AddSingleton(FileLogWriter.Default);
        svc.AddScoped<IDiagnosticsExporter, DiagnosticsExporter>();

        // Backups.
        svc.AddSingleton(new BackupPaths(InstanceLocation.BackupsDirectory, InstanceLocation.PendingRestorePath));
        svc.AddScoped<IBackupService, BackupService>();
    }

    /// <summary>
    /// Who the member is, how they sign in and how this device is (or is not) enrolled — and
    /// the limits on PIN and recovery attempts.
    /// </summary>
    private static void AddAuth(IServiceCollection svc, bool server, bool mobile)
    {
        // The server resolves the session per request rather than from a per-device
        // singleton. The desktop keeps the singleton — one device, one signed-in user.
        if (server)
        {
            svc.AddScoped<SessionService>();
            svc.AddScoped<ISessionService>(sp => sp.GetRequiredService<SessionService>());
            svc.AddScoped<ReportsFilterMemory>();
        }
        else
        {
            svc.AddSingleton<SessionService>();
            svc.AddSingleton<ISessionService>(sp => sp.GetRequiredService<SessionService>());
            svc.AddSingleton<ReportsFilterMemory>();
        }
        svc.AddScoped<ICurrentUser, SessionCurrentUser>();
        if (!server)
        {
            svc.AddSingleton<LocalTokenStore>();
            svc.AddSingleton<DeviceConfigService>();
            // Mobile keeps its device credential at the server credential path.
            if (mobile)
                svc.AddSingleton<DeviceCredentialStore>(sp => new DeviceCredentialStore(
                    InstanceLocation.ServerCredentialPath,
                    sp.GetRequiredService<ISecretProtector>()));
            else
                svc.AddSingleton<DeviceCredentialStore>();
            if (mobile) svc.AddSingleton<RememberedSessionStore>(sp =>
                new RememberedSessionStore(sp.GetRequiredService<ISecretProtector>()));
            svc.AddTransient<ServerEnrollmentClient>();
        }
        svc.AddScoped<PinAttemptLimiter>();
        svc.AddSingleton<RecoveryAttemptLimiter>();
        svc.AddScoped<PasswordRecoveryService>();
        if (!server)
        {
            svc.AddScoped<PasswordResetRequestStore>();
            svc.AddSingleton<PasswordResetTokenVerifier>();
        }
        svc.AddScoped<LocalAuthService>();
        if (!server)
            svc.AddScoped<LoginTargetResolver>();
        svc.AddScoped<IPasswordHasher, BcryptPasswordHasher>();
        svc.AddScoped<IUserRepository, UserRepository>();
        svc.AddScoped<UserProvisioner>();
        svc.AddScoped<IRoleRepository, RoleRepository>();
    }

    private static void AddRepositories(IServiceCollection svc, bool server)
    {
        svc.AddScoped<IBrandRepository, BrandRepository>();
        svc.AddScoped<IEmailDomainRepository, EmailDomainRepository>();
        svc.AddScoped<ICategoryRepository, CategoryRepository>();
        svc.AddScoped<ICustomerRepository, CustomerRepository>();
        svc.AddScoped<IProductRepository, ProductRepository>();
        svc.AddScoped<ICurrencyRepository, CurrencyRepository>();
        svc.AddScoped<IUnitOfMeasureRepository, UnitOfMeasureRepository>();
        svc.AddScoped<IExchangeRateRepository, ExchangeRateRepository>();
        svc.AddScoped<ISettingsRepository, SettingsRepository>();
        svc.AddScoped<INotificationMuteRepository, NotificationMuteRepository>();
        svc.AddScoped<IProductImageRepository, ProductImageRepository>();
        svc.AddSingleton<IProductImageCache, ProductImageCache>();
        svc.AddScoped<IProductImageThumbnailBackfill, ProductImageThumbnailBackfill>();
        svc.AddScoped<IProductGridArranger, ProductGridArranger>();
        svc.AddScoped<BusinessIconService>();
        if (server)
        {
            // One process serving many users — the provider is per request. TryAdd leaves
            // a host's own registration alone.
            svc.TryAddScoped<AppIconProvider>(_ => new AppIconProvider(""));
            svc.TryAddScoped<IAppIconProvider>(sp => sp.GetRequiredService<AppIconProvider>());
        }
        else
        {
            svc.TryAddSingleton<AppIconProvider>(_ => new AppIconProvider(""));
            svc.TryAddSingleton<IAppIconProvider>(sp => sp.GetRequiredService<AppIconProvider>());
        }
        // The renderer exists on every host; a host may register its own first.
        svc.TryAddSingleton<IBusinessIconRenderer, NullBusinessIconRenderer>();
        svc.AddScoped<ILotRepository, LotRepository>();
        svc.AddScoped<LotDateService>();
        svc.AddScoped<ILotDateService, AuditingLotDateService>();
        svc.AddScoped<ICatalogPriceResolver, CatalogPriceResolver>();
        svc.AddScoped<ILotMovementRepository, LotMovementRepository>();
        svc.AddScoped<ILocationRepository, LocationRepository>();
        svc.AddScoped<ILocationPlan, LicensedLocationPlan>();
        svc.AddScoped<IStockTransferRepository, StockTransferRepository>();
        svc.AddScoped<IStockCountRepository, StockCountRepository>();
        svc.AddScoped<StockCountService>();
        svc.AddScoped<IStockWriteOffRepository, StockWriteOffRepository>();
        svc.AddScoped<IWriteOffReasonRepository, WriteOffReasonRepository>();
        svc.AddScoped<StockWriteOffService>();
        svc.AddScoped<WriteOffReasonService>();
        svc.AddScoped<LocationService>();
        svc.AddScoped<TransferService>();
        svc.AddScoped<IPackageRepository, PackageRepository>();
        svc.AddScoped<ILotOriginRepository, LotOriginRepository>();
        svc.AddScoped<IPurchaseExpenseConceptRepository, PurchaseExpenseConceptRepository>();
        svc.AddScoped<ISupplierRepository, SupplierRepository>();
        svc.AddScoped<ICostSheetRepository, CostSheetRepository>();
        svc.AddScoped<IJobPositionRepository, JobPositionRepository>();
        svc.AddScoped<ICostSheetExpenseRowRepository, CostSheetExpenseRowRepository>();
        svc.AddScoped<ICostSheetTagRepository, CostSheetTagRepository>();
        svc.AddScoped<CostSheetListMemory>();
        svc.AddScoped<ISaleRepository, SaleRepository>();
        svc.AddScoped<IShiftRepository, ShiftRepository>();
        svc.AddScoped<ICashRegisterRepository, CashRegisterRepository>();
        svc.AddScoped<IExpenseRepository, ExpenseRepository>();
        svc.AddScoped<IExpenseCategoryRepository, ExpenseCategoryRepository>();
        svc.AddScoped<ICancellationRepository, CancellationRepository>();
        svc.AddScoped<IPaymentAccountRepository, PaymentAccountRepository>();
    }

    private static void AddDomainServices(IServiceCollection svc, bool server)
    {
        svc.AddScoped<IExchangeService, ExchangeService>();
        svc.AddScoped<ICurrencyConverter, CurrencyConverter>();
        svc.AddScoped<IPackageService, PackageService>();
        svc.AddScoped<ICostSheetCalculator, CostSheetCalculator>();
        svc.AddScoped<ICostSheetSourceData, Valdarex.Ui.Core.Services.CostSheetSourceDataReader>();
        svc.AddScoped<IProductCostResolver, ProductCostResolver>();
        svc.AddScoped<IProductPriceService, ProductPriceService>();
        // The session-backed device context exists only on a device host.
        if (!server)
            svc.AddScoped<IDeviceContext, SessionDeviceContext>();
        svc.AddScoped<SaleService>();
        // The interface resolves to the auditing decorator, so every caller is audited.
        svc.AddScoped<ISaleService, AuditingSaleService>();
        // The server keeps device registers in memory per scope; a device keeps them in a file.
        if (server)
            svc.AddScoped<IDeviceRegisterStore, InMemoryDeviceRegisterStore>();
        else
            svc.AddSingleton<IDeviceRegisterStore, FileDeviceRegisterStore>();
        svc.AddScoped<ICurrentRegister, CurrentRegister>();
        // One viewing location per device; on a server each user's request gets their own.
        if (server) { svc.AddScoped<IViewingLocationSource, ScopedViewingLocationSource>(); svc.AddScoped<ViewingLocation>(); }
        else { svc.AddSingleton<IViewingLocationSource, ScopedViewingLocationSource>(); svc.AddSingleton<ViewingLocation>(); }
        svc.AddScoped<ShiftService>();
        // The same auditing decoration as the sale service.
        svc.AddScoped<IShiftService, AuditingShiftService>();
        svc.AddScoped<ExpenseService>();
        // The same auditing decoration as the sale service.
        svc.AddScoped<IExpenseService, AuditingExpenseService>();
        // The payload builders are stateless and registered side by side as a collection.
        svc.AddSingleton<IPaymentQrPayloadBuilder, TransferQrPayloadBuilder>();
        svc.AddSingleton<IPaymentQrPayloadBuilder, OnlinePaymentQrPayloadBuilder>();

        // What a member is doing belongs to them: singletons on a host that serves one
        // member per process, scoped on the server.
        AddUserState<IPendingPaymentsMonitor, PendingPaymentsMonitor>(svc, server);
        AddUserState<ICartService, CartService>(svc, server);
        AddUserState<OrdersSwitch, OrdersSwitch>(svc, server);
        AddUserState<ICostSheetLauncher, CostSheetLauncher>(svc, server);
        AddUserState<ITransferLauncher, TransferLauncher>(svc, server);

        // Printers hold no state, so a fresh instance per need shares nothing.
        svc.AddTransient<TransferPrinter>();
        svc.AddTransient<StockCountPrinter>();
        svc.AddTransient<StockWriteOffPrinter>();

        // The stock service is registered on the server only; the dev seed and local install
        // belong to a device.
        if (server) { svc.AddScoped<IStockService, StockService>(); return; }
        svc.AddScoped<DevSeedService>();
        svc.AddScoped<LocalInstallService>();
    }

    /// <summary>
    /// Register a service whose instance is one user's state. Scoped where one server
    /// process serves many of them at once (the server profile), a singleton where the
    /// process serves exactly one (desktop, mobile). Never singleton on the server: that
    /// would hand every member the same instance.
    /// </summary>
    private static void AddUserState<TService, TImplementation>(IServiceCollection svc, bool server)
        where TService : class where TImplementation : class, TService
    {
        if (server) svc.AddScoped<TService, TImplementation>();
        else svc.AddSingleton<TService, TImplementation>();
    }

    /// The notification center, its mutes and the sources that feed it.
    private static void AddNotifications(IServiceCollection svc, bool server)
    {
        AddUserState<INotificationMuteService, NotificationMuteService>(svc, server);
        AddUserState<INotificationCenter, NotificationCenter>(svc, server);
        AddUserState<INotificationSource, PendingPaymentsNotificationSource>(svc, server);
        AddUserState<INotificationSource, StockNotificationSource>(svc, server);
        // Device-only sources: pending sync, the license and recovery codes.
        if (!server)
        {
            svc.AddSingleton<INotificationSource, SyncPendingNotificationSource>();
            svc.AddSingleton<INotificationSource, LicenseNotificationSource>();
            AddUserState<INotificationSource, RecoveryCodeNotificationSource>(svc, server);
        }
        AddUserState<INotificationSource, OrderNotificationSource>(svc, server);
    }

    /// <summary>
    /// Conflict resolution, the device's half of the sync, and licensing — the last two
    /// do not belong to a server, which admits its devices rather than enrolling as one.
    /// </summary>
    private static void AddSyncAndLicensing(IServiceCollection svc, bool server, bool mobile)
    {
        // Belongs to the server too: it applies what devices push.
        svc.AddSingleton<IConflictResolver, LastWriteWinsConflictResolver>();

        // Sync/apply belongs to the server too: it applies events.
        svc.AddScoped<SyncEventApplier>();

        if (server) return;   // below is the device's half of the sync + licensing

        // The device's identity for the server: everything that needs a device token reads
        // it from this one seam.
        svc.AddSingleton<DeviceSyncAuth>();
        svc.AddSingleton<IDeviceAccessTokenProvider>(sp => sp.GetRequiredService<DeviceSyncAuth>());

        // The connection holder and the device roster, on device hosts (desktop and mobile).
        svc.AddSingleton<ServerConnection>();
        svc.AddSingleton<IDeviceRosterApi, HttpDeviceRosterApi>();
        svc.AddTransient<DeviceRosterViewModel>();

        // The sync client, bound to the "api" HTTP client.
        svc.AddScoped<ApiSyncClient>(sp => new ApiSyncClient(
            sp.GetRequiredService<IHttpClientFactory>().CreateClient("api"),
            sp.GetRequiredService<ISessionService>(),
            sp.GetRequiredService<IDeviceAccessTokenProvider>()));
        svc.AddScoped<SyncInitialUpload>();
        svc.AddScoped<SyncCycle>();
        // Long-lived, so it holds progress between the syncs that report it.
        svc.AddSingleton<SyncPhotosProgress>();
        svc.AddScoped<SyncFingerprint>();
        // Singleton, so every screen shares one verification.
        svc.AddSingleton<SyncVerifier>();
        // A singleton, so the UI can watch the running cycle without re-resolving it.
        svc.AddSingleton<SyncBackgroundService>();
        svc.AddSingleton<ISyncStatusSource, SyncStatusSource>();
        svc.AddHostedService(sp => sp.GetRequiredService<SyncBackgroundService>());
        svc.AddSingleton<Infrastructure.Licensing.LocalLicenseStore>();
        // The machine fingerprint is Windows-specific, so mobile does not register it.
        if (!mobile) svc.AddSingleton<IMachineFingerprint, Infrastructure.Licensing.WindowsMachineFingerprint>();
        svc.AddSingleton<ITrustedTimeClock, Infrastructure.Licensing.LocalTrustedTimeClock>();
        svc.AddSingleton<ILicenseValidator, LicenseVerifier>();
        svc.AddSingleton<ILicenseStateService, Infrastructure.Licensing.LicenseStateService>();
        svc.AddSingleton<IFeatureService, Infrastructure.Licensing.LicenseBackedFeatureService>();
    }

    /// <summary>
    /// The server's view-models — transient, resolved per request, plus the nomenclator
    /// sub-page view-models and the Nomenclador hub.
    /// </summary>
    private static void AddServerViewModels(IServiceCollection svc)
    {
        // The transient view-model roster (the server resolves most everything per request).
        svc.AddTransient<PosViewModel>();
        svc.AddTransient<ShellViewModel>();
        svc.AddTransient<UserLanguagePreference>();
        svc.AddTransient<ProductCreator>();
        svc.AddTransient<NewProductFlow>();
        svc.AddTransient<AdjustPriceDialogViewModel>();
        svc.AddTransient<ProductsViewModel>();
        svc.AddTransient<ProductCatalogViewModel>();
        svc.AddTransient<MovementsViewModel>();
        svc.AddTransient<TransfersViewModel>();
        svc.AddTransient<StockLookupViewModel>();
        svc.AddTransient<StockCountViewModel>();
        svc.AddTransient<StockWriteOffViewModel>();
        svc.AddTransient<BrandsViewModel>();
        svc.AddTransient<EmailDomainsViewModel>();
        svc.AddTransient<CashRegistersViewModel>();
        svc.AddTransient<LocationsViewModel>();
        svc.AddTransient<ProductCategoriesViewModel>();
        svc.AddTransient<UnitsOfMeasureViewModel>();
        svc.AddTransient<ExpenseCategoriesViewModel>();
        svc.AddTransient<PurchaseExpenseConceptsViewModel>();
        svc.AddTransient<SuppliersViewModel>();
        svc.AddTransient<CurrenciesViewModel>();
        svc.AddTransient<PaymentAccountsViewModel>();
        svc.AddTransient<NomencladoresViewModel>();
        svc.AddTransient<PurchasesViewModel>();
        svc.AddTransient<ExpensesViewModel>();
        svc.AddTransient<CustomersViewModel>();
        svc.AddTransient<OrdersViewModel>();
        svc.AddTransient<CostSheetsViewModel>();        // hub with tabs
        svc.AddTransient<UserProfileService>();
        svc.AddTransient<ISigningUsers>(sp => sp.GetRequiredService<UserProfileService>());
        // On a server the serving thread is hosting, not syncing.
        svc.AddSingleton<ISyncStatusSource, Infrastructure.Sync.ServerSyncStatusSource>();

        // Home.
        svc.AddTransient<DashboardViewModel>();

        svc.AddTransient<ReportsViewModel>();
        svc.AddTransient<ReportsHubViewModel>();
        svc.AddTransient<AvailableProductsReport>();
        svc.AddTransient<ProductControlReport>();
        svc.AddTransient<ProductControlViewModel>();
        svc.AddTransient<WriteOffReportViewModel>();
        svc.AddTransient<SalesByProductReport>();
        svc.AddTransient<SalesByProductViewModel>();
        svc.AddTransient<LotDatesDialogViewModel>();
        svc.AddTransient<AvailableProductsViewModel>();

        // Audit
        svc.AddTransient<AuditLogViewModel>();

        // Account — the user's own password and quick-access PIN.
        svc.AddTransient<PasswordChanger>();
        svc.AddTransient<PinManager>();
        svc.AddTransient<AccountViewModel>();

        // Users — creating, editing and retiring accounts.
        svc.AddTransient<UsersViewModel>();

        // Settings
        svc.AddTransient<SettingsViewModel>();
    }

    /// <summary>
    /// <b>Add every Valdarex view-model</b>, the desktop way — a single device shared by
    /// whoever signs in. Prefer <see cref="AddValdarexCore(IServiceCollection, IConfiguration, ValdarexHostProfile)"/>,
    /// which states its host; this is what that call resolves to on a device host, kept callable
    /// for a caller that wires the view-models without the rest of the core.
    /// </summary>
    public static IServiceCollection AddValdarexViewModels(this IServiceCollection svc)
    {
        // Shell + transient views.
        svc.AddTransient<ShellViewModel>();
        svc.AddTransient<UserLanguagePreference>();
        svc.AddTransient<PasswordChanger>();
        svc.AddTransient<PinManager>();
        svc.AddTransient<UserProfileService>();
        svc.AddTransient<ISigningUsers>(sp => sp.GetRequiredService<UserProfileService>());
        svc.AddTransient<AccountViewModel>();
        svc.AddTransient<InstallWizardViewModel>();
        // A factory closure because the URL is chosen on screen, at run time. Opens one
        // connection bound to whatever the user just pointed at.
        svc.AddSingleton<Func<string, IOperatorApi>>(_ => url =>
            new HttpOperatorApi(new HttpClient { BaseAddress = new Uri(url), Timeout = TimeSpan.FromSeconds(20) },
                new OperatorSessionHolder()));
        svc.AddTransient<OperatorConsoleViewModel>();
        svc.AddTransient<LoginViewModel>();
        svc.AddTransient<PosViewModel>();

        // Product creation.
        svc.AddTransient<ProductCreator>();
        svc.AddTransient<NewProductFlow>();
        svc.AddTransient<ProductsViewModel>();
        svc.AddTransient<CustomersViewModel>();
        svc.AddTransient<OrdersViewModel>();
        svc.AddTransient<CostSheetsViewModel>();        // hub with tabs
        svc.AddTransient<ProductCatalogViewModel>();

        // Inventory movements.
        svc.AddTransient<MovementsViewModel>();
        svc.AddTransient<TransfersViewModel>();
        svc.AddTransient<StockLookupViewModel>();
        svc.AddTransient<StockCountViewModel>();
        svc.AddTransient<StockWriteOffViewModel>();

        // Nomenclator — an independent sub-page per table.
        svc.AddTransient<BrandsViewModel>();
        svc.AddTransient<EmailDomainsViewModel>();
        svc.AddTransient<CashRegistersViewModel>();
        svc.AddTransient<LocationsViewModel>();
        svc.AddTransient<ProductCategoriesViewModel>();
        svc.AddTransient<UnitsOfMeasureViewModel>();
        svc.AddTransient<ExpenseCategoriesViewModel>();
        svc.AddTransient<PurchaseExpenseConceptsViewModel>();
        svc.AddTransient<SuppliersViewModel>();
        svc.AddTransient<CurrenciesViewModel>();
        svc.AddTransient<PaymentAccountsViewModel>();
        svc.AddTransient<NomencladoresViewModel>();

        // Reports
        svc.AddTransient<ReportsViewModel>();
        svc.AddTransient<AvailableProductsReport>();
        svc.AddTransient<ProductControlReport>();
        svc.AddTransient<ProductControlViewModel>();
        svc.AddTransient<WriteOffReportViewModel>();
        svc.AddTransient<SalesByProductReport>();
        svc.AddTransient<SalesByProductViewModel>();
        svc.AddTransient<LotDatesDialogViewModel>();
        svc.AddTransient<AvailableProductsViewModel>();
        svc.AddTransient<AdjustPriceDialogViewModel>();
        svc.AddTransient<ReportsHubViewModel>();

        // Settings
        svc.AddTransient<SettingsViewModel>();

        // License dialog.
        svc.AddTransient<LicenseViewModel>();

        // Home.
        svc.AddTransient<DashboardViewModel>();

        // Users — creating, editing and retiring accounts.
        svc.AddTransient<UsersViewModel>();

        // Purchases
        svc.AddTransient<PurchasesViewModel>();

        // Expenses
        svc.AddTransient<ExpensesViewModel>();

        // Audit
        svc.AddTransient<AuditLogViewModel>();

        return svc;
    }
}
