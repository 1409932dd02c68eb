/*
 * Mounts real pages and controls in off-screen windows and checks how they behave, each check
 * returning a failure message or null on success. MountRealProductsPageAsync and
 * MountRealPurchasesPageWithTempDraftPackageAsync follow one pattern: point WinUiNavigationService
 * at a fresh frame, navigate to a view model, wait first for data and then for a template child,
 * and return every object they created together with an error detail, so the caller can clean up
 * even when mounting fails. PurchaseDestinationSettingAsync writes organization settings and may
 * add a warehouse, so it refuses to run unless the database is an isolated copy.
 * AddPurchasesChecksAsync runs the Compras checks one after another through the checkAsync
 * callback it is given.
 */
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Catalog.Enums;
using Valdarex.Inventory.Abstractions;
using Valdarex.Inventory.Entities;
using Valdarex.Inventory.Enums;
using Valdarex.Sync;
using Valdarex.Ui.Core.Infrastructure.Auth;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Shell;
using Valdarex.Ui.Core.Views;
using Valdarex.Ui.Core.Views.Products;
using Valdarex.Ui.Core.Views.Purchases;
using Valdarex.Ui.Core.Views.Settings;
using Valdarex.WinUI.Navigation;
using Microsoft.Extensions.DependencyInjection;
namespace Valdarex.WinUI.SelfTest
{
    // Self-test checks that mount real pages and controls on off-screen windows.
    // Each check returns a failure message, or null when it passes.
    public static partial class ShellSelfTest
    {
        /// <summary>
        /// Mounts the real <c>ProductsPage</c> onto a real, off-screen <c>Window</c> by
        /// navigating to <c>ProductCatalogViewModel</c>, then waits for rows and for the
        /// page's template to be applied. The last element is an error detail, or
        /// <c>null</c> on success; the window is left for the caller to close.
        /// </summary>
        private static async System.Threading.Tasks.Task<System.ValueTuple<Microsoft.UI.Xaml.Window, Valdarex.WinUI.Views.ProductsPage, Valdarex.Ui.Core.Shell.ShellViewModel, Valdarex.WinUI.Navigation.WinUiNavigationService, string>> MountRealProductsPageAsync(System.IServiceProvider services, Microsoft.Extensions.DependencyInjection.IServiceScope shellScope)
        {
            // The ShellViewModel is resolved from the caller's scope, so it lives only as long as
            // the caller keeps shellScope undisposed; the drawer host is pointed at it before any
            // navigation happens.
            var shell = shellScope.ServiceProvider.GetRequiredService<ShellViewModel>();
            services.GetRequiredService<IDrawerHost>().SetShell(shell);
            // The navigation service comes from the root provider, not from the scope, so later
            // calls on it act on the same instance the caller clears.
            var navigation = services.GetRequiredService<WinUiNavigationService>();

            // The frame becomes the window's entire content, so whatever page the navigation puts
            // in the frame is what the window lays out.
            var frame = new Microsoft.UI.Xaml.Controls.Frame();
            var window = new Microsoft.UI.Xaml.Window { Content = frame };
            // Activated, but moved where it cannot be seen.
            window.AppWindow.Move(new Windows.Graphics.PointInt32(-8000, -8000));
            // Activation gives the window's content a XamlRoot, which the layout wait further down
            // depends on.
            window.Activate();

            // Binding the service to this frame is what makes the NavigateTo call below fill
            // frame.Content.
            navigation.SetFrame(new FrameNavigationTarget(frame));
            navigation.NavigateTo<ProductCatalogViewModel>();

            // The type test confirms that ProductCatalogViewModel maps to ProductsPage; on failure
            // the page slot is null, but the window is still returned so the caller can close it.
            if (frame.Content is not Valdarex.WinUI.Views.ProductsPage page)
            {
                return (window, null, shell, navigation,
                    "navigating to ProductCatalogViewModel did not produce a ProductsPage");
            }

            // Waits until the view model exists and holds at least one row, since a check acting
            // on an empty list would have nothing to test.
            var loaded = await WaitUntilAsync(() => page.ViewModel is not null
                && page.ViewModel.Products.Count > 0, 2);
            if (!loaded)
            {
                // Unlike the first failure, the page is returned here because navigation did
                // produce it.
                return (window, page, shell, navigation,
                    "Products never loaded a row for this check to act on");
            }

            // Wait for an actual template child, not just for an XamlRoot.
            var laidOut = await WaitUntilAsync(() => page.XamlRoot is not null
                && Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(page) > 0, 2);
            if (!laidOut)
            {
                return (window, page, shell, navigation,
                    "the page never laid out — no template was ever applied, so this check would otherwise pass for the wrong reason");
            }

            // A null error detail marks success; the window stays open and is the caller's to
            // close.
            return (window, page, shell, navigation, null);
        }
        /// <summary>
        /// Finds an ancestor of a given type by walking the visual tree upward.
        /// </summary>
        private static T FindAncestor<T>(Microsoft.UI.Xaml.DependencyObject node) where T : Microsoft.UI.Xaml.DependencyObject
        {
            // The walk starts at the parent, so the starting node itself is never returned even
            // when it is already a T.
            var parent = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(node);
            while (parent is not null)
            {
                if (parent is T match)
                {
                    return match;
                }
                // Each step moves one level up until a match is found or the root's parent is
                // null.
                parent = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(parent);
            }
            // Reaching the top of the tree without a match yields null.
            return null;
        }
        /// <summary>
        /// Mounts a standalone <c>RowOverflowMenu</c> on a real but off-screen <c>Window</c>,
        /// opens its flyout, and reads back the <c>FlyoutPresenter</c> the platform actually
        /// created to host it: border, background, padding and corner radius must all be
        /// cleared so only the menu's own border is drawn.
        /// </summary>
        private static async System.Threading.Tasks.Task<string> ProductsOverflowFlyoutHasNoPlatformChromeAsync()
        {
            // MenuContent gives the flyout something to show; the control is the window's whole
            // content, with no page around it.
            var control = new Valdarex.WinUI.Controls.RowOverflowMenu
            {
                MenuContent = new Microsoft.UI.Xaml.Controls.TextBlock { Text = "Item" },
            };
            var window = new Microsoft.UI.Xaml.Window { Content = control };
            // The finally block closes the window on every return path, including each early
            // failure message.
            try
            {
                window.AppWindow.Move(new Windows.Graphics.PointInt32(-8000, -8000));
                window.Activate();

                // Waits for an actual template child as well, because an XamlRoot can exist before
                // the template is applied.
                var laidOut = await WaitUntilAsync(() => control.XamlRoot is not null
                    && Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(control) > 0, 2);
                if (!laidOut)
                {
                    return "the control never laid out — no template was ever applied, so this check would otherwise pass for the wrong reason";
                }

                // The as-cast yields null when "Toggle" is missing or is not a Button, and the
                // null-conditional carries that into flyout, so one null test covers both cases.
                var toggle = FindNamedElement(control, "Toggle") as Microsoft.UI.Xaml.Controls.Button;
                var flyout = toggle?.Flyout;
                if (flyout is null)
                {
                    return "no descendant named \"Toggle\" with a Flyout was found — the overflow button itself did not load";
                }

                // ShowAt anchors the flyout to the toggle; the popup appears asynchronously, so
                // the next step polls for it.
                flyout.ShowAt(toggle);
                var opened = await WaitUntilAsync(() =>
                    Microsoft.UI.Xaml.Media.VisualTreeHelper.GetOpenPopupsForXamlRoot(control.XamlRoot).Count > 0, 2);
                if (!opened)
                {
                    return "the flyout never opened a popup to inspect";
                }

                // Only an open popup whose Child is a FlyoutPresenter is taken, so any other popup
                // on the same root is skipped.
                var presenter = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetOpenPopupsForXamlRoot(control.XamlRoot)
                    .FirstOrDefault(p => p.Child is Microsoft.UI.Xaml.Controls.FlyoutPresenter)?.Child
                    as Microsoft.UI.Xaml.Controls.FlyoutPresenter;
                if (presenter is null)
                {
                    return "the flyout opened a popup, but its Child is not a FlyoutPresenter — cannot tell the platform's own chrome from its absence";
                }

                // Border, background, padding and corner radius are tested in that order, and the
                // first mismatch ends the check with its own message.
                if (presenter.BorderThickness != new Microsoft.UI.Xaml.Thickness(0))
                {
                    return $"FlyoutPresenter.BorderThickness is {presenter.BorderThickness} instead of 0 — "
                        + "the platform's default chrome still wraps PopupBorder, painting a second border around the one PopupBorder already draws";
                }

                // Only a SolidColorBrush is inspected, and an alpha of 0 counts as transparent; a
                // null brush or another brush type passes this step.
                if (presenter.Background is Microsoft.UI.Xaml.Media.SolidColorBrush background && background.Color.A != 0)
                {
                    return $"FlyoutPresenter.Background is opaque ({background.Color}) instead of Transparent — "
                        + "the platform's default chrome still paints a second background behind PopupBorder";
                }

                if (presenter.Padding != new Microsoft.UI.Xaml.Thickness(0))
                {
                    return $"FlyoutPresenter.Padding is {presenter.Padding} instead of 0 — the platform's "
                        + "default padding is pushing PopupBorder's own Padding=6 further in";
                }

                if (presenter.CornerRadius != new Microsoft.UI.Xaml.CornerRadius(0))
                {
                    return $"FlyoutPresenter.CornerRadius is {presenter.CornerRadius} instead of 0 — the "
                        + "platform's default rounding fights PopupBorder's own RadiusCard corner";
                }

                // The flyout is hidden before returning, so the popup closes before the finally
                // block closes the window.
                flyout.Hide();
                return null;
            }
            finally
            {
                window.Close();
            }
        }
        /// <summary>
        /// The default purchase destination check.
        /// </summary>
        private static async System.Threading.Tasks.Task AddPurchaseDestinationChecksAsync(System.Func<string, System.Func<System.Threading.Tasks.Task<string>>, System.Threading.Tasks.Task> checkAsync, System.IServiceProvider services)
        {
            // Registers one check under a fixed name; checkAsync receives a factory, so it decides
            // when the check actually runs.
            await checkAsync("purchases.default-destination-setting",
                () => PurchaseDestinationSettingAsync(services));
        }
        /// <summary>
        /// Runs only against an isolated database copy. Makes sure an active warehouse
        /// exists, opens the settings' Compras tab, saves that warehouse as the default
        /// purchase destination, checks that the organization's <c>purchase_default</c>
        /// setting holds it and that <c>PurchaseDestination.AskAsync</c> then answers it
        /// without asking, and finally sets the default back to "last".
        /// </summary>
        private static async System.Threading.Tasks.Task<string> PurchaseDestinationSettingAsync(System.IServiceProvider services)
        {
            // DatabaseIsAnIsolatedCopy returns a message when the database is not a copy, and that
            // message becomes the result before anything is written.
            var notIsolated = DatabaseIsAnIsolatedCopy(services);
            if (notIsolated != null)
            {
                return notIsolated;
            }

            RestoreSessionIfNeeded(services);
            var session = services.GetRequiredService<ISessionService>();
            // The repositories and services below come from this scope and are disposed with it
            // when the method returns.
            using var scope = services.CreateScope();
            var sp = scope.ServiceProvider;
            var locations = sp.GetRequiredService<ILocationRepository>();

            var existing = await locations.GetAllAsync(session.OrganizationId, default);
            // A warehouse is saved only when no active one exists, so repeated runs do not keep
            // adding new ones.
            if (!existing.Any(l => l.Kind == LocationKind.Warehouse && l.Active))
            {
                await locations.SaveAsync(new Location
                {
                    OrganizationId = session.OrganizationId,
                    Name = "Almacén",
                    Kind = LocationKind.Warehouse,
                }, default);
            }

            // The list is read again after the possible save, and First takes the first active
            // warehouse in it.
            var all = await locations.GetAllAsync(session.OrganizationId, default);
            var warehouse = all.First(l => l.Kind == LocationKind.Warehouse && l.Active);

            // A GUID-named directory under the temp folder gives this SettingsViewModel a device
            // config file that no other run shares.
            var deviceConfig = new DeviceConfigService(Path.Combine(
                Path.GetTempPath(),
                "valdarex-selftest-device-" + System.Guid.NewGuid().ToString("N"),
                "device.json"));
            // ActivatorUtilities resolves the remaining constructor arguments from the scope and
            // passes deviceConfig as supplied.
            var vm = ActivatorUtilities.CreateInstance<SettingsViewModel>(sp, deviceConfig);
            await vm.InitializeAsync();

            if (!vm.HasPurchaseSettings)
            {
                return "the Compras tab is not offered with two active places";
            }
            // Three options is the minimum, per the failure text: "last" plus the two places.
            if (vm.PurchaseDestinationOptions.Count < 3)
            {
                return "the default destination offers fewer than last + two places";
            }
            // The check requires "last" as its starting point; the final step puts it back so the
            // next run finds the same start.
            if (vm.SelectedPurchaseDestination != "last")
            {
                return "the default does not start as the last one used";
            }

            // The tab is opened before saving, mirroring how a user reaches the setting.
            vm.SetTabCommand.Execute("compras");
            if (!vm.IsComprasTab)
            {
                return "the Compras tab did not open";
            }

            // A place's option value is its Id as a string, the same string the stored payload is
            // compared with below.
            vm.SelectedPurchaseDestination = warehouse.Id.ToString();
            await vm.SaveCommand.ExecuteAsync(null);

            var settings = sp.GetRequiredService<ISettingsRepository>();
            // The setting is read straight from the repository at organization scope, under
            // "inventory" and "purchase_default", so the save is confirmed in storage rather than
            // through the view model.
            var saved = (await settings.GetAsync(session.OrganizationId, "inventory", "purchase_default",
                SettingScope.Organization, null, default))?.Payload;
            if (saved != warehouse.Id.ToString())
            {
                return "the default was not saved (found '" + saved + "')";
            }

            // With a fixed default saved, AskAsync is expected to return asked as false and the
            // warehouse's Id, without showing a dialog.
            var (asked, destinationId) = await PurchaseDestination.AskAsync(
                locations,
                settings,
                sp.GetRequiredService<IDialogService>(),
                session,
                sp.GetRequiredService<ILocalizationService>(),
                null);
            if (asked || destinationId != warehouse.Id)
            {
                return "a fixed default still asked or answered another place";
            }

            // Sets the default back to "last" so the start condition checked above holds again on
            // the next run.
            vm.SelectedPurchaseDestination = "last";
            await vm.SaveCommand.ExecuteAsync(null);
            return null;
        }
        /// <summary>
        /// The Compras page checks, in order.
        /// </summary>
        private static async System.Threading.Tasks.Task AddPurchasesChecksAsync(System.Func<string, System.Func<System.Threading.Tasks.Task<string>>, System.Threading.Tasks.Task> checkAsync, System.IServiceProvider services)
        {
            // Each check is awaited before the next one starts, so they run strictly in this
            // order.
            await checkAsync("purchases.page-shows-real-rows",
                () => PurchasesPageShowsRealRowsAsync(services));
            await checkAsync("purchases.row-actions-reach-the-mounted-row",
                () => PurchasesRowActionsReachTheMountedRowAsync(services));
            await checkAsync("purchases.editor-shows-real-package-data-and-back-returns-to-the-list",
                () => PurchasesEditorShowsRealPackageDataAndBackReturnsToTheListAsync(services));
            await checkAsync("purchases.editor-row-actions-reach-the-mounted-rows",
                () => PurchasesEditorRowActionsReachTheMountedRowsAsync(services));
            await checkAsync("purchases.editor-shows-subtotal-and-totals-by-currency",
                () => PurchasesEditorShowsSubtotalAndTotalsByCurrencyAsync(services));
            await checkAsync("purchases.new-package-command-opens-a-drawer",
                () => PurchasesNewPackageCommandOpensADrawerAsync(services));
            await checkAsync("purchases.add-item-and-add-expense-open-the-right-drawers",
                () => PurchasesAddItemAndAddExpenseOpenTheRightDrawersAsync(services));
            await checkAsync("purchases.line-creates-a-product-with-the-catalog-drawer",
                () => CheckPurchaseLineCreatesProductAsync(services));
            await checkAsync("purchases.date-filter-picking-does-not-overflow",
                () => PurchasesDateFilterAsync(services));
            // These three groups register their own checks through the same callback, after the
            // Compras checks.
            await AddDataTableRowCommandChecksAsync(checkAsync, services);
            await AddDataTableFilterWrapChecksAsync(checkAsync);
            await AddSalePriceSectionChecksAsync(checkAsync, services);
        }
        /// <summary>
        /// Saves a temporary draft package with a unique name, mounts the real
        /// <c>PurchasesPage</c> on an off-screen window by navigating to
        /// <c>PurchasesViewModel</c>, searches for that name and waits until the package
        /// shows up and the page has laid out. The caller owns the window, the navigation,
        /// the repository scope and the temporary package, and must clean them up; the
        /// last element is an error detail, or <c>null</c> on success.
        /// </summary>
        private static async System.Threading.Tasks.Task<System.ValueTuple<Microsoft.UI.Xaml.Window, Valdarex.WinUI.Views.PurchasesPage, Valdarex.WinUI.Navigation.WinUiNavigationService, Microsoft.Extensions.DependencyInjection.IServiceScope, Valdarex.Purchasing.Abstractions.IPackageRepository, Valdarex.Purchasing.Entities.Package, string>> MountRealPurchasesPageWithTempDraftPackageAsync(System.IServiceProvider services)
        {
            RestoreSessionIfNeeded(services);
            // The scope is not disposed here; it is returned so the repository stays usable for
            // the caller's cleanup.
            var repoScope = services.CreateScope();
            var sp = repoScope.ServiceProvider;
            var organizationId = sp.GetRequiredService<ISessionService>().OrganizationId;
            var packageRepo = sp.GetRequiredService<Valdarex.Purchasing.Abstractions.IPackageRepository>();

            // The GUID suffix makes the name unique, so the search below can only match this
            // package.
            var uniqueName = $"E38 self-test — Paso 7a {System.Guid.NewGuid():N}";
            var inserted = new Valdarex.Purchasing.Entities.Package
            {
                OrganizationId = organizationId,
                Name = uniqueName,
            };
            // The package is saved before navigation, so it already exists when the page runs its
            // first query.
            await packageRepo.SaveAsync(inserted, default);

            var navigation = services.GetRequiredService<WinUiNavigationService>();
            var frame = new Microsoft.UI.Xaml.Controls.Frame();
            var window = new Microsoft.UI.Xaml.Window { Content = frame };
            window.AppWindow.Move(new Windows.Graphics.PointInt32(-8000, -8000));
            window.Activate();

            navigation.SetFrame(new FrameNavigationTarget(frame));
            navigation.NavigateTo<PurchasesViewModel>();

            if (frame.Content is not Valdarex.WinUI.Views.PurchasesPage page)
            {
                // Every return carries repoScope, packageRepo and inserted, so the caller can
                // delete the package even when mounting fails.
                return (window, null, navigation, repoScope, packageRepo, inserted,
                    "navigating to PurchasesViewModel did not produce a PurchasesPage");
            }

            // Waits until initialization has settled, meaning sort options are populated and
            // loading is done, before the search text is set.
            var initialized = await WaitUntilAsync(() => page.ViewModel is not null
                && page.ViewModel.SortOptions.Count > 0
                && !page.ViewModel.IsLoading, 2);
            if (!initialized)
            {
                return (window, page, navigation, repoScope, packageRepo, inserted,
                    "PurchasesViewModel's own initial InitializeAsync() never settled (SortOptions never populated, or IsLoading never went back to false)");
            }

            // Setting SearchText is expected to re-query the list; the wait below passes only once
            // the package's Id appears in Packages.
            page.ViewModel.SearchText = uniqueName;
            var found = await WaitUntilAsync(() => page.ViewModel is not null
                && page.ViewModel.Packages.Any(p => p.Id == inserted.Id), 2);
            if (!found)
            {
                return (window, page, navigation, repoScope, packageRepo, inserted,
                    "the package this check just wrote through IPackageRepository never showed up on the mounted Compras list — either PurchasesPage never called InitializeAsync, or the SearchText filter never reached the real query");
            }

            // Layout is waited for last, after the data is present, using the same template-child
            // test as the Products mount.
            var laidOut = await WaitUntilAsync(() => page.XamlRoot is not null
                && Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(page) > 0, 2);
            if (!laidOut)
            {
                return (window, page, navigation, repoScope, packageRepo, inserted,
                    "the page never laid out — no template was ever applied, so this check would otherwise pass for the wrong reason");
            }

            return (window, page, navigation, repoScope, packageRepo, inserted, null);
        }
        /// <summary>
        /// Deletes the temporary package, if one was created.
        /// </summary>
        private static async System.Threading.Tasks.Task CleanUpTempPackageAsync(Valdarex.Purchasing.Abstractions.IPackageRepository packageRepo, Valdarex.Purchasing.Entities.Package package)
        {
            // A null package means none was created, so there is nothing to delete.
            if (package is null)
            {
                return;
            }
            await packageRepo.DeleteAsync(package.Id, default);
        }
        /// <summary>
        /// The mounted Compras list shows a package that was just written through the
        /// real repository, found by searching for its unique name.
        /// </summary>
        private static async System.Threading.Tasks.Task<string> PurchasesPageShowsRealRowsAsync(System.IServiceProvider services)
        {
            // The page itself is discarded, because the mount's own waits already hold everything
            // this check asserts.
            var (window, _, navigation, repoScope, packageRepo, package, errorDetail) =
                await MountRealPurchasesPageWithTempDraftPackageAsync(services);
            try
            {
                // The mount's error detail is the whole result: null means the package appeared on
                // a laid-out page.
                return errorDetail;
            }
            finally
            {
                // The package is deleted while repoScope is still alive, then the scope is
                // disposed, then the frame is cleared and the window closed; the null-conditionals
                // allow any of these parts to be missing.
                await CleanUpTempPackageAsync(packageRepo, package);
                repoScope?.Dispose();
                navigation?.ClearFrame();
                window?.Close();
            }
        }
    }
}
