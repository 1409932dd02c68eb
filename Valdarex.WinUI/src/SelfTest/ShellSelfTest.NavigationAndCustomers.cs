using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Shell;
using Valdarex.Ui.Core.Views;
using Valdarex.Ui.Core.Views.Customers;
using Valdarex.WinUI.Controls;
using Valdarex.WinUI.Navigation;
using Valdarex.WinUI.Views;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Valdarex.WinUI.SelfTest;

public static partial class ShellSelfTest
{
    private static string NaiveGuardWouldBlock()
    {
        var frame = new Frame();
        // Navigate() on a fresh frame, without the navigation service's own
        // steps, then check what the frame reports as its current page.
        frame.Navigate(typeof(DashboardPage));
        if (frame.CurrentSourcePageType != typeof(DashboardPage))
        {
            // If this ever fails, the comment inside the guard is wrong —
            // worth knowing, not assuming.
            return $"CurrentSourcePageType did not report the page — the comment in WinUiNavigationService is wrong";
        }

        return null;
    }

    // Resolves a handful of real strings through the real ILocalizationService,
    // in both languages and back — the actual round trip both failing
    // symptoms (a raw key showing, or Spanish falling through to English) would
    // show as.
    private static string BothLanguagesLoad(IServiceProvider services)
    {
        var localization = services.GetRequiredService<ILocalizationService>();
        var keys = new[] { "Str_Common_Save", "Str_Common_Cancel", "Str_Nav_Catalog" };

        localization.SetLanguage("es");
        var spanish = keys.Select(localization.Get).ToArray();
        localization.SetLanguage("en");
        var english = keys.Select(localization.Get).ToArray();
        // Back to Spanish, not 'en' — nothing after this in the shell should be
        // left reading English.
        localization.SetLanguage("es");
        var restored = keys.Select(localization.Get).ToArray();

        for (var i = 0; i < keys.Length; i++)
        {
            // A key the catalogue does not know about comes back as the key
            // itself — that is the raw "Str_..." string showing up verbatim,
            // the exact failure this check exists to catch.
            if (spanish[i] == keys[i])
                return $"Spanish did not resolve {keys[i]} (got the key back)";
            if (english[i] == keys[i])
                return $"English did not resolve {keys[i]} (got the key back)";
            // Identical output would mean one language was being silently
            // served for both.
            if (spanish[i] == english[i])
                return $"{keys[i]} reads the same in both languages ({spanish[i]})";
            if (spanish[i] != restored[i])
                return $"{keys[i]} did not come back to Spanish";
        }

        return null;
    }

    // Pins the premise that a FrameworkElement that was never placed in any
    // window keeps no XamlRoot across a real measure/arrange pass, and that no
    // NavigationView template is ever applied to it.
    private static string DetachedControlsHaveNoTemplate()
    {
        var nav = new NavigationView { Width = 1400, Height = 700 };
        nav.ApplyTemplate();
        nav.Measure(new Windows.Foundation.Size(1400, 700));
        nav.Arrange(new Windows.Foundation.Rect(0, 0, 1400, 700));
        nav.UpdateLayout();

        if (nav.XamlRoot is not null)
            return "a detached control now has a XamlRoot — re-measure what else changed";
        if (VisualTreeHelper.GetChildrenCount(nav) != 0)
            return "a detached control now applies its template — UI tests can stop opening windows";

        return null;
    }

