/*
 * Builds the application's dependency-injection container from one entry point, AddValdarexCore.
 * That method turns the host profile into two flags and passes them through a fixed sequence of
 * group methods: infrastructure, sign-in, repositories, domain services, notifications, then sync
 * and licensing, and finally one of two view-model lists. The Server flag decides lifetimes as
 * well as which services exist: state that belongs to one person is scoped per request on the
 * Server and a process-wide singleton on Desktop and Mobile, and AddUserState holds that choice in
 * one place. The Server also skips everything tied to a local machine, such as the SQLite context,
 * the HTTP client, device credentials, background sync and licensing. Several interfaces are bound
 * to an already-registered concrete type through a factory, so both names resolve the same
 * instance, and a few TryAdd calls let a host's earlier registration win.
 */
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
using Valdarex.POS.Services;
using Valdarex.Purchasing;
using Valdarex.Purchasing.Abstractions;
using Valdarex.Recipes;
using Valdarex.Recipes.Abstractions;
using Valdarex.Sync;
using Valdarex.Sync.Abstractions;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Infrastructure;
using Valdarex.Ui.Core.Infrastructure.Auth;
using Valdarex.Ui.Core.Infrastructure.Data;
using Valdarex.Ui.Core.Infrastructure.Data.Repositories;
using Valdarex.Ui.Core.Infrastructure.Instances;
using Valdarex.Ui.Core.Infrastructure.Licensing;
using Valdarex.Ui.Core.Infrastructure.Services;
using Valdarex.Ui.Core.Infrastructure.Sync;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Operator;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Services.Backup;
using Valdarex.Ui.Core.Services.Branding;
using Valdarex.Ui.Core.Services.Diagnostics;
using Valdarex.Ui.Core.Services.Notifications;
using Valdarex.Ui.Core.Services.Printing;
using Valdarex.Ui.Core.Shell;
using Valdarex.Ui.Core.Views.Account;
using Valdarex.Ui.Core.Views.AuditLog;
using Valdarex.Ui.Core.Views.BillCounter;
using Valdarex.Ui.Core.Views.Dashboard;
using Valdarex.Ui.Core.Views.CostSheets;
using Valdarex.Ui.Core.Views.Counts;
using Valdarex.Ui.Core.Views.Customers;
using Valdarex.Ui.Core.Views.Devices;
using Valdarex.Ui.Core.Views.Expenses;
using Valdarex.Ui.Core.Views.Install;
using Valdarex.Ui.Core.Views.Login;
using Valdarex.Ui.Core.Views.License;
using Valdarex.Ui.Core.Views.Movements;
using Valdarex.Ui.Core.Views.Nomenclators;
using Valdarex.Ui.Core.Views.Orders;
using Valdarex.Ui.Core.Views.POS;
using Valdarex.Ui.Core.Views.Products;
using Valdarex.Ui.Core.Views.Purchases;
using Valdarex.Ui.Core.Views.Reports;
using Valdarex.Ui.Core.Views.Search;
using Valdarex.Ui.Core.Views.Settings;
using Valdarex.Ui.Core.Views.Stock;
using Valdarex.Ui.Core.Views.Transfers;
using Valdarex.Ui.Core.Views.Users;
using Valdarex.Ui.Core.Views.WriteOffs;
using Valdarex.Ui.Core.ViewModels;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using System.Net;

namespace Valdarex.Ui.Core.DependencyInjection;

/// <summary>
/// Static extension class that keeps nothing between calls, so every effect of a call lives in the
/// IServiceCollection passed in.
/// </summary>
public static class CoreServices
{
  /// <summary>
  /// Registers the core services for the given host profile (Desktop, Server
  /// or Mobile). The profile selects which services and view models are present.
  /// </summary>
  public static IServiceCollection AddValdarexCore(this IServiceCollection svc, IConfiguration configuration,
      ValdarexHostProfile profile = ValdarexHostProfile.Desktop)
  {
    // Only the collection is checked. A null configuration is tolerated because the one place that
    // reads it, the "api" client setup, uses a null-conditional lookup.
    ArgumentNullException.ThrowIfNull(svc);

    // Any profile other than Server or Mobile, Desktop included, leaves both flags false and gets
    // the full Desktop set.
    var server = profile == ValdarexHostProfile.Server;
    var mobile = profile == ValdarexHostProfile.Mobile;

    // Order matters where a service type is registered more than once: a single resolution gets
    // the last registration, an IEnumerable resolution gets all of them in registration order, and
    // the TryAdd calls in AddRepositories keep whatever was registered before them.
    AddInfrastructure(svc, configuration, server);
    AddAuth(svc, server, mobile);
    AddRepositories(svc, server);
    AddDomainServices(svc, server);
    AddNotifications(svc, server);
    AddSyncAndLicensing(svc, server, mobile);

    if (server)
    {
      // The Server list leaves out the login, install wizard, license and operator console
      // screens.
      AddServerViewModels(svc);
    }
    else
    {
      // Runs for Desktop and Mobile only; the method is public, so a host can also call it
      // directly.
      AddValdarexViewModels(svc);
    }

    // Returns the same collection for chaining.
    return svc;
  }

