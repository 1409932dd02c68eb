/*
 * Runs the self-test checks for the start-up licence gate, the activation window, the login page,
 * its PIN keypad and the sidebar entries each permission set sees. Every check returns null on a
 * pass or a message that says what broke. The Add…ChecksAsync methods give the checkAsync callback
 * a check name and a function, and that callback runs it. The UI checks build real windows from
 * the service provider, move them off-screen and drive their controls or view models. Where
 * possible they wait on a condition with a time limit instead of a fixed delay. Windows are closed
 * in finally blocks, so a failing check still cleans up.
 */
using Valdarex.Licensing;
using Valdarex.Licensing.Models;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Shell;
using Valdarex.Ui.Core.Views.License;
using Valdarex.Ui.Core.Views.Login;
using Valdarex.WinUI.Controls;
using Valdarex.WinUI.Navigation;
using Valdarex.WinUI.Services;
using Valdarex.WinUI.Shell;
using Valdarex.WinUI.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics;

namespace Valdarex.WinUI.SelfTest;

public static partial class ShellSelfTest
{
    private static async Task AddStartupGateChecksAsync(Func<string, Func<Task<string?>>, Task> checkAsync, IServiceProvider services)
    {
        // Every licence but a valid one opens the activation window; valid is the
        // only start-up that may reach the login.
        await checkAsync("startup.gate-opens-activation-and-not-the-login-without-a-valid-license", () => Task.FromResult(StartupGateChoosesActivation()));

        // The activation window shows the input and the device's fingerprint, continues
        // once a valid token is given, and Salir runs the exit callback.
        await checkAsync("startup.activation-window-shows-the-form-exits-and-continues-once-activated", () => ActivationWindowAsync(services));
    }

    /// <summary>
    /// Builds the start-up activation window over a fake not-activated licence state and counts its
    /// continue and exit callbacks. A garbage token must raise an error without continuing. The
    /// good token must continue exactly once. Salir must run only when pressed.
    /// </summary>
    private static async Task<string?> ActivationWindowAsync(IServiceProvider services)
    {
        RestoreSessionIfNeeded(services);
        var notActivated = FakeLicenseState.NotActivated();
        var vm = LicenseViewModelOver(services, notActivated);
        // This snapshot is compared on the last line, so the check fails if driving the window
        // changed the device's real licence.
        var realBefore = RealLicenseSnapshot(services);
        // The window's callbacks increment these counters, and the checks below require exact
        // counts, so a duplicate callback fails as surely as a missing one.
        var activated = 0;
        var exits = 0;
        var window = new LicenseActivationWindow(
            vm,
            services.GetRequiredService<WinUiThemeService>(),
            services.GetRequiredService<ILocalizationService>(),
            () => activated++,
            () => exits++);
        // The window is moved far off-screen before Activate, so it still lays out and renders
        // without showing on the user's screen.
        window.AppWindow.Move(new PointInt32(-8000, -8000));
        window.Activate();
        try
        {
            var view = window.LicenseView;
            // Until the view has a XamlRoot and visual children, FindNamedElement would find
            // nothing, and the checks below would fail for the wrong reason.
            if (!await WaitUntilAsync(() => view.XamlRoot is not null && VisualTreeHelper.GetChildrenCount(view) > 0, 2))
                return "the activation window never laid out";
            if (!ReferenceEquals(view.ViewModel, vm))
                return "the window's licence view is not bound to the LicenseViewModel it was given";
            // A non-blank FingerprintHash on the same view model shows that the view's start-up
            // step read the device fingerprint.
            if (!view.IsInitialized || string.IsNullOrWhiteSpace(vm.FingerprintHash))
                return "the window never read the fingerprint";

            var customerRow = FindNamedElement(view, "CustomerExpiresGrid");
            if (customerRow is null || customerRow.Visibility != Visibility.Collapsed)
                return "the start-up window shows the customer/expiry row, which WPF's leaves out";
            var invalidChip = FindNamedElement(view, "InvalidChip");
            if (invalidChip is null || invalidChip.Visibility != Visibility.Visible)
                return "the window does not show the invalid-licence status";

            if (FindNamedElement(view, "LicenseInputBox") is not FormTextBox box)
                return "no token box";
            // Setting the box's Text and then waiting for vm.LicenseInput to match proves the
            // binding before the button is pressed.
            box.Text = "this-is-not-a-licence";
            if (!await WaitUntilAsync(() => vm.LicenseInput == box.Text, 2))
                return "the token box is not bound to the ViewModel";
            // A non-null result from InvokeAsync is passed on unchanged as this check's failure.
            var garbageError = await InvokeAsync(view, "ActivateButton");
            if (garbageError is not null)
                return garbageError;
            if (!await WaitUntilAsync(() => vm.HasActivationError, 2))
                return "a garbage token raised no error in the window";
            // This grace period lets a late continue callback fire before activated is read, so a
            // garbage token that continues asynchronously is still caught.
            await Task.Delay(100);
            if (activated != 0)
                return "a garbage token let start-up continue";

            box.Text = "good-token";
            if (!await WaitUntilAsync(() => vm.LicenseInput == "good-token", 2))
                return "the token box did not take the new text";
            var goodError = await InvokeAsync(view, "ActivateButton");
            if (goodError is not null)
                return goodError;
            if (!await WaitUntilAsync(() => activated > 0, 2))
                return "a valid token did not let start-up continue";
            // After the first continue call, this 150 ms pause gives any second call time to land,
            // so activated must still be exactly 1.
            await Task.Delay(150);
            if (activated != 1)
                return $"start-up was told to continue {activated} times, expected once";
            if (exits != 0)
                return "Salir ran before it was pressed";

            // The exit button is searched from the window's whole content, with the licence view
            // used only when Content is not a FrameworkElement.
            var exitError = await InvokeAsync(window.Content as FrameworkElement ?? view, "ExitButton");
            if (exitError is not null)
                return exitError;
            if (exits != 1)
                return $"Salir ran its callback {exits} times, expected once";

            return RealLicenseSnapshot(services) == realBefore ? null : "the real licence changed";
        }
        finally
        {
            // Closing here runs on every return path, including each early failure above.
            window.Close();
        }
    }