    // Real-window proof that NavigationView's DisplayMode follows the window
    // width across all three thresholds. Resizes a real window instead of
    // faking a SizeChanged.
    private static async Task<string> NavigationPaneCollapsesAsync()
    {
        var nav = new NavigationView
        {
            PaneDisplayMode = NavigationViewPaneDisplayMode.Auto,
            CompactModeThresholdWidth = 900,
            ExpandedModeThresholdWidth = 1300,
        };

        // A window this check created itself and moved off-screen — not the
        // runner's own window, which this check must not resize or navigate.
        var window = new Window { Content = nav };
        try
        {
            window.AppWindow.Move(new Windows.Graphics.PointInt32(-8000, -8000));
            // Activate() is required before ActualWidth reflects a real size.
            window.Activate();

            if (!await WaitUntilAsync(() => nav.XamlRoot is not null && nav.ActualWidth > 0))
                return "the window never laid out";

            // The thresholds are logical pixels, AppWindow.Resize is physical —
            // scale by the XamlRoot's RasterizationScale.
            var scale = nav.XamlRoot.RasterizationScale;

            var compact = await DisplayModeAtAsync(window, nav, 820, scale);
            var medium = await DisplayModeAtAsync(window, nav, 1100, scale);
            var expanded = await DisplayModeAtAsync(window, nav, 1400, scale);

            if (compact is not NavigationViewDisplayMode.Minimal)
                return $"at 820 DIP the pane was {compact}, expected Minimal (hamburger)";
            if (medium is not NavigationViewDisplayMode.Compact)
                return $"at 1100 DIP the pane was {medium}, expected Compact (icon rail)";
            if (expanded is not NavigationViewDisplayMode.Expanded)
                return $"at 1400 DIP the pane was {expanded}, expected Expanded";

            return null;
        }
        finally
        {
            window.Close();
        }
    }

    // Resizes, then reads NavigationView.DisplayMode only AFTER waiting for
    // NavigationView.ActualWidth itself to reach the requested width — not
    // after an arbitrary fixed delay, since the new size reaches the app
    // asynchronously, well after Resize() returns. Returns null if the width
    // never settled.
    private static async Task<NavigationViewDisplayMode?> DisplayModeAtAsync(Window window, NavigationView nav, double widthInDips, double scale)
    {
        window.AppWindow.Resize(new Windows.Graphics.SizeInt32(
            Valdarex.WinUI.Responsive.Breakpoints.ToPhysicalPixels(widthInDips, scale * 96),
            Valdarex.WinUI.Responsive.Breakpoints.ToPhysicalPixels(700, scale * 96)));

        var settled = await WaitUntilAsync(() => System.Math.Abs(nav.ActualWidth - widthInDips) < 40);
        if (!settled)
            return null;

        return nav.DisplayMode;
    }

    // --- Clientes module checks (Customers section) ---------------------

    private static async Task AddCustomersChecksAsync(System.Func<string, System.Func<Task<string>>, Task> checkAsync, IServiceProvider services)
    {
        await checkAsync("customers.page-shows-real-rows", () => WithCustomersPermissionsAsync(services, () => CustomersPageShowsRealRowsAsync(services)));
        await checkAsync("customers.row-wiring-reaches-the-mounted-row", () => WithCustomersPermissionsAsync(services, () => CustomersRowWiringReachesTheMountedRowAsync(services)));
        await checkAsync("customers.new-command-opens-a-drawer", () => WithCustomersPermissionsAsync(services, () => CustomersNewCommandOpensADrawerAsync(services)));
        await checkAsync("customers.show-history-command-opens-a-drawer", () => WithCustomersPermissionsAsync(services, () => CustomersShowHistoryCommandOpensADrawerAsync(services)));
    }

    // Real session (restored once, never through the login UI), with the
    // customers permissions added on top of the session's own for this
    // check's duration only.
    private static Task<string> WithCustomersPermissionsAsync(IServiceProvider services, System.Func<Task<string>> body)
    {
        RestoreSessionIfNeeded(services);

        var session = services.GetRequiredService<SessionService>();
        var extended = session.PermissionKeys
            .Union(new[] { "customers.view", "customers.manage", "customers.directory" })
            .ToArray();
        return WithPermissionsAsync(services, extended, body);
    }