  // --- group methods ---------------------------------------------------------

  private static void AddInfrastructure(IServiceCollection svc, IConfiguration configuration, bool server)
  {
    // Audit logger (IAuditLogger/IAuditLogRepository): used by every workspace,
    // on every host.
    svc.AddScoped<IAuditLogger, AuditLogger>();
    svc.AddScoped<IAuditLogRepository, AuditLogRepository>();

    // Local database and HTTP pipeline: the Server host never opens a local DB.
    // Audit logging above stays registered on both.
    if (server) return;

    // DbContext over the local SQLite database; its directories are created first.
    InstanceLocation.EnsureDirectories();
    // EnsureDirectories above runs at registration time, before any resolve, so the folders exist
    // before a context opens the file. The context and its options are both scoped, so each scope
    // gets its own context over the same file, and changes tracked in one scope reach another only
    // once saved.
    svc.AddDbContext<ValdarexDbContext>(
      opts => SqliteOptions.UseValdarexSqlite(opts, $"Data Source={InstanceLocation.DatabasePath}"),
      ServiceLifetime.Scoped,
      ServiceLifetime.Scoped);

    svc.AddHttpClient("api", (sp, client) =>
    {
      // Runtime, configurable address: the device configuration is read when the
      // client is created. Falls back to the bundled ApiUrl, then localhost (dev only).
      var address = sp.GetRequiredService<DeviceConfigService>().ApiUrl
                    ?? configuration?["ApiUrl"]
                    ?? "http://localhost:5000";
      // new Uri throws UriFormatException for a malformed or relative address, so a bad stored
      // address fails when a client is created, not at startup.
      client.BaseAddress = new Uri(address);
      // Every request sent through this client carries this header with a fixed value.
      client.DefaultRequestHeaders.Add("X-Protocol-Version", "4.8");
    }).ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
    {
      // Automatic decompression so large sync payloads cross the wire compressed.
      AutomaticDecompression = DecompressionMethods.All,
    });

    // Instances: the local workspaces on this machine.
    svc.AddSingleton<IInstanceService, InstanceService>();