    /// <summary>
    /// Tables the start-up route that StartupRoute picks. Its arguments are the licence state,
    /// whether a session is saved and, going by the failure messages, whether activation happens in
    /// the gate. Routes are step names joined by "&gt;". For example, a not-activated licence with
    /// a saved session must still give "activation" and not "shell".
    /// </summary>
    private static string? StartupGateChoosesActivation()
    {
        var notActivated = FakeLicenseState.NotActivated();
        var activated = new FakeLicenseState(LicenseValidationResult.Ok(new LicenseToken { Customer = "Guard customer" }));

        if (StartupRoute(notActivated, false, false) != "activation")
            return "without a valid licence the start-up opened [" + StartupRoute(notActivated, false, false) + "], expected only the activation window";
        if (StartupRoute(notActivated, true, false) != "activation")
            return "without a valid licence but with a saved session the start-up opened [" + StartupRoute(notActivated, true, false) + "] - a session must not skip the gate";
        // Each of these five failure statuses, built with Fail, must route to the activation
        // window, just like the not-activated default.
        foreach (var invalid in new[] { LicenseStatus.InvalidSignature, LicenseStatus.Expired, LicenseStatus.FingerprintMismatch, LicenseStatus.Tampered, LicenseStatus.NotActivated })
        {
            if (StartupRoute(new FakeLicenseState(LicenseValidationResult.Fail(invalid, "x")), false, false) != "activation")
                return "a " + invalid + " licence did not open the activation window";
        }

        // Activating inside the gate appends the next step: login with no saved session, shell
        // with one.
        if (StartupRoute(notActivated, false, true) != "activation>login")
            return "after activating, a device with no session did not continue to the login";
        if (StartupRoute(notActivated, true, true) != "activation>shell")
            return "after activating, a device with a session did not continue to the shell";

        // With a valid licence the activation step is skipped entirely, and only the session
        // decides between login and shell.
        if (StartupRoute(activated, false, false) != "login")
            return "with a valid licence and no session the start-up opened [" + StartupRoute(activated, false, false) + "], expected the login";
        if (StartupRoute(activated, true, false) != "shell")
            return "with a valid licence and a session the start-up opened [" + StartupRoute(activated, true, false) + "], expected the shell";

        return null;
    }