    // Mounts the real CustomersPage through the real navigation service, in a
    // real off-screen window, and lets CustomersViewModel's real query and
    // CustomersContent's real template run against one real row this very
    // check just wrote through a real ICustomerRepository.
    //
    // Returns (window, resultsPage, shellViewModel, navigation, repoScope,
    // customerRepo, inserted, faultMessageOrNull) — faultMessage non-null
    // means the caller should return that string directly instead of proceeding;
    // never throws away the window and scope a failure needs to clean up.
    private static async Task<(Window window, CustomersContent page, ShellViewModel shellViewModel, WinUiNavigationService navigation, IServiceScope repoScope, Valdarex.Catalog.Abstractions.ICustomerRepository customerRepo, Customer inserted, string faultMessage)>
        MountRealCustomersPageWithTempRowAsync(IServiceProvider services, IServiceScope shellScope)
    {
        RestoreSessionIfNeeded(services);

        var shellViewModel = shellScope.ServiceProvider.GetRequiredService<ShellViewModel>();
        services.GetRequiredService<IDrawerHost>().SetShell(shellViewModel);

        // Separate shorter-lived scope for the repository and the temp row only.
        var repoScope = services.CreateScope();
        var repoServices = repoScope.ServiceProvider;

        var orgId = repoServices.GetRequiredService<ISessionService>().OrganizationId;
        var customerRepo = repoServices.GetRequiredService<Valdarex.Catalog.Abstractions.ICustomerRepository>();
        var inserted = new Customer
        {
            OrganizationId = orgId,
            Name = $"E38 self-test — Paso 4 {System.Guid.NewGuid():N}",
        };
        await customerRepo.SaveAsync(inserted);

        var navigation = services.GetRequiredService<WinUiNavigationService>();
        var frame = new Frame();
        var window = new Window { Content = frame };
        window.AppWindow.Move(new Windows.Graphics.PointInt32(-8000, -8000));
        window.Activate();
        navigation.SetFrame(new FrameNavigationTarget(frame));

        navigation.NavigateTo<CustomersViewModel>();
        if (frame.Content is not CustomersPage page)
        {
            return (window, null, shellViewModel, navigation, repoScope, customerRepo, inserted,
                faultMessage: $"navigating to {nameof(CustomersViewModel)} did not produce a {nameof(CustomersPage)}");
        }

        var results = page.ContentView;
        if (!await WaitUntilAsync(() => results.ViewModel is not null && results.ViewModel.SortOptions.Count > 0 && !results.ViewModel.IsLoading))
        {
            return (window, results, shellViewModel, navigation, repoScope, customerRepo, inserted,
                faultMessage: $"{nameof(CustomersViewModel)}'s own initial {nameof(CustomersViewModel.InitializeAsync)}() never settled (SortOptions never populated, or IsLoading never went back to false)");
        }

        // The temp customer, read back through the page's own search filter —
        // the real query has to actually reach the database to answer this.
        results.ViewModel.SearchText = inserted.Name;
        if (!await WaitUntilAsync(() => results.ViewModel is not null && results.ViewModel.Rows.Any(c => c.Id == inserted.Id)))
        {
            return (window, results, shellViewModel, navigation, repoScope, customerRepo, inserted,
                faultMessage: $"the cliente this check just wrote through {nameof(Valdarex.Catalog.Abstractions.ICustomerRepository)} never showed up on the mounted Clientes page — either {nameof(CustomersPage)} never called {nameof(CustomersViewModel.InitializeAsync)}, or the {nameof(CustomersViewModel.SearchText)} filter never reached the real query");
        }

        // Explicit "no template was applied at all" check, so the checks
        // built on this one cannot pass for the wrong reason.
        if (!await WaitUntilAsync(() => results.XamlRoot is not null && VisualTreeHelper.GetChildrenCount(results) > 0))
        {
            return (window, results, shellViewModel, navigation, repoScope, customerRepo, inserted,
                faultMessage: $"the page never laid out — no template was ever applied, so this check would otherwise pass for the wrong reason");
        }

        return (window, results, shellViewModel, navigation, repoScope, customerRepo, inserted, faultMessage: null);
    }

    private static async Task<string> CustomersPageShowsRealRowsAsync(IServiceProvider services)
    {
        using var shellScope = services.CreateScope();
        var (window, _, shell, navigation, repoScope, customerRepo, inserted, faultMessage) = await MountRealCustomersPageWithTempRowAsync(services, shellScope);
        try
        {
            return faultMessage;
        }
        finally
        {
            if (inserted is not null)
                await customerRepo.DeleteAsync(inserted.Id);
            repoScope?.Dispose();

            if (shell.DrawerStack.Count > 0)
                shell.CloseDrawerCommand.Execute(null);
            navigation?.ClearFrame();
            window?.Close();
        }
    }