    // Diagnostics & resilience (Valdarex.Ui.Core.Services.Diagnostics, .Backup):
    // the on-disk log, the support-bundle exporter and the backup service.
    svc.AddSingleton(FileLogWriter.Default);
    // The exporter is scoped, while FileLogWriter.Default above is one object for the whole
    // process.
    svc.AddScoped<IDiagnosticsExporter, DiagnosticsExporter>();
    // BackupPaths is built once, at registration, from the InstanceLocation paths as they stand at
    // that moment.
    svc.AddSingleton(new BackupPaths(InstanceLocation.BackupsDirectory, InstanceLocation.PendingRestorePath));
    svc.AddScoped<IBackupService, BackupService>();
  }

  /// <summary>
  /// Registers session, credential, limiter and password services. Anything tied to the device
  /// (token store, device configuration, credentials, reset tokens, login target) is skipped on the
  /// Server.
  /// </summary>
  private static void AddAuth(IServiceCollection svc, bool server, bool mobile)
  {
    // Logged-in user: a Desktop is a single-user machine, so the session is a
    // singleton shared across every workspace; the Server resolves it per request.
    if (server)
    {
      // The concrete type is registered first and the interface is forwarded to it through a
      // factory, so SessionService and ISessionService resolve one object per request. A plain
      // AddScoped<ISessionService, SessionService> would build a second, separate session.
      svc.AddScoped<SessionService>();
      svc.AddScoped<ISessionService>(sp => sp.GetRequiredService<SessionService>());
      // Reports filter memory: scoped on the Server (one per request, so one
      // user's filter is never pinned for the next).
      svc.AddScoped<ReportsFilterMemory>();
      // Bill counter denominations source: scoped on the Server.
      svc.AddScoped<IBillDenominationsSource, BillDenominationsSource>();
    }
    else
    {
      // Same forwarding pattern with singletons, so the whole process shares one signed-in session
      // object.
      svc.AddSingleton<SessionService>();
      svc.AddSingleton<ISessionService>(sp => sp.GetRequiredService<SessionService>());
      // Reports filter memory (instance-wide singleton on the Desktop).
      svc.AddSingleton<ReportsFilterMemory>();
      // Bill counter denominations source (instance-wide singleton on the Desktop).
      svc.AddSingleton<IBillDenominationsSource, BillDenominationsSource>();
    }

    // Who is signed in, as the domain model's audit input. Scoped: read per
    // unit-of-work, so a long-lived listener never pins a closed user.
    svc.AddScoped<ICurrentUser, SessionCurrentUser>();

    // Local-host-only state: the local token, the device configuration and
    // the device credentials.
    if (!server)
    {
      // Both stores are process-wide. DeviceConfigService is also where the "api" client reads its
      // address.
      svc.AddSingleton<LocalTokenStore>();
      svc.AddSingleton<IUserSessionRevoker, StoredSessionRevoker>();
      svc.AddSingleton<DeviceConfigService>();
      // Device credential store: Mobile keeps it at the server-credential path;
      // the Desktop uses the default location.
      if (mobile)
      {
        // GetRequiredService throws on first resolution if the container holds no
        // ISecretProtector.
        svc.AddSingleton(sp => new DeviceCredentialStore(
          InstanceLocation.ServerCredentialPath,
          sp.GetRequiredService<ISecretProtector>()));
      }
      else
      {
        // On Desktop the container picks the constructor and no explicit path is passed.
        svc.AddSingleton<DeviceCredentialStore>();
      }
      // Mobile's remembered session, encrypted with the secret protector.
      if (mobile)
      {
        // Only Mobile registers this store, so resolving RememberedSessionStore on Desktop throws.
        svc.AddSingleton(sp => new RememberedSessionStore(
          sp.GetRequiredService<ISecretProtector>()));
      }
      // One-time server enrollment. Transient: one exchange, then discarded.
      svc.AddTransient<ServerEnrollmentClient>();
    }

    // PIN-attempt limiter: per-user counter of consecutive failed PIN attempts.
    svc.AddScoped<PinAttemptLimiter>();
    // Recovery attempt limiter. Singleton: the limiter state must survive across
    // requests; scoped, every call would get a fresh counter and lockout would
    // never trigger.
    svc.AddSingleton<RecoveryAttemptLimiter>();

    // Recovery: set a new PIN by answering the recovery questions.
    svc.AddScoped<PasswordRecoveryService>();
    // Reset-request handling exists only on local hosts; the request store is scoped while the
    // token verifier below is a single process-wide instance.
    if (!server)
    {
      // Local hosts only: the password reset request store and the verifier
      // for the signed reset token that comes back.
      svc.AddScoped<PasswordResetRequestStore>();
      svc.AddSingleton<PasswordResetTokenVerifier>();
    }

    // Local password auth: login/logout, BCrypt hashing. Scoped: the DbContext
    // it mutates is scoped too.
    svc.AddScoped<LocalAuthService>();
    // LoginTargetResolver: local hosts only; the Server resolves identity otherwise.
    if (!server)
    {
      svc.AddScoped<LoginTargetResolver>();
    }
    // Scoped like LocalAuthService, so within one scope they sit over the same scoped DbContext
    // chain.
    svc.AddScoped<IPasswordHasher, BcryptPasswordHasher>();
    svc.AddScoped<IUserRepository, UserRepository>();
    svc.AddScoped<UserProvisioner>();
    // Role catalog loader.
    svc.AddScoped<IRoleRepository, RoleRepository>();
  }

  /// <summary>
  /// Registers the data-access layer plus a few caches and helpers. Nearly everything is scoped, so
  /// on local hosts the repositories in one scope share the one scoped ValdarexDbContext registered
  /// in AddInfrastructure.
  /// </summary>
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
    // A singleton even on the Server, so one image cache is shared across all requests and users.
    svc.AddSingleton<IProductImageCache, ProductImageCache>();
    svc.AddScoped<IProductImageThumbnailBackfill, ProductImageThumbnailBackfill>();
    svc.AddScoped<IProductGridArranger, ProductGridArranger>();

    // Business/App icon: scoped on the Server, singleton on the local hosts.
    svc.AddScoped<BusinessIconService>();
    // On the Server the icon provider is scoped; on local hosts it is a singleton.
    if (server)
    {
      // TryAdd adds only when no AppIconProvider is registered yet, so a host that registered its
      // own before AddValdarexCore keeps it. The factory passes an empty string to the constructor.
      svc.TryAddScoped<AppIconProvider>(_ => new AppIconProvider(""));
      // The interface is forwarded to the concrete instance. It has its own TryAdd, so a host's
      // earlier IAppIconProvider also survives.
      svc.TryAddScoped<IAppIconProvider>(sp => sp.GetRequiredService<AppIconProvider>());
    }
    else
    {
      svc.TryAddSingleton<AppIconProvider>(_ => new AppIconProvider(""));
      svc.TryAddSingleton<IAppIconProvider>(sp => sp.GetRequiredService<AppIconProvider>());
    }
    // The null renderer is only the fallback; any IBusinessIconRenderer registered earlier wins.
    svc.TryAddSingleton<IBusinessIconRenderer, NullBusinessIconRenderer>();

    // Inventory: lots and their movements.
    // Scoped: every host resolves inventory under a scoped DbContext.
    svc.AddScoped<ILotRepository, LotRepository>();
    // The concrete LotDateService stays resolvable by its class, while ILotDateService consumers
    // get AuditingLotDateService. The same pair pattern repeats below for sales, shifts, expenses,
    // fixed expenses and cash withdrawals.
    svc.AddScoped<LotDateService>();
    // Audited decorator over LotDateService.
    svc.AddScoped<ILotDateService, AuditingLotDateService>();
    svc.AddScoped<ICatalogPriceResolver, CatalogPriceResolver>();
    svc.AddScoped<ILotMovementRepository, LotMovementRepository>();
    svc.AddScoped<ILocationRepository, LocationRepository>();
    // Location cap from the license.
    svc.AddScoped<ILocationPlan, LicensedLocationPlan>();
    svc.AddScoped<IStockTransferRepository, StockTransferRepository>();
    svc.AddScoped<IStockCountRepository, StockCountRepository>();
    svc.AddScoped<StockCountService>();

    // Write-offs over the reason catalog.
    svc.AddScoped<IStockWriteOffRepository, StockWriteOffRepository>();
    svc.AddScoped<IWriteOffReasonRepository, WriteOffReasonRepository>();
    // Standard cost of write-off lines. Scoped: it resolves through the scoped
    // DbContext chain, which a singleton would capture.
    svc.AddScoped<IStandardCostResolver, Ui.Core.Services.StandardCostResolver>();
    // Sheet unit-cost loader: one aggregate load serves the cost resolvers
    // instead of N+1. Scoped: the same DbContext lifetime as the resolvers.
    svc.AddScoped<ISheetUnitCostsLoader, SheetUnitCostsLoader>();
    // The write-off, production, reason, location and transfer services are concrete scoped types
    // with no interface, so consumers resolve them by class.
    svc.AddScoped<StockWriteOffService>();
    svc.AddScoped<IStockProductionRepository, StockProductionRepository>();
    svc.AddScoped<StockProductionService>();

    svc.AddScoped<WriteOffReasonService>();
    svc.AddScoped<LocationService>();
    svc.AddScoped<TransferService>();

    // Purchasing: packages, lot origins, purchase expense concepts, suppliers.
    svc.AddScoped<IPackageRepository, PackageRepository>();
    svc.AddScoped<ILotOriginRepository, LotOriginRepository>();
    svc.AddScoped<IPurchaseExpenseConceptRepository, PurchaseExpenseConceptRepository>();
    svc.AddScoped<ISupplierRepository, SupplierRepository>();

    // Recipes (cost sheets): sheets, job positions, expense rows and tags.
    svc.AddScoped<ICostSheetRepository, CostSheetRepository>();
    svc.AddScoped<IJobPositionRepository, JobPositionRepository>();
    svc.AddScoped<ICostSheetExpenseRowRepository, CostSheetExpenseRowRepository>();
    svc.AddScoped<ICostSheetTagRepository, CostSheetTagRepository>();
    // Cost sheet list state kept across navigation.
    svc.AddScoped<Ui.Core.Views.CostSheets.CostSheetListMemory>();

    // POS: sales, shifts, registers, expenses, withdrawals, cancellations, accounts.
    svc.AddScoped<ISaleRepository, SaleRepository>();
    svc.AddScoped<IShiftRepository, ShiftRepository>();
    svc.AddScoped<ICashRegisterRepository, CashRegisterRepository>();
    svc.AddScoped<IExpenseRepository, ExpenseRepository>();
    svc.AddScoped<ICashWithdrawalRepository, CashWithdrawalRepository>();
    svc.AddScoped<IExpenseCategoryRepository, ExpenseCategoryRepository>();
    svc.AddScoped<ICancellationRepository, CancellationRepository>();
    svc.AddScoped<IPaymentAccountRepository, PaymentAccountRepository>();
  }

  /// <summary>
  /// Registers domain services and per-user state. On the Server it stops after the stock service,
  /// so seed data and the local install are never registered there.
  /// </summary>
  private static void AddDomainServices(IServiceCollection svc, bool server)
  {
    // Domain services.
    svc.AddScoped<IExchangeService, ExchangeService>();
    svc.AddScoped<ICurrencyConverter, CurrencyConverter>();

    // Purchasing: packages.
    svc.AddScoped<IPackageService, PackageService>();

    // Recipes (cost sheets): the calculator, the source reader and the
    // cost and price resolvers.
    svc.AddScoped<ICostSheetCalculator, CostSheetCalculator>();
    svc.AddScoped<ICostSheetSourceData, CostSheetSourceDataReader>();
    svc.AddScoped<IProductCostResolver, ProductCostResolver>();
    svc.AddScoped<IProductPriceService, ProductPriceService>();
    // Transient: each resolution builds a new section view model, so no state carries over between
    // product screens.
    svc.AddTransient<ProductPacksSectionViewModel>();

    // The device context names who is operating this machine. Local hosts only.
    if (!server)
    {
      // Only local hosts can resolve IDeviceContext.
      svc.AddScoped<IDeviceContext, SessionDeviceContext>();
    }

    // The sale's lifecycle, behind an audited decorator.
    svc.AddScoped<SaleService>();
    // Consumers of ISaleService get the auditing type; SaleService stays resolvable by its class.
    svc.AddScoped<ISaleService, AuditingSaleService>();

    // "Is this device registered?": an in-memory store per request on the
    // Server; the local hosts keep one process-wide, file-backed store.
    if (server)
    {
      // The Server creates a new in-memory store per request; local hosts share one file-backed
      // store across the process.
      svc.AddScoped<IDeviceRegisterStore, InMemoryDeviceRegisterStore>();
    }
    else
    {
      svc.AddSingleton<IDeviceRegisterStore, FileDeviceRegisterStore>();
    }
    // CurrentRegister is scoped on every host, so on local hosts each scope gets its own instance
    // over the one singleton register store.
    svc.AddScoped<ICurrentRegister, CurrentRegister>();

    // The viewing-location switch: which location's stock every view shows.
    // Scoped per request on the Server, process-wide on the local hosts.
    if (server)
    {
      // ViewingLocation and IViewingLocationSource are separate registrations, so they resolve to
      // two distinct objects, each created once per scope or once per process.
      svc.AddScoped<IViewingLocationSource, ScopedViewingLocationSource>();
      svc.AddScoped<Ui.Core.Services.ViewingLocation>();
    }
    else
    {
      svc.AddSingleton<IViewingLocationSource, ScopedViewingLocationSource>();
      svc.AddSingleton<Ui.Core.Services.ViewingLocation>();
    }

    // Shift lifecycle, audited too.
    svc.AddScoped<ShiftService>();
    svc.AddScoped<IShiftService, AuditingShiftService>();

    // Expense administration, audited. A clock factory supplies the "today"
    // default for the POS domain.
    svc.AddScoped<ExpenseService>(sp => new ExpenseService(
      sp.GetRequiredService<IExpenseRepository>(),
      sp.GetRequiredService<IExpenseCategoryRepository>(),
      () => DateOnly.FromDateTime(LocalDay.Today)));
    // IExpenseService consumers get the auditing type over the factory-built ExpenseService above.
    // Its date delegate reads LocalDay.Today each time it is invoked, so the default date follows
    // the clock, not the moment the scope was created.
    svc.AddScoped<IExpenseService, AuditingExpenseService>();

    // Fixed (recurring) expenses.
    svc.AddScoped<FixedExpenseService>();
    svc.AddScoped<IFixedExpenseService, AuditingFixedExpenseService>();

    // Mid-shift cash withdrawals: same audited pattern.
    svc.AddScoped<CashWithdrawalService>();
    svc.AddScoped<ICashWithdrawalService, AuditingCashWithdrawalService>();
    // Transient: a new flow object is built on every resolution.
    svc.AddTransient<CashWithdrawalFlow>();

    // Order payment codes: per-kind QR payload builders.
    // Stateless singletons, resolved as all (IEnumerable).
    svc.AddSingleton<IPaymentQrPayloadBuilder, TransferQrPayloadBuilder>();
    // Two registrations share one interface: an IEnumerable<IPaymentQrPayloadBuilder> yields
    // TransferQrPayloadBuilder, then OnlinePaymentQrPayloadBuilder, while a single resolution gets
    // only the last one.
    svc.AddSingleton<IPaymentQrPayloadBuilder, OnlinePaymentQrPayloadBuilder>();

    // Pending payments monitor.
    AddUserState<IPendingPaymentsMonitor, PendingPaymentsMonitor>(svc, server);

    // Cart, the Orders switch, launchers and search handoff: user state kept
    // across navigation.
    AddUserState<ICartService, CartService>(svc, server);
    // OrdersSwitch is registered under its own type. On local hosts each of these calls gives one
    // instance per process; the cart, for example, keeps its lines when the user leaves the POS
    // screen and comes back.
    AddUserState<OrdersSwitch, OrdersSwitch>(svc, server);
    AddUserState<ICostSheetLauncher, CostSheetLauncher>(svc, server);
    AddUserState<ITransferLauncher, TransferLauncher>(svc, server);
    AddUserState<IInventoryFlow, InventoryFlow>(svc, server);
    AddUserState<IProductPackLauncher, ProductPackLauncher>(svc, server);
    AddUserState<ISearchHandoff, SearchHandoff>(svc, server);
    // Search and the printers are transient, built fresh on every resolution, so they hold no
    // state between uses.
    svc.AddTransient<GlobalSearchService>();
    svc.AddTransient<TransferPrinter>();
    svc.AddTransient<StockCountPrinter>();
    svc.AddTransient<StockWriteOffPrinter>();

    // Receipt printing: NoTicketPrinter is the default printer; the printer
    // setting and auto-print are user state.
    svc.AddSingleton<ITicketPrinter, NoTicketPrinter>();
    // NoTicketPrinter is a singleton on every host, while the printer setting and auto-print
    // follow the per-user lifetime rule.
    AddUserState<TicketPrinterSetting, TicketPrinterSetting>(svc, server);
    AddUserState<ReceiptAutoPrint, ReceiptAutoPrint>(svc, server);

    // The EF stock service is registered on the Server only.
    if (server)
    {
      // Only the Server can resolve IStockService.
      svc.AddScoped<IStockService, StockService>();
    }

    if (server)
    {
      // Code after this return runs for Desktop and Mobile only.
      return;
    }

    // Local hosts only: seed data and the local install.
    svc.AddScoped<DevSeedService>();
    svc.AddScoped<LocalInstallService>();
  }

  /// <summary>Scoped on the Server container (per-request, DbContext-backed),
  /// singleton on every client host (process identity, finding 118).</summary>
  private static void AddUserState<TService, TImplementation>(IServiceCollection svc, bool server)
      where TService : class
      where TImplementation : class, TService
  {
    // Example: AddUserState<ICartService, CartService>(svc, true) becomes AddScoped, one cart per
    // request scope; with false it becomes AddSingleton, one cart for the process. Only TService
    // is registered; the implementation type is not resolvable on its own.
    if (server)
    {
      svc.AddScoped<TService, TImplementation>();
      // Without this return the Server would also get the singleton registration below.
      return;
    }

    svc.AddSingleton<TService, TImplementation>();
  }

  /// <summary>
  /// Every source is a separate INotificationSource entry, so the sources resolve together as an
  /// IEnumerable in registration order: pending payments, stock, then on local hosts sync-pending,
  /// license and recovery code, and last, on every host, orders.
  /// </summary>
  private static void AddNotifications(IServiceCollection svc, bool server)
  {
    // Notification center (persistent bell inbox): aggregates the sources,
    // with stock and pending-payment mutes.
    AddUserState<INotificationMuteService, NotificationMuteService>(svc, server);
    AddUserState<INotificationCenter, NotificationCenter>(svc, server);
    AddUserState<INotificationSource, PendingPaymentsNotificationSource>(svc, server);
    AddUserState<INotificationSource, StockNotificationSource>(svc, server);
    if (!server)
    {
      // These two are registered directly as singletons rather than through AddUserState.
      svc.AddSingleton<INotificationSource, SyncPendingNotificationSource>();
      svc.AddSingleton<INotificationSource, LicenseNotificationSource>();
      // Inside this branch server is false, so this call always makes a singleton registration.
      AddUserState<INotificationSource, RecoveryCodeNotificationSource>(svc, server);
    }

    // Order notifications on every host.
    AddUserState<INotificationSource, OrderNotificationSource>(svc, server);
  }

  /// <summary>
  /// The conflict resolver and the event applier are the only sync parts the Server gets;
  /// everything else in this method needs a device.
  /// </summary>
  private static void AddSyncAndLicensing(IServiceCollection svc, bool server, bool mobile)
  {
    // Sync conflict policy and event applier, shared by every host.
    svc.AddSingleton<IConflictResolver, LastWriteWinsConflictResolver>();
    svc.AddScoped<SyncEventApplier>();

    // Everything below belongs to the local hosts only.
    if (server)
    {
      return;
    }

    // Background sync machinery (Desktop and Mobile). ApiSyncClient takes the
    // device access token through a provider, so every call uses the current
    // stored device token.
    svc.AddSingleton<DeviceSyncAuth>();
    // IDeviceAccessTokenProvider is forwarded to the same DeviceSyncAuth singleton, so the token
    // it hands out is whatever that one object currently holds.
    svc.AddSingleton<IDeviceAccessTokenProvider>(sp => sp.GetRequiredService<DeviceSyncAuth>());
    // The one place the app reasons about where the server is.
    svc.AddSingleton<ServerConnection>();
    svc.AddSingleton<IDeviceRosterApi, HttpDeviceRosterApi>();
    svc.AddTransient<DeviceRosterViewModel>();
    // Scoped: each scope builds a new ApiSyncClient with a freshly created "api" HttpClient, so
    // the base address is read again from DeviceConfigService at that moment. IHttpClientFactory
    // comes from the AddHttpClient call in AddInfrastructure, which runs before this on local
    // hosts.
    svc.AddScoped<ApiSyncClient>(sp => new ApiSyncClient(
        sp.GetRequiredService<IHttpClientFactory>().CreateClient("api"),
        sp.GetRequiredService<ISessionService>(),
        sp.GetRequiredService<IDeviceAccessTokenProvider>()));
    svc.AddScoped<SyncInitialUpload>();
    svc.AddScoped<SyncCycle>();
    // The progress tracker and the verifier are singletons shared across scopes, while the initial
    // upload, the cycle and the fingerprint are scoped.
    svc.AddSingleton<SyncPhotosProgress>();
    svc.AddScoped<SyncFingerprint>();
    svc.AddSingleton<SyncVerifier>();
    svc.AddSingleton<SyncBackgroundService>();
    svc.AddSingleton<ISyncStatusSource, Valdarex.Ui.Core.Infrastructure.Sync.SyncStatusSource>();
    // The factory returns the already-registered singleton, so the host runs the same
    // SyncBackgroundService instance that other services resolve;
    // AddHostedService<SyncBackgroundService>() on its own would build a second one.
    svc.AddHostedService(sp => sp.GetRequiredService<SyncBackgroundService>());

    // Cached license snapshot and license services (instance-wide). Mobile
    // registers no machine fingerprint.
    svc.AddSingleton<LocalLicenseStore>();
    if (!mobile)
    {
      // Only Desktop registers the Windows fingerprint, so resolving IMachineFingerprint on Mobile
      // throws.
      svc.AddSingleton<IMachineFingerprint, WindowsMachineFingerprint>();
    }
    svc.AddSingleton<ITrustedTimeClock, LocalTrustedTimeClock>();
    svc.AddSingleton<ILicenseValidator, LicenseVerifier>();
    // Every licensing service is a singleton, so all screens of the process share one license
    // state.
    svc.AddSingleton<ILicenseStateService, LicenseStateService>();
    svc.AddSingleton<IFeatureService, LicenseBackedFeatureService>();
  }

  /// <summary>
  /// Every view model is transient, so each resolution builds a fresh one, while per-user state
  /// lives in the scoped services from AddUserState.
  /// </summary>
  private static void AddServerViewModels(IServiceCollection svc)
  {
    svc.AddTransient<PosViewModel>();
    svc.AddTransient<ShellViewModel>();
    svc.AddTransient<GlobalSearchViewModel>();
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
    svc.AddTransient<StockProductionViewModel>();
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
    svc.AddTransient<OrderActions>();
    svc.AddTransient<PosOrdersDrawerViewModel>();
    svc.AddTransient<CostSheetsViewModel>();
    svc.AddTransient<UserProfileService>();
    // Each ISigningUsers resolution goes through the transient UserProfileService registration, so
    // it gets a new instance separate from any other resolved in the same scope.
    svc.AddTransient<ISigningUsers>(sp => sp.GetRequiredService<UserProfileService>());
    // On the Server, the sync status feed is the server's own; the local
    // hosts register the real sync feed.
    svc.AddSingleton<ISyncStatusSource, ServerSyncStatusSource>();
    svc.AddTransient<DashboardViewModel>();
    svc.AddTransient<ReportsViewModel>();
    svc.AddTransient<ReportsHubViewModel>();
    svc.AddTransient<AvailableProductsReport>();
    svc.AddTransient<ProductControlReport>();
    svc.AddTransient<ProductControlViewModel>();
    svc.AddTransient<WriteOffReportViewModel>();
    svc.AddTransient<TransferPaymentsViewModel>();
    svc.AddTransient<SalesByProductReport>();
    svc.AddTransient<SalesByProductViewModel>();
    svc.AddTransient<SalesByDayViewModel>();
    svc.AddTransient<SalesByHourViewModel>();
    svc.AddTransient<InventoryValueViewModel>();
    svc.AddTransient<PeriodResultViewModel>();
    svc.AddTransient<BusinessGrowthViewModel>();
    svc.AddTransient<SlowMovingViewModel>();
    svc.AddTransient<SalesTallySheetReport>();
    svc.AddTransient<SalesTallySheetViewModel>();
    svc.AddTransient<LotDatesDialogViewModel>();
    svc.AddTransient<AvailableProductsViewModel>();
    svc.AddTransient<AuditLogViewModel>();
    // Self-service account management on every host.
    svc.AddTransient<PasswordChanger>();
    svc.AddTransient<PinManager>();
    svc.AddTransient<AccountViewModel>();
    svc.AddTransient<UsersViewModel>();
    svc.AddTransient<SettingsViewModel>();
  }

  /// <summary>
  /// All transient, so each navigation builds a fresh view model; state that must outlive a screen
  /// lives in the singleton services registered through AddUserState.
  /// </summary>
  public static IServiceCollection AddValdarexViewModels(this IServiceCollection svc)
  {
    svc.AddTransient<ShellViewModel>();
    svc.AddTransient<GlobalSearchViewModel>();
    svc.AddTransient<UserLanguagePreference>();
    svc.AddTransient<PasswordChanger>();
    svc.AddTransient<PinManager>();
    // Signed-in account's profile editor, also exposed as ISigningUsers.
    svc.AddTransient<UserProfileService>();
    svc.AddTransient<ISigningUsers>(sp => sp.GetRequiredService<UserProfileService>());
    svc.AddTransient<AccountViewModel>();
    svc.AddTransient<InstallWizardViewModel>();
    // Operator console: a factory that builds an operator API client for a
    // given URL, with a 20-second timeout.
    svc.AddSingleton<Func<string, IOperatorApi>>(_ => url =>
        new HttpOperatorApi(new HttpClient { BaseAddress = new Uri(url), Timeout = TimeSpan.FromSeconds(20) },
            new OperatorSessionHolder()));
    svc.AddTransient<OperatorConsoleViewModel>();
    // LoginViewModel is registered only in this local-host list.
    svc.AddTransient<LoginViewModel>();
    svc.AddTransient<PosViewModel>();
    svc.AddTransient<ProductCreator>();
    svc.AddTransient<NewProductFlow>();
    svc.AddTransient<ProductsViewModel>();
    svc.AddTransient<CustomersViewModel>();
    svc.AddTransient<OrdersViewModel>();
    svc.AddTransient<OrderActions>();
    svc.AddTransient<PosOrdersDrawerViewModel>();
    svc.AddTransient<CostSheetsViewModel>();
    svc.AddTransient<ProductCatalogViewModel>();
    svc.AddTransient<MovementsViewModel>();
    svc.AddTransient<TransfersViewModel>();
    svc.AddTransient<StockLookupViewModel>();
    svc.AddTransient<StockCountViewModel>();
    svc.AddTransient<StockWriteOffViewModel>();
    svc.AddTransient<StockProductionViewModel>();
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
    svc.AddTransient<ReportsViewModel>();
    svc.AddTransient<AvailableProductsReport>();
    svc.AddTransient<ProductControlReport>();
    svc.AddTransient<ProductControlViewModel>();
    svc.AddTransient<WriteOffReportViewModel>();
    svc.AddTransient<TransferPaymentsViewModel>();
    svc.AddTransient<SalesByProductReport>();
    svc.AddTransient<SalesByProductViewModel>();
    svc.AddTransient<SalesByDayViewModel>();
    svc.AddTransient<SalesByHourViewModel>();
    svc.AddTransient<InventoryValueViewModel>();
    svc.AddTransient<PeriodResultViewModel>();
    svc.AddTransient<BusinessGrowthViewModel>();
    svc.AddTransient<SlowMovingViewModel>();
    svc.AddTransient<SalesTallySheetReport>();
    svc.AddTransient<SalesTallySheetViewModel>();
    svc.AddTransient<LotDatesDialogViewModel>();
    svc.AddTransient<AvailableProductsViewModel>();
    svc.AddTransient<AdjustPriceDialogViewModel>();
    svc.AddTransient<ReportsHubViewModel>();
    svc.AddTransient<SettingsViewModel>();
    svc.AddTransient<LicenseViewModel>();
    svc.AddTransient<DashboardViewModel>();
    svc.AddTransient<UsersViewModel>();
    svc.AddTransient<PurchasesViewModel>();
    svc.AddTransient<ExpensesViewModel>();
    svc.AddTransient<AuditLogViewModel>();
    // Returns the same collection for chaining.
    return svc;
  }
}