    private static async Task AddLocationsChecksAsync(Func<string, Func<Task<string?>>, Task> checkAsync, IServiceProvider services)
    {
        await checkAsync("locations.tab-transfers-screen-and-pos-reference-render", () => LocationsRenderAsync(services));
    }

    private static async Task AddLoginChecksAsync(Func<string, Func<Task<string?>>, Task> checkAsync, IServiceProvider services)
    {
        await checkAsync("login.tiles-keep-pin-button-clock-language-and-fit-800-dip-and-return-after-signing-out", () => LoginDesignAsync(services));

        await checkAsync("login.fits-without-scrolling-in-every-state", () => LoginFitsWithoutScrollingAsync(services));

        await checkAsync("login.language-picked-on-the-login-survives-signing-in", () => ProbeLoginLanguageAsync(services));

        await checkAsync("login.language-picked-on-the-login-survives-the-page-rebuild-and-sign-in", () => RunLoginPageRebuildRoundTripAsync(services));

        // The PIN checks run after the four login checks above, as one group.
        await AddLoginPinChecksAsync(checkAsync, services);
    }

    private static string AutomationProperties_Id(this DependencyObject element) =>
        AutomationProperties.GetAutomationId(element);

    private static async Task AddLoginPinChecksAsync(Func<string, Func<Task<string?>>, Task> checkAsync, IServiceProvider services)
    {
        // Both PIN scenarios go through LoginPinToggleAsync, which hands each scenario the page,
        // its LoginViewModel and the localization service.
        await checkAsync("login.wrong-pin-says-how-many-tries-are-left", () => LoginPinToggleAsync(services, WrongPinSaysHowManyTriesAreLeftAsync));

        await checkAsync("login.locked-pin-closes-the-keypad-and-asks-for-the-password", () => LoginPinToggleAsync(services, LockedPinClosesTheKeypadAsync));
    }

    /// <summary>
    /// Enters four digits through PinDigitCommand, the same command the keypad uses. The 120 ms
    /// pause lets the page update before the callers read the shown text.
    /// </summary>
    private static async Task WrongPinAsync(LoginViewModel vm)
    {
        foreach (var digit in "0852")
            await vm.PinDigitCommand.ExecuteAsync(digit.ToString());
        await Task.Delay(120);
    }

    /// <summary>
    /// A TextBlock counts only if its text matches exactly, it has a nonzero size, and
    /// EffectivelyVisible reports it visible within the page. Text that is present but hidden or
    /// collapsed does not pass.
    /// </summary>
    private static bool ShowsText(LoginPage page, string text) =>
        FindAllDescendants<TextBlock>(page).Any(t => t.Text == text && t.ActualHeight > 0d && t.ActualWidth > 0d && EffectivelyVisible(t, page));

    /// <summary>
    /// The expected count of tries left drops by one per wrong entry: 4 after the first, 3 after
    /// the second and 2 after the third. The fourth must show the last-try message instead of a
    /// count.
    /// </summary>
    private static async Task<string?> WrongPinSaysHowManyTriesAreLeftAsync(LoginPage page, LoginViewModel vm, ILocalizationService loc)
    {
        // Single throws unless exactly one account has the probe's name, so a missing or
        // duplicated probe user stops the check with an exception.
        vm.SelectAccountCommand.Execute(vm.Accounts.Single(a => a.Name == LoginProbeWithPin));
        await Task.Delay(200);
        if (!vm.ShowPinPad)
            return "picking the probe user did not open the keypad";

        await WrongPinAsync(vm);
        if (!ShowsText(page, PinTriesLeftText(4, loc)))
            return $"after one wrong PIN the page does not show \"{PinTriesLeftText(4, loc)}\" (PinError is \"{vm.PinError}\")";
        await WrongPinAsync(vm);
        if (!ShowsText(page, PinTriesLeftText(3, loc)))
            return "after two wrong PINs the page does not show \"" + PinTriesLeftText(3, loc) + "\"";
        await WrongPinAsync(vm);
        if (!ShowsText(page, PinTriesLeftText(2, loc)))
            return "after three wrong PINs the page does not show \"" + PinTriesLeftText(2, loc) + "\"";
        await WrongPinAsync(vm);
        if (!ShowsText(page, loc.Get("Str_Pin_WrongLastTry")))
            return "after four wrong PINs the page does not show \"" + loc.Get("Str_Pin_WrongLastTry") + "\"";
        return null;
    }

