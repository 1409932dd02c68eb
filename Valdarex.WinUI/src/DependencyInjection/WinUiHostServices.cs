/*
 * Registers into a service collection the Windows-specific implementations that the core UI layer
 * depends on, then returns the same collection so calls can be chained. The dispatcher queue
 * passed in and the view registry built by BuildViewRegistry are created before registration and
 * added as fixed singleton instances. Several concrete types are registered once and then exposed
 * under their interface through a factory that resolves the concrete type. This way the class and
 * the interface share one object.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Dispatching;

using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Views.AuditLog;
using Valdarex.Ui.Core.Views.Customers;
using Valdarex.Ui.Core.Views.CostSheets;
using Valdarex.Ui.Core.Views.Dashboard;
using Valdarex.Ui.Core.Views.Expenses;
using Valdarex.Ui.Core.Views.Nomenclators;
using Valdarex.Ui.Core.Views.Orders;
using Valdarex.Ui.Core.Views.POS;
using Valdarex.Ui.Core.Views.Products;
using Valdarex.Ui.Core.Views.Purchases;
using Valdarex.Ui.Core.Views.Reports;
using Valdarex.Ui.Core.Views.Stock;
using Valdarex.Ui.Core.Views.Settings;
using Valdarex.Ui.Core.Views.Transfers;
using Valdarex.Ui.Core.Views.Counts;
using Valdarex.Ui.Core.Views.WriteOffs;
using Valdarex.WinUI.Navigation;
using Valdarex.WinUI.Localization;
using Valdarex.WinUI.Services;
using Valdarex.WinUI.Shell;
using Valdarex.WinUI.Views;

namespace Valdarex.WinUI.DependencyInjection;

/// <summary>
/// Registers the WinUI host seam: window-independent services, the view registry, and navigation.
/// The UI dispatcher queue is taken up front and registered as a singleton.
/// </summary>
public static class WinUiHostServices
{
    public static IServiceCollection AddWinUiHost(this IServiceCollection svc, DispatcherQueue uiQueue)
    {
        // A null collection throws before anything is registered; the queue argument is added as
        // given.
        ArgumentNullException.ThrowIfNull(svc);

        // The generic parameter is inferred as DispatcherQueue, so any service that asks for
        // DispatcherQueue receives this exact instance.
        svc.AddSingleton(uiQueue);
        svc.AddSingleton<IUiDispatcher, WinUiUiDispatcher>();
        svc.AddSingleton<IApplicationHost, WinUiApplicationHost>();
        svc.AddSingleton<WinUiThemeService>();
        // Forwarding through GetRequiredService keeps a single theme service. A plain
        // AddSingleton<IThemeService, WinUiThemeService> would build a second, separate instance
        // next to the concrete registration.
        svc.AddSingleton<IThemeService>(sp => sp.GetRequiredService<WinUiThemeService>());
        svc.AddSingleton<WinUiDensityService>();
        svc.AddSingleton<ILocalizationService, WinUiLocalizationService>();

        // The registry is built right here, at registration time. Every view-model-to-page pair is
        // therefore fixed before the container exists.
        svc.AddSingleton(BuildViewRegistry());
        svc.AddSingleton<WinUiShellPresenter>();
        // Same forwarding pattern as the theme service: the shell presenter class and
        // IShellPresenter resolve to one object.
        svc.AddSingleton<IShellPresenter>(sp => sp.GetRequiredService<WinUiShellPresenter>());
        svc.AddSingleton<WinUiNavigationService>();
        // The navigation service is resolved both as itself and as INavigationService, and both
        // names give the same singleton.
        svc.AddSingleton<INavigationService>(sp => sp.GetRequiredService<WinUiNavigationService>());

        // One drawer host per application.
        svc.AddSingleton<IDrawerHost, DrawerHostCoordinator>();
        svc.AddSingleton<DrawerWidthStore>();

        svc.AddSingleton<IDialogService, WinUiDialogService>();
        svc.AddSingleton<Valdarex.Ui.Core.Services.Printing.IPrintService, Valdarex.WinUI.Services.Printing.WinUiPrintService>();
        // Registered after core's NoTicketPrinter, so this one is used.
        svc.AddSingleton<Valdarex.Ui.Core.Services.Printing.ITicketPrinter, Valdarex.WinUI.Services.Printing.WinUiTicketPrinter>();
        svc.AddSingleton<IFilePicker, Valdarex.WinUI.Services.Files.WinUiFilePicker>();

        svc.AddSingleton<Valdarex.Ui.Core.Services.Updates.IUpdateService,
            Valdarex.WinUI.Services.Updates.VelopackUpdateService>();
        svc.AddSingleton<Valdarex.Ui.Core.Services.Updates.UpdateCoordinator>();
        // Transient, so each resolution builds a new UpdatesViewModel, while the UpdateCoordinator
        // it may depend on stays a singleton.
        svc.AddTransient<Valdarex.Ui.Core.Views.Settings.UpdatesViewModel>();
        svc.AddSingleton<Valdarex.Ui.Core.Services.Notifications.INotificationSource,
            Valdarex.Ui.Core.Services.Updates.UpdateNotificationSource>();

        svc.AddSingleton<IProductImageEncoder, Valdarex.WinUI.Services.Images.WinUiProductImageEncoder>();

        // Branding: the WinRT renderer is a Windows fact, so its registration lives here.
        svc.AddSingleton<Valdarex.Ui.Core.Services.Branding.IBusinessIconRenderer,
            Valdarex.WinUI.Services.Images.WinRtIconRenderer>();
        // The icon path is anchored to AppContext.BaseDirectory rather than the working directory.
        // The file's existence is not checked here.
        var appIconLocation = System.IO.Path.Combine(
            System.AppContext.BaseDirectory, "Assets", "ValdarexPOS.ico");
        // The provider is constructed now with the computed path. The next registration exposes
        // that same instance as IAppIconProvider.
        svc.AddSingleton(new Valdarex.Ui.Core.Services.Branding.AppIconProvider(appIconLocation));
        svc.AddSingleton<Valdarex.Ui.Core.Services.Branding.IAppIconProvider>(
            sp => sp.GetRequiredService<Valdarex.Ui.Core.Services.Branding.AppIconProvider>());
        svc.AddSingleton<Valdarex.WinUI.Services.Branding.ShortcutIconUpdater>();

        // Multi-instance: launching and switching between running copies of the app.
        svc.AddSingleton<Valdarex.Ui.Core.Infrastructure.Instances.IInstanceLauncher,
            Valdarex.WinUI.Services.WinUiInstanceLauncher>();
        // Registered as a singleton, so every resolver shares one BusinessSwitcherViewModel.
        // Screen view models are instead resolved per navigation scope.
        svc.AddSingleton<Valdarex.Ui.Core.Views.Instances.BusinessSwitcherViewModel>();

        svc.AddSingleton<IQrCodeService, Valdarex.WinUI.Services.Images.WinUiQrCodeService>();
        svc.AddSingleton<Valdarex.WinUI.Services.Camera.IBarcodeScannerFactory,
            Valdarex.WinUI.Services.Camera.WinUiBarcodeScannerFactory>();

        // Core leaves the secret protector to its host: the device's server credentials are sealed
        // under DPAPI, for this Windows user.
        svc.AddSingleton<Valdarex.Ui.Core.Infrastructure.Auth.ISecretProtector,
            Valdarex.Ui.Core.Infrastructure.Auth.DpapiSecretProtector>();

        // The caller's collection is returned, now holding all the registrations above.
        return svc;
    }

    /// <summary>
    /// Each Register call writes a dictionary entry keyed by view-model type, so registering the
    /// same view model twice keeps only the last page. A view model left out here makes
    /// ViewRegistry.PageFor throw InvalidOperationException when navigation reaches it.
    /// </summary>
    private static ViewRegistry BuildViewRegistry()
    {
        var registry = new ViewRegistry();
        registry.Register<DashboardViewModel, DashboardPage>();
        registry.Register<PosViewModel, PosPage>();
        registry.Register<TransfersViewModel, TransfersPage>();
        registry.Register<StockCountViewModel, StockCountPage>();
        registry.Register<StockWriteOffViewModel, StockWriteOffPage>();
        registry.Register<ProductCatalogViewModel, ProductsPage>();
        registry.Register<ExpensesViewModel, ExpensesPage>();
        registry.Register<OrdersViewModel, OrdersPage>();
        registry.Register<CustomersViewModel, CustomersPage>();
        registry.Register<CostSheetsViewModel, CostSheetsPage>();
        registry.Register<PurchasesViewModel, PurchasesPage>();
        registry.Register<SettingsViewModel, SettingsPage>();
        registry.Register<NomencladoresViewModel, NomencladoresPage>();
        registry.Register<ReportsViewModel, ReportsPage>();
        registry.Register<AvailableProductsViewModel, AvailableProductsPage>();
        registry.Register<ProductControlViewModel, ProductControlPage>();
        registry.Register<WriteOffReportViewModel, WriteOffReportPage>();
        registry.Register<SalesByProductViewModel, SalesByProductPage>();
        registry.Register<StockLookupViewModel, StockLookupPage>();
        registry.Register<ReportsHubViewModel, ReportsHubPage>();
        registry.Register<SalesTallySheetViewModel, SalesTallySheetPage>();
        registry.Register<SalesByDayViewModel, SalesByDayPage>();
        registry.Register<SalesByHourViewModel, SalesByHourPage>();
        registry.Register<InventoryValueViewModel, InventoryValuePage>();
        registry.Register<PeriodResultViewModel, PeriodResultPage>();
        registry.Register<BusinessGrowthViewModel, BusinessGrowthPage>();
        registry.Register<SlowMovingViewModel, SlowMovingPage>();
        registry.Register<TransferPaymentsViewModel, TransferPaymentsPage>();
        // StockProductionViewModel maps to StockWriteOffPage, the same page as
        // StockWriteOffViewModel. The registry keys only on the view model, so one page type can
        // serve several view models.
        registry.Register<StockProductionViewModel, StockWriteOffPage>();
        registry.Register<AuditLogViewModel, AuditLogPage>();
        return registry;
    }
}