    // Asserts on one real RowActionButtons descendant that is actually found
    // on the mounted page: its Page and its Edit/Delete commands must be the
    // page's own CustomersViewModel instances.
    private static async Task<string> CustomersRowWiringReachesTheMountedRowAsync(IServiceProvider services)
    {
        using var shellScope = services.CreateScope();
        var (window, results, shell, navigation, repoScope, customerRepo, inserted, faultMessage) = await MountRealCustomersPageWithTempRowAsync(services, shellScope);
        try
        {
            if (faultMessage is not null)
                return faultMessage;

            var buttons = FindDescendant<RowActionButtons>(results);
            if (buttons is null)
                return $"no descendant {nameof(RowActionButtons)} was found once Clientes had a row to render";
            if (buttons.Page is null)
                return $"{nameof(RowActionButtons)}.{nameof(RowActionButtons.Page)} is null on the mounted control — Table_RowElementPrepared never wired it, so \"Ver historial\" inside \"⋯\" would reach nothing";
            if (!ReferenceEquals(buttons.Page, results.ViewModel))
                return $"{nameof(RowActionButtons)}.{nameof(RowActionButtons.Page)} is set, but it is not the same instance as the page's own {nameof(CustomersViewModel)}";
            if (buttons.EditCommand is null)
                return $"{nameof(RowActionButtons)}.{nameof(RowActionButtons.EditCommand)} is null on the mounted control — the same shape of gap Productos' pencil button had before its own fix";
            if (!ReferenceEquals(buttons.EditCommand, results.ViewModel.EditCustomerCommand))
                return $"{nameof(RowActionButtons)}.{nameof(RowActionButtons.EditCommand)} is set, but it is not the same instance as {nameof(CustomersViewModel)}.{nameof(CustomersViewModel.EditCustomerCommand)}";
            if (buttons.DeleteCommand is null)
                return $"{nameof(RowActionButtons)}.{nameof(RowActionButtons.DeleteCommand)} is null on the mounted control";
            if (!ReferenceEquals(buttons.DeleteCommand, results.ViewModel.DeleteCustomerCommand))
                return $"{nameof(RowActionButtons)}.{nameof(RowActionButtons.DeleteCommand)} is set, but it is not the same instance as {nameof(CustomersViewModel)}.{nameof(CustomersViewModel.DeleteCustomerCommand)}";

            return null;
        }
        finally
        {
            if (inserted is not null)
                await customerRepo.DeleteAsync(inserted.Id);
            repoScope?.Dispose();

            if (shell.DrawerStack.Count > 0)
                shell.CloseDrawerCommand.Execute(null);
            navigation?.ClearFrame();
            window?.Close();
        }
    }

    // The mounted page's own NewCustomerCommand, invoked for real on the UI
    // thread — a real drawer-open check, not just a command-exists check. The
    // opened drawer's ViewModel must be a real CustomerDialogViewModel.
    private static async Task<string> CustomersNewCommandOpensADrawerAsync(IServiceProvider services)
    {
        using var shellScope = services.CreateScope();
        var (window, results, shell, navigation, repoScope, customerRepo, inserted, faultMessage) = await MountRealCustomersPageWithTempRowAsync(services, shellScope);
        try
        {
            if (faultMessage is not null)
                return faultMessage;

            var viewModel = results.ViewModel;
            if (!viewModel.NewCustomerCommand.CanExecute(null))
                return $"{nameof(CustomersViewModel.NewCustomerCommand)}.CanExecute is false";

            // Not awaited directly: the command opens a drawer that only closes
            // once this check closes it (CloseAllDrawersAsync, below), so this
            // waits for either the drawer to appear or the command to finish.
            var executeTask = viewModel.NewCustomerCommand.ExecuteAsync(null);
            if (!await WaitUntilAsync(() => shell.DrawerStack.Count > 0 || executeTask.IsCompleted))
                return $"{nameof(CustomersViewModel.NewCustomerCommand)} neither opened a drawer nor completed within the wait budget";
            if (executeTask.IsFaulted)
            {
                var baseEx = executeTask.Exception.GetBaseException();
                return $"{nameof(CustomersViewModel.NewCustomerCommand)} threw {baseEx.GetType().Name}: {baseEx.Message}";
            }

            if (shell.DrawerStack.Count == 0)
                return $"{nameof(CustomersViewModel.NewCustomerCommand)} ran without throwing, but {nameof(ShellViewModel)}.{nameof(ShellViewModel.DrawerStack)} stayed empty";

            var top = shell.DrawerStack[shell.DrawerStack.Count - 1];
            if (top.ViewModel is not CustomerDialogViewModel)
                return $"the top drawer's ViewModel is not a {nameof(CustomerDialogViewModel)}";
            return null;
        }
        finally
        {
            if (inserted is not null)
                await customerRepo.DeleteAsync(inserted.Id);
            repoScope?.Dispose();
            await CloseAllDrawersAsync(shell);
            navigation?.ClearFrame();
            window?.Close();
        }
    }