    /// <summary>
    /// After five wrong entries, the keypad must close and the password box must show with a real
    /// height. Usar PIN must be hidden and the locked message shown. StartPin must not reopen the
    /// keypad, and further digits must not deselect the account.
    /// </summary>
    private static async Task<string?> LockedPinClosesTheKeypadAsync(LoginPage page, LoginViewModel vm, ILocalizationService loc)
    {
        vm.SelectAccountCommand.Execute(vm.Accounts.Single(a => a.Name == LoginProbeWithPin));
        await Task.Delay(200);
        // The first key is captured while the keypad is open, and its visibility is checked again
        // after the lock.
        var firstKey = FindNamedElement(page, "PinFirstKey");
        if (firstKey is null || !EffectivelyVisible(firstKey, page))
            return "picking the probe user did not open the keypad";

        for (var attempt = 0; attempt < 5; attempt++)
            await WrongPinAsync(vm);
        await Task.Delay(200);
        if (EffectivelyVisible(firstKey, page))
            return "the keypad stays open after the fifth wrong PIN";

        var passwordBox = FindNamedElement(page, "TilePasswordBox");
        if (passwordBox is null || !EffectivelyVisible(passwordBox, page) || passwordBox.ActualHeight <= 0d)
            return "the password field is not on screen after the PIN locked";
        var pinButton = FindNamedElement(page, "PinButton");
        if (pinButton is null)
            return "the page has no PinButton";
        if (EffectivelyVisible(pinButton, page))
            return "\"Usar PIN\" is offered while the PIN is locked";
        if (!ShowsText(page, loc.Get("Str_Pin_Locked")))
            return "the page does not say \"" + loc.Get("Str_Pin_Locked") + "\" after the lock";

        // This is the same command the PIN button would run, so the lock must be enforced in the
        // view model and not only by hiding the button.
        vm.StartPinCommand.Execute(null);
        await Task.Delay(100);
        if (vm.ShowPinPad)
            return "StartPin reopened the keypad on a locked PIN";

        // Digits sent straight to the command after the lock must leave SelectedAccount set.
        foreach (var digit in "2580")
            await vm.PinDigitCommand.ExecuteAsync(digit.ToString());
        if (vm.SelectedAccount is null)
            return "the account was deselected";
        return null;
    }

    private static async Task AddNavCashierChecksAsync(Func<string, Func<Task<string?>>, Task> checkAsync, IServiceProvider services)
    {
        // The cashier keeps Punto de Venta and Ventas but sees no expenses, catalogue,
        // nomenclators or customers entries.
        await checkAsync("nav.cashier-sees-neither-expenses-catalog-nomenclators-nor-customers", () => WithPermissionsAsync(services, CashierKeys, () => CashierSidebarAsync(services)));

        // Gastos has no menu entry even for an admin with the permission; the command
        // that opens it survives.
        await checkAsync("shell.expenses-hidden-from-menu", () => WithPermissionsAsync(services, AdminKeys, () => ExpensesHiddenFromMenuAsync(services)));

        // The manager reaches the customers from an entry of its own, and Nomencladores
        // has no Clientes tab.
        await checkAsync("nav.manager-reaches-customers-from-its-own-entry", () => WithPermissionsAsync(services, ManagerKeys, () => ManagerCustomersEntryAsync(services)));
    }

    /// <summary>
    /// Returns the Tag of each visible NavigationViewItem in MenuItems. The string cast throws if
    /// an item's Tag is some other type.
    /// </summary>
    private static IEnumerable<string?> VisibleEntries(ShellWindow window) =>
        FindDescendant<NavigationView>(window.Content).MenuItems.OfType<NavigationViewItem>()
            .Where(i => i.Visibility == Visibility.Visible).Select(i => (string)i.Tag);

