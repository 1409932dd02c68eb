using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Valdarex.Audit.Abstractions;
using Valdarex.Auth.Abstractions;
using Valdarex.Catalog.Abstractions;
using Valdarex.HeadlessShell;
using Valdarex.Inventory;
using Valdarex.Inventory.Abstractions;
using Valdarex.Licensing;
using Valdarex.Licensing.Abstractions;
using Valdarex.Ui.Core.Infrastructure.Auth;
using Valdarex.Ui.Core.Infrastructure.Data;
using Valdarex.Ui.Core.Infrastructure.Data.Repositories;
using Valdarex.Ui.Core.Infrastructure.Licensing;
using Valdarex.Ui.Core.Infrastructure.Services;
using Valdarex.POS;
using Valdarex.POS.Abstractions;
using Valdarex.POS.Services;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Services.Printing;
using Valdarex.Ui.Core.Views.Products;
using Valdarex.Finance;
using Valdarex.Finance.Abstractions;
using Valdarex.Purchasing;
using Valdarex.Purchasing.Abstractions;
using Valdarex.Purchasing.Entities;
using Valdarex.Catalog.Entities;
using Valdarex.Recipes;
using Valdarex.Recipes.Abstractions;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Infrastructure.Sync;
using Valdarex.Ui.Core.ViewModels;
using Valdarex.Ui.Core.Views.BillCounter;
using Valdarex.Ui.Core.Views.Customers;
using Valdarex.Ui.Core.Views.Dashboard;
using Valdarex.Ui.Core.Views.Orders;
using Valdarex.Ui.Core.Views.POS;
using Valdarex.Ui.Core.Views.Reports;
using Valdarex.Ui.Core.Views.Search;
using Valdarex.Ui.Core.Views.Stock;
using Valdarex.WinUI.Navigation;

namespace Valdarex.Tests.Screens.Stock;