    // The history drawer for this check's own freshly inserted customer, who
    // by construction has no sales at all — so this does not depend on the
    // database having any pre-existing sales. The real history ViewModel must
    // name the temp customer and end up with zero rows.
    private static async Task<string> CustomersShowHistoryCommandOpensADrawerAsync(IServiceProvider services)
    {
        using var shellScope = services.CreateScope();
        var (window, results, shell, navigation, repoScope, customerRepo, inserted, faultMessage) = await MountRealCustomersPageWithTempRowAsync(services, shellScope);
        try
        {
            if (faultMessage is not null)
                return faultMessage;

            var viewModel = results.ViewModel;
            var customer = viewModel.Rows.First(c => c.Id == inserted.Id);
            if (!viewModel.ShowHistoryCommand.CanExecute(customer))
                return $"{nameof(CustomersViewModel.ShowHistoryCommand)}.CanExecute is false for the temp customer";

            // Same deliberate non-awaiting as in
            // CustomersNewCommandOpensADrawerAsync — this opens a real drawer
            // that only closes in the finally block below.
            var executeTask = viewModel.ShowHistoryCommand.ExecuteAsync(customer);
            if (!await WaitUntilAsync(() => shell.DrawerStack.Count > 0 || executeTask.IsCompleted))
                return $"{nameof(CustomersViewModel.ShowHistoryCommand)} neither opened a drawer nor completed within the wait budget";
            if (executeTask.IsFaulted)
            {
                var baseEx = executeTask.Exception.GetBaseException();
                return $"{nameof(CustomersViewModel.ShowHistoryCommand)} threw {baseEx.GetType().Name}: {baseEx.Message}";
            }

            if (shell.DrawerStack.Count == 0)
                return $"{nameof(CustomersViewModel.ShowHistoryCommand)} ran without throwing, but {nameof(ShellViewModel)}.{nameof(ShellViewModel.DrawerStack)} stayed empty";

            var top = shell.DrawerStack[shell.DrawerStack.Count - 1];
            if (top.ViewModel is not CustomerHistoryViewModel historyVm)
                return $"the top drawer's ViewModel is not a {nameof(CustomerHistoryViewModel)}";
            if (historyVm.CustomerName != inserted.Name)
                return $"the history drawer's {nameof(CustomerHistoryViewModel.CustomerName)} is \"{historyVm.CustomerName}\", not the " +
                    $"temp customer's own \"{inserted.Name}\"";
            if (historyVm.Rows.Count != 0)
                return $"expected zero rows for a brand-new customer, found {historyVm.Rows.Count} — " +
                    "either the temp customer id leaked into someone else's sales, or the query is not actually scoped to it";

            return null;
        }
        finally
        {
            if (inserted is not null)
                await customerRepo.DeleteAsync(inserted.Id);
            repoScope?.Dispose();
            await CloseAllDrawersAsync(shell);
            navigation?.ClearFrame();
            window?.Close();
        }
    }

}