    /// <summary>
    /// The cashier's visible entries must include pos and reports and none of the five hidden tags.
    /// The failure message lists every visible entry to help diagnosis.
    /// </summary>
    private static async Task<string?> CashierSidebarAsync(IServiceProvider services)
    {
        // Each shell check opens its window in a fresh scope. CloseShellWindow runs in finally
        // before the using disposes that scope.
        using var shellScope = services.CreateScope();
        (ShellWindow window, ShellViewModel shell, WinUiNavigationService navigation, var openError) = await OpenShellWindowAsync(services, shellScope);
        try
        {
            // The open error is checked inside try, so the finally still runs CloseShellWindow on
            // what OpenShellWindowAsync returned.
            if (openError is not null)
                return openError;
            var entries = VisibleEntries(window).ToList();
            if (!entries.Contains("pos") || !entries.Contains("reports"))
                return $"the cashier lost Punto de Venta or Ventas (entries: {string.Join(", ", entries)})";
            foreach (var hidden in new[] { "expenses", "products", "nomenclators", "customers", "reports-hub" })
                if (entries.Contains(hidden))
                    return $"the cashier still sees the \"{hidden}\" entry (entries: {string.Join(", ", entries)})";
            return null;
        }
        finally
        {
            CloseShellWindow(window, shell, navigation);
        }
    }

    /// <summary>
    /// The manager's customers entry must open a CustomersPage with a ViewModel. Nomenclators must
    /// still open, and its page must have no element named CustomersTab.
    /// </summary>
    private static async Task<string?> ManagerCustomersEntryAsync(IServiceProvider services)
    {
        using var shellScope = services.CreateScope();
        (ShellWindow window, ShellViewModel shell, WinUiNavigationService navigation, var openError) = await OpenShellWindowAsync(services, shellScope);
        try
        {
            if (openError is not null)
                return openError;
            var nav = FindDescendant<NavigationView>(window.Content);
            var customers = nav.MenuItems.OfType<NavigationViewItem>().FirstOrDefault(i => i.Tag as string == "customers");
            if (customers is null || customers.Visibility != Visibility.Visible)
                return "the manager has no visible \"customers\" entry";
            // Selecting the item from code is expected to navigate. The wait below then proves the
            // page actually arrived, instead of trusting the selection alone.
            nav.SelectedItem = customers;
            if (await WaitForDescendantAsync<CustomersPage>(window.Content) is not { ViewModel: not null })
                return "the \"customers\" entry did not open a CustomersPage with its ViewModel";

            // ...and the Nomencladores entry still opens, with no Clientes tab left in it.
            var nomen = nav.MenuItems.OfType<NavigationViewItem>().FirstOrDefault(i => i.Tag as string == "nomenclators");
            if (nomen is null || nomen.Visibility != Visibility.Visible)
                return "the manager lost Nomencladores";
            nav.SelectedItem = nomen;
            if (await WaitForDescendantAsync<NomencladoresPage>(window.Content) is not { } nomenPage)
                return "the \"nomenclators\" entry did not open the Nomencladores page";
            // FindName searches the page's own namescope, so a CustomersTab declared anywhere in
            // the page's XAML fails the check.
            if (((FrameworkElement)nomenPage).FindName("CustomersTab") is not null)
                return "Nomencladores still has a Clientes tab";
            return null;
        }
        finally
        {
            CloseShellWindow(window, shell, navigation);
        }
    }

    /// <summary>
    /// Separates a hidden menu entry from a lost permission. The admin must keep CanExpenses and
    /// the command that opens Gastos, while no visible entry carries the expenses tag.
    /// </summary>
    private static async Task<string?> ExpensesHiddenFromMenuAsync(IServiceProvider services)
    {
        using var shellScope = services.CreateScope();
        (ShellWindow window, ShellViewModel shell, WinUiNavigationService navigation, var openError) = await OpenShellWindowAsync(services, shellScope);
        try
        {
            if (openError is not null)
                return openError;
            if (!shell.CanExpenses)
                return "the Administrator lost the permission to Gastos (the entry is hidden, the permission is not)";
            var entries = VisibleEntries(window).ToList();
            if (entries.Contains("expenses"))
                return $"the menu still shows Gastos (entries: {string.Join(", ", entries)})";
            if (shell.NavigateToExpensesCommand is null)
                return "the command that opens Gastos was removed";
            return null;
        }
        finally
        {
            CloseShellWindow(window, shell, navigation);
        }
    }
}