/// <summary>
/// The services the inventory and nomenclator screens take, registered as CoreServices registers
/// them (CoreServices itself is not in the build yet), over a new SQLite file, with the stand-in
/// shell's console dialogs reading the lines a test types. The business comes from
/// LocalInstallService as the install wizard creates it, and its administrator is signed in as the
/// wizard signs them in; the licence stays as it is: none.
/// </summary>
public sealed class StockScreensHost : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), $"valdarex-stock-{Guid.NewGuid():N}");
    private readonly StringWriter _typed = new();
    private StringReader _input = new(string.Empty);

    public ServiceProvider Services { get; }
    public IServiceScope Scope { get; private set; } = null!;
    public StringWriter Shown { get; } = new();

    public StockScreensHost()
    {
        Directory.CreateDirectory(_dir);
        var svc = new ServiceCollection();
        svc.AddLogging();
        svc.AddSingleton<ISessionService, SessionService>();
        svc.AddDbContext<ValdarexDbContext>(
            opts => SqliteOptions.UseValdarexSqlite(opts, $"Data Source={Path.Combine(_dir, "valdarex.db")}"),
            ServiceLifetime.Scoped, ServiceLifetime.Scoped);
        svc.AddSingleton<IPasswordHasher, BcryptPasswordHasher>();
        svc.AddScoped<LocalInstallService>();

        // As CoreServices registers them.
        svc.AddScoped<IAuditLogger, AuditLogger>();
        svc.AddScoped<IAuditLogRepository, AuditLogRepository>();
        svc.AddScoped<IUserRepository, UserRepository>();
        svc.AddScoped<IBrandRepository, BrandRepository>();
        svc.AddScoped<ICategoryRepository, CategoryRepository>();
        svc.AddScoped<IProductRepository, ProductRepository>();
        svc.AddScoped<ICurrencyRepository, CurrencyRepository>();
        svc.AddScoped<IUnitOfMeasureRepository, UnitOfMeasureRepository>();
        svc.AddScoped<ISettingsRepository, SettingsRepository>();
        svc.AddScoped<ILotRepository, LotRepository>();
        svc.AddScoped<ILotMovementRepository, LotMovementRepository>();
        svc.AddScoped<ILocationRepository, LocationRepository>();
        svc.AddScoped<ILocationPlan, LicensedLocationPlan>();
        svc.AddScoped<IStockTransferRepository, StockTransferRepository>();
        svc.AddScoped<LocationService>();
        svc.AddScoped<TransferService>();
        svc.AddScoped<IStockCountRepository, StockCountRepository>();
        svc.AddScoped<StockCountService>();
        svc.AddTransient<StockCountPrinter>();
        svc.AddScoped<IStockWriteOffRepository, StockWriteOffRepository>();
        svc.AddScoped<IWriteOffReasonRepository, WriteOffReasonRepository>();
        svc.AddScoped<StockWriteOffService>();
        svc.AddScoped<WriteOffReasonService>();
        svc.AddTransient<StockWriteOffPrinter>();
        svc.AddScoped<IExchangeRateRepository, ExchangeRateRepository>();
        svc.AddScoped<ICashRegisterRepository, CashRegisterRepository>();
        svc.AddScoped<IShiftRepository, ShiftRepository>();
        // The desktop's file-backed register store keeps its file in the instance folder.
        svc.AddSingleton<IDeviceRegisterStore, InMemoryDeviceRegisterStore>();
        svc.AddScoped<ICurrentRegister, CurrentRegister>();
        svc.AddSingleton<ITransferLauncher, TransferLauncher>();
        svc.AddTransient<TransferPrinter>();
        svc.AddScoped<IProductImageRepository, ProductImageRepository>();
        svc.AddSingleton<IProductImageCache, ProductImageCache>();
        svc.AddScoped<ICatalogPriceResolver, CatalogPriceResolver>();
        svc.AddScoped<IPackageRepository, PackageRepository>();
        svc.AddScoped<ILotOriginRepository, LotOriginRepository>();
        svc.AddScoped<IPurchaseExpenseConceptRepository, PurchaseExpenseConceptRepository>();
        svc.AddScoped<ISupplierRepository, SupplierRepository>();
        svc.AddScoped<ICostSheetRepository, CostSheetRepository>();
        svc.AddScoped<IPackageService, PackageService>();
        svc.AddScoped<IExchangeService, ExchangeService>();
        svc.AddScoped<ICurrencyConverter, CurrencyConverter>();
        svc.AddScoped<ICostSheetCalculator, CostSheetCalculator>();
        svc.AddScoped<IProductCostResolver, ProductCostResolver>();
        svc.AddScoped<IProductPriceService, ProductPriceService>();
        svc.AddTransient<AdjustPriceDialogViewModel>();
        svc.AddTransient<ProductCreator>();
        svc.AddTransient<NewProductFlow>();

        // The sales, shift and expense side, and what the dashboard and reports read.
        svc.AddScoped<ISaleRepository, SaleRepository>();
        svc.AddScoped<ICustomerRepository, CustomerRepository>();
        svc.AddScoped<IExpenseRepository, ExpenseRepository>();
        svc.AddScoped<IExpenseCategoryRepository, ExpenseCategoryRepository>();
        svc.AddScoped<ICashWithdrawalRepository, CashWithdrawalRepository>();
        svc.AddScoped<ICancellationRepository, CancellationRepository>();
        svc.AddScoped<IPaymentAccountRepository, PaymentAccountRepository>();
        svc.AddScoped<INotificationMuteRepository, NotificationMuteRepository>();
        svc.AddScoped<IStockProductionRepository, StockProductionRepository>();
        svc.AddScoped<StockProductionService>();
        svc.AddScoped<IStandardCostResolver, StandardCostResolver>();
        svc.AddScoped<ISheetUnitCostsLoader, SheetUnitCostsLoader>();
        svc.AddScoped<LotDateService>();
        svc.AddScoped<ILotDateService, AuditingLotDateService>();
        svc.AddScoped<IDeviceContext, SessionDeviceContext>();
        svc.AddScoped<SaleService>();
        svc.AddScoped<ISaleService, AuditingSaleService>();
        svc.AddScoped<ShiftService>();
        svc.AddScoped<IShiftService, AuditingShiftService>();
        svc.AddScoped<ExpenseService>(sp => new ExpenseService(
            sp.GetRequiredService<IExpenseRepository>(), sp.GetRequiredService<IExpenseCategoryRepository>(),
            () => DateOnly.FromDateTime(LocalDay.Today)));
        svc.AddScoped<IExpenseService, AuditingExpenseService>();
        svc.AddScoped<FixedExpenseService>();
        svc.AddScoped<IFixedExpenseService, AuditingFixedExpenseService>();
        svc.AddScoped<CashWithdrawalService>();
        svc.AddScoped<ICashWithdrawalService, AuditingCashWithdrawalService>();
        svc.AddSingleton<IViewingLocationSource, ScopedViewingLocationSource>();
        svc.AddSingleton<ViewingLocation>();
        svc.AddSingleton<ReportsFilterMemory>();
        svc.AddSingleton<IBillDenominationsSource, BillDenominationsSource>();
        svc.AddSingleton<IPaymentQrPayloadBuilder, TransferQrPayloadBuilder>();
        svc.AddSingleton<IPaymentQrPayloadBuilder, OnlinePaymentQrPayloadBuilder>();
        svc.AddSingleton<ISearchHandoff, SearchHandoff>();
        svc.AddSingleton<LocalTokenStore>(_ => new LocalTokenStore(Path.Combine(_dir, "session.json")));
        svc.AddSingleton<DeviceConfigService>(_ => new DeviceConfigService(Path.Combine(_dir, "device.json")));
        svc.AddSingleton<DeviceCredentialStore>();
        svc.AddHttpClient("api");
        svc.AddTransient<ServerEnrollmentClient>();
        svc.AddSingleton<DeviceSyncAuth>();
        svc.AddSingleton<ServerConnection>();
        svc.AddSingleton<SyncBackgroundService>();
        svc.AddSingleton<ISyncStatusSource, SyncStatusSource>();

        // The point of sale's user state, one per process on the desktop, and its helpers.
        svc.AddScoped<IProductGridArranger, ProductGridArranger>();
        svc.AddSingleton<IPendingPaymentsMonitor, PendingPaymentsMonitor>();
        svc.AddSingleton<ICartService, CartService>();
        svc.AddSingleton<OrdersSwitch>();
        svc.AddSingleton<IInventoryFlow, InventoryFlow>();
        svc.AddTransient<CashWithdrawalFlow>();
        svc.AddSingleton<ITicketPrinter, NoTicketPrinter>();
        svc.AddSingleton<TicketPrinterSetting>();
        svc.AddSingleton<ReceiptAutoPrint>();
        svc.AddTransient<OrderActions>();
        svc.AddTransient<PosOrdersDrawerViewModel>();
        svc.AddTransient<PosViewModel>();
        svc.AddTransient<OrdersViewModel>();
        svc.AddTransient<CustomersViewModel>();

        // The screens the reports hub and the dashboard open, resolved by the navigation as WinUI's is.
        svc.AddTransient<DashboardViewModel>();
        svc.AddTransient<ReportsHubViewModel>();
        svc.AddTransient<AvailableProductsReport>();
        svc.AddTransient<AvailableProductsViewModel>();
        svc.AddTransient<ProductControlReport>();
        svc.AddTransient<ProductControlViewModel>();
        svc.AddTransient<LotDatesDialogViewModel>();
        svc.AddTransient<SalesTallySheetReport>();
        svc.AddTransient<SalesTallySheetViewModel>();
        svc.AddTransient<SalesByProductReport>();
        svc.AddTransient<SalesByProductViewModel>();
        svc.AddTransient<SalesByDayViewModel>();
        svc.AddTransient<SalesByHourViewModel>();
        svc.AddTransient<InventoryValueViewModel>();
        svc.AddTransient<PeriodResultViewModel>();
        svc.AddTransient<BusinessGrowthViewModel>();
        svc.AddTransient<SlowMovingViewModel>();
        svc.AddTransient<WriteOffReportViewModel>();
        svc.AddTransient<StockLookupViewModel>();

        // The licence services, with this test's files in place of the instance's.
        svc.AddSingleton<IMachineFingerprint, LinuxMachineFingerprint>();
        svc.AddSingleton<ILicenseValidator>(sp => new LicenseVerifier(
            sp.GetRequiredService<IMachineFingerprint>(), new FixedClock()));
        svc.AddSingleton(new LocalLicenseStore(Path.Combine(_dir, "license.json")));
        svc.AddSingleton<ILicenseStateService>(sp => new LicenseStateService(
            sp.GetRequiredService<ILicenseValidator>(), sp.GetRequiredService<IMachineFingerprint>(),
            sp.GetRequiredService<LocalLicenseStore>(),
            () => sp.GetRequiredService<ISessionService>().OrganizationId));
        svc.AddSingleton<IFeatureService, LicenseBackedFeatureService>();

        // The stand-in shell's services.
        svc.AddSingleton(_ => new HeadlessTerminal(new DeferredReader(() => _input), Shown));
        svc.AddSingleton<ConsoleScreens>();
        svc.AddSingleton(FormDialogs.Over);
        svc.AddSingleton<IQrCodeService, TextQrCodeService>();
        svc.AddSingleton<ILocalizationService, KeyLocalizationService>();
        svc.AddSingleton<IPrintService, TextPrintService>();
        svc.AddSingleton<IFilePicker, ConsoleFilePicker>();
        svc.AddSingleton<IProductImageEncoder, SkiaProductImageEncoder>();
        svc.AddSingleton<IUiDispatcher, InlineUiDispatcher>();
        svc.AddSingleton<ISecretProtector>(new KeyFileSecretProtector(Path.Combine(_dir, "secret.key")));
        svc.AddSingleton<IShellPresenter, NoWindows>();
        svc.AddSingleton<INavigationService, ConsoleNavigation>();
        Services = svc.BuildServiceProvider();
    }

    /// <summary>Migrates the file, creates the business as the install wizard does and signs its administrator in.</summary>
    public async Task<Guid> InstallAsync()
    {
        await DatabaseBootstrapper.MigrateAsync(Services);
        Scope = Services.CreateScope();
        var stored = await Scope.ServiceProvider.GetRequiredService<LocalInstallService>()
            .ProvisionLocalAsync("Bodega Sol", "Ana", "ana@example.com", "secreto-123");
        Services.GetRequiredService<ISessionService>().SetSession(
            stored.UserId, stored.OrganizationId, stored.DeviceId, stored.UserName, stored.UserEmail,
            stored.PermissionKeys, stored.AccessToken, stored.RefreshToken);
        return stored.OrganizationId;
    }

    /// <summary>Buys <paramref name="quantity"/> units of a new product into <paramref name="locationId"/> through the purchasing service.</summary>
    public async Task<Product> BuyAsync(Guid org, string name, decimal quantity, Guid locationId)
    {
        var currency = (await Get<ICurrencyRepository>().GetAllAsync(org)).First(c => c.IsBase);
        var unit = new UnitOfMeasure { OrganizationId = org, Name = "Unidad " + name, Abbreviation = "u" };
        await Get<IUnitOfMeasureRepository>().SaveAsync(unit);
        var product = new Product { OrganizationId = org, Name = name, UnitOfMeasureId = unit.Id, TracksStock = true };
        await Get<IProductRepository>().SaveAsync(product);
        var packages = Get<IPackageService>();
        var package = await packages.CreateAsync(new Package
        {
            OrganizationId = org, Name = "Compra " + name, PurchaseDate = DateOnly.FromDateTime(DateTime.Today), LocationId = locationId,
        });
        await packages.AddItemAsync(package.Id, new PackageItem
        {
            PackageId = package.Id, ProductId = product.Id, Quantity = quantity, PurchaseCost = 1m,
            PurchaseCurrencyId = currency.Id, AppliedRate = 1m,
        });
        await packages.ConfirmAsync(package.Id, Services.GetRequiredService<ISessionService>().UserId);
        return product;
    }

    /// <summary>A screen as the container would build it.</summary>
    public T Screen<T>() => ActivatorUtilities.CreateInstance<T>(Scope.ServiceProvider);

    public T Get<T>() where T : notnull => Scope.ServiceProvider.GetRequiredService<T>();

    /// <summary>What the user does on the next form of type <typeparamref name="T"/> a screen opens.</summary>
    public void Fills<T>(Action<T> fill) => FormDialogs.Fill(Services.GetRequiredService<IDialogService>(), fill);

    /// <summary>The lines the user types next.</summary>
    public void Types(params string[] lines) => _input = new StringReader(string.Join('\n', lines) + "\n");

    public void Dispose()
    {
        Scope?.Dispose();
        Services.Dispose();
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, recursive: true);
    }

    /// <summary>The machine's clock; no anchor file, no server time.</summary>
    private sealed class FixedClock : ITrustedTimeClock
    {
        public DateTime GetTrustedNow() => DateTime.UtcNow;
        public void UpdateWithServerTime(DateTime serverTime) { }
        public void UpdateWithEventTime(DateTime eventTime) { }
        public bool IsClockAnomaly(TimeSpan? tolerance = null) => false;
    }

    /// <summary>The windows the stand-in shell would open; these tests stop before any opens.</summary>
    private sealed class NoWindows : IShellPresenter
    {
        public void ShowShell() => throw new InvalidOperationException("No shell in these tests.");

        public void ShowLogin() => throw new InvalidOperationException("No login window in these tests.");
    }

    private sealed class DeferredReader(Func<TextReader> current) : TextReader
    {
        public override string? ReadLine() => current().ReadLine();
    }
}
