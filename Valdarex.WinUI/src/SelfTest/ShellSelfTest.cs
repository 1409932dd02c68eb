/*
 * Drives real shell windows, settings and products pages and the shell's drawer stack, then
 * reports each check as a failure string or null. Each Add…ChecksAsync method hands a check name
 * and a lambda to checkAsync and awaits it, so the checks run strictly one after another. A
 * typical check opens a window or page, works the real controls, waits on a condition with
 * WaitUntilAsync, and tears everything down in a finally block. The teardown leaves the drawer
 * stack empty and the window closed, because checks share the service provider and the drawer
 * host's current shell.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Valdarex.Ui.Core.Infrastructure;
using Valdarex.Ui.Core.Infrastructure.Instances;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Services.Branding;
using Valdarex.Ui.Core.Shell;
using Valdarex.Ui.Core.Views.Account;
using Valdarex.Ui.Core.Views.AuditLog;
using Valdarex.Ui.Core.Views.Settings;
using Valdarex.WinUI.Controls;
using Valdarex.WinUI.Navigation;
using Valdarex.WinUI.Services;
using Valdarex.WinUI.Services.Camera;
using Valdarex.WinUI.Shell;
using Valdarex.WinUI.Views;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics.Imaging;
using Application = Microsoft.UI.Xaml.Application;

namespace Valdarex.WinUI.SelfTest;

/// <summary>
/// Walks the mounted shell and exercises it the way a person does - clicking,
/// resizing, closing and opening drawers - then compares what is on screen with
/// what the shell view model says should be there.
/// </summary>
/// <remarks>
/// Reached through <c>--self-test</c>.
/// </remarks>
public static partial class ShellSelfTest
{
    public const string Switch = "--self-test";
    public const string ReportFileName = "selftest-report.txt";

    public const string ProgressFileName = "selftest-progress.txt";

    private const double ReducedDrawerWidth = 340;

    private const int RecursionBound = 12;

    /// <summary>
    /// Each of these constants is a check identifier with an area-dot-description shape, the same
    /// as the names passed to checkAsync below.
    /// </summary>
    private const string DrawerOverlayModes = "responsive.drawer-floats-over-the-page-when-it-would-squeeze-it-unusable";

    private const string DrawerOverlayInline = "responsive.drawer-stays-inline-when-the-page-keeps-room";

    /// <summary>
    /// A tap on the visible share of the page closes the one drawer on top
    /// of it and leaves the page's own view.
    /// </summary>
    private const string DrawerOverlayScrimTap = "responsive.drawer-scrim-tap-closes-only-the-drawer-on-top";

    private const string DrawerOverlayKeepsView = "responsive.drawer-keeps-its-view-when-the-mode-changes";

    private const string DrawerOverlayCheckout = "responsive.checkout-drawer-keeps-summary-and-footer-when-floating";

    /// <summary>
    /// The login probe with a PIN behind it.
    /// </summary>
    private const string LoginProbeWithPin = "Selftest Ana";

    /// <summary>
    /// The PIN-less control account.
    /// </summary>
    private const string LoginProbeNoPin = "Selftest Beto";
    private const string RecoveryProbeName = "Selftest Rita";

    /// <summary>
    /// The .test top-level domain is reserved for testing, so this address can never reach a real
    /// mailbox.
    /// </summary>
    private const string RecoveryProbeEmail = "selftest-rita@x.test";

    /// <summary>
    /// How far a switch's label may trail its panel.
    /// </summary>
    private const double SwitchLabelMaxGap = 12d;

    /// <summary>
    /// How far a ToggleSwitch may sit from its label's vertical centre.
    /// </summary>
    private const double ToggleCentreTolerance = 4d;

    /// <summary>
    /// Registers the Account-drawer checks.
    /// </summary>
    private static async Task AddAccountDrawerChecksAsync(
        Func<string, Func<Task<string?>>, Task> checkAsync,
        IServiceProvider services)
    {
        // Each call is awaited, including its window teardown, before the next one starts, so two
        // checks never have a shell open at the same time.
        await checkAsync("account.change-password-opens-after-the-shell-scope-is-gone",
            () => ChangePasswordOpensAfterShellScopeIsGoneAsync(services));
        await checkAsync("account.menu-entry-is-my-account-and-opens-language-password-pin",
            () => MyAccountEntryOpensLanguagePasswordPinAsync(services));
        await checkAsync("account.pin-section-has-its-own-current-password",
            () => PinSectionHasItsOwnCurrentPasswordAsync(services));
    }

    /// <summary>
    /// The PIN section carries its own current-password box instead of
    /// sharing the password section's <c>CurrentPassword</c>: the box feeds
    /// <c>PinCurrentPassword</c> and sits between the password section and
    /// the new-PIN box.
    /// </summary>
    private static async Task<string?> PinSectionHasItsOwnCurrentPasswordAsync(
        IServiceProvider services)
    {
        // The whole body runs inside WithPermissionsAsync with CashierKeys. The string the lambda
        // returns becomes the check's result.
        return await WithPermissionsAsync<string?>(services, CashierKeys, async () =>
        {
            // The scope is disposed at the end of the lambda, which is after the finally block
            // below has closed the window.
            using var shellScope = services.CreateScope();
            ShellViewModel shell;

            // The window and navigation are unpacked before the try because the finally block
            // needs them even when OpenShellWindowAsync also reports a failure.
            var opened = await OpenShellWindowAsync(services, shellScope);
            var window = opened.Item1;
            shell = opened.Item2;
            var navigation = opened.Item3;
            var failure = opened.Item4;

            try
            {
                if (failure != null)
                {
                    return failure;
                }

                // The first MenuFlyoutItem is taken as the account entry. If the menu holds none,
                // First throws, and that exception leaves the check instead of producing a
                // message.
                var accountEntry = window.AccountMenu.Items.OfType<MenuFlyoutItem>().First();
                accountEntry.Command!.Execute(null);

                // Opening a drawer is asynchronous, so the stack is polled rather than read
                // straight after Execute.
                if (!await WaitUntilAsync(() => shell.DrawerStack.Count > 0, 2))
                {
                    return "Mi cuenta never opened a drawer";
                }

                // New drawers are appended, so the last index holds the drawer that was just
                // pushed.
                var drawer = shell.DrawerStack[shell.DrawerStack.Count - 1];
                if (drawer.ViewModel is not AccountViewModel account)
                {
                    return "the drawer is not the account drawer";
                }
                // FindNamedElement searches from a DependencyObject, so a view that is not a XAML
                // object cannot be inspected at all.
                if (drawer.View is not UIElement transplant)
                {
                    return "the drawer view is not a XAML object";
                }

                if (FindNamedElement(transplant, "PinPasswordBox")
                    is not PasswordBox pinBox)
                {
                    return "the PIN section has no PinPasswordBox";
                }
                if (FindNamedElement(transplant, "ConfirmPasswordBox") is not FrameworkElement confirmBox)
                {
                    return "no ConfirmPasswordBox";
                }
                if (FindNamedElement(transplant, "NewPinBox") is not FrameworkElement newPinBox)
                {
                    return "no NewPinBox";
                }

                // The pause gives layout time to run, so the positions are arranged positions.
                // Measured too early, the tops could all still be equal and the strict ordering
                // below would fail.
                await Task.Delay(200);
                // Each box's origin is mapped into the drawer view's coordinates, so boxes at
                // different nesting depths become comparable. Example: tops of 120, 260 and 340
                // pass. Tops of 260, 120 and 340 fail because the PIN box sits above the confirm
                // box.
                double boxTop(FrameworkElement sit) =>
                    sit.TransformToVisual(transplant).TransformPoint(default).Y;
                if (!(boxTop(confirmBox) < boxTop(pinBox) && boxTop(pinBox) < boxTop(newPinBox)))
                {
                    return "the PIN's current-password box is not between the password "
                         + "section and the new-PIN box";
                }

                // Setting Password stands in for typing. The very next line reads the view model,
                // so the value must reach it synchronously.
                pinBox.Password = "typed-in-pin-section";
                if (account.PinCurrentPassword != "typed-in-pin-section")
                {
                    return "the PIN box does not feed PinCurrentPassword";
                }
                // Only a length of 0 passes, so any text at all in CurrentPassword counts as
                // leaked input.
                if (account.CurrentPassword.Length != 0)
                {
                    return "the PIN box leaked into the password section's CurrentPassword";
                }

                // Leave the shell the way the other drawer checks do.
                pinBox.Password = string.Empty;
                shell.CloseDrawerCommand.Execute(null);

                return null;
            }
            finally
            {
                // This runs on every return path, including the early failure return, so no shell
                // window outlives the check.
                CloseShellWindow(window, shell, navigation);
            }
        });
    }

    private static async Task<string?> MyAccountEntryOpensLanguagePasswordPinAsync(
        IServiceProvider services)
    {
        return await WithPermissionsAsync<string?>(services, CashierKeys, async () =>
        {
            using var shellScope = services.CreateScope();
            ShellViewModel shell;

            var opened = await OpenShellWindowAsync(services, shellScope);
            var window = opened.Item1;
            shell = opened.Item2;
            var navigation = opened.Item3;
            var failure = opened.Item4;

            try
            {
                if (failure != null)
                {
                    return failure;
                }

                var accountEntry = window.AccountMenu.Items.OfType<MenuFlyoutItem>().First();
                if (!accountEntry.IsEnabled)
                {
                    return "\"my account\" (" + accountEntry.MinWidth
                        + "px wide) was disabled with every permission present";
                }
                if (!ReferenceEquals(accountEntry.Command, shell.OpenAccountCommand))
                {
                    return "the first entry of the account menu is not \"my account\"";
                }

                // The entry's own command, as a click runs it: the drawer opens asynchronously.
                accountEntry.Command.Execute(null);
                if (!await WaitUntilAsync(() => shell.DrawerStack.Count > 0, 2))
                {
                    return "\"my account\" never opened a drawer";
                }
                var drawer = shell.DrawerStack[shell.DrawerStack.Count - 1];
                if (drawer.ViewModel is not AccountViewModel account || drawer.View is not FrameworkElement view)
                {
                    return "\"my account\" opened another drawer than the account one";
                }

                // Language, password and PIN: the picker lists the view model's languages, and each section has its
                // boxes.
                if (!FindAllDescendants<ComboBox>(view).Any(c => ReferenceEquals(c.ItemsSource, account.Languages)))
                {
                    return "the account drawer has no language picker";
                }
                foreach (var box in new[] { "CurrentPasswordBox", "NewPasswordBox", "ConfirmPasswordBox", "PinPasswordBox", "NewPinBox" })
                {
                    if (FindNamedElement(view, box) is null)
                    {
                        return "the account drawer has no " + box;
                    }
                }

                // Leave the drawer stack the way every other drawer check does.
                shell.CloseDrawerCommand.Execute(null);

                return null;
            }
            finally
            {
                CloseShellWindow(window, shell, navigation);
            }
        });
    }

    /// <summary>
    /// Opens the account drawer from a shell whose scope is already gone, and
    /// checks the whole way through that nothing throws and the drawer actually
    /// opens and closes again.
    /// </summary>
    private static async Task<string?> ChangePasswordOpensAfterShellScopeIsGoneAsync(
        IServiceProvider services)
    {
        RestoreSessionIfNeeded(services);

        ShellViewModel shell;
        // The scope is disposed as soon as the shell is resolved. Every later call therefore goes
        // through a shell whose scoped dependencies are already disposed, which is the situation
        // this check reproduces.
        using (var scope = services.CreateScope())
        {
            shell = scope.ServiceProvider.GetRequiredService<ShellViewModel>();
        }
        // The drawer host is given this shell, so drawers opened by the command land on
        // shell.DrawerStack.
        services.GetRequiredService<IDrawerHost>().SetShell(shell);

        // There are two rounds so that reopening after a close is proven to work too, still on the
        // same disposed scope.
        for (var attempt = 1; attempt <= 2; attempt++)
        {
            // The task is kept rather than awaited because it stays pending for as long as the
            // drawer is open.
            var opening = shell.OpenAccountCommand.ExecuteAsync(null);

            // Completion also ends the wait. A fault thrown before any drawer appears is then
            // reported below as an exception rather than as a timeout.
            if (!await WaitUntilAsync(
                    () => shell.DrawerStack.Count > 0 || opening.IsCompleted, 2))
            {
                return $"attempt {attempt}: the account drawer never opened";
            }

            if (opening.IsFaulted)
            {
                return $"attempt {attempt}: ChangePassword threw: "
                    + opening.Exception?.GetBaseException().Message;
            }

            if (shell.DrawerStack.Count == 0
                || shell.DrawerStack[shell.DrawerStack.Count - 1].ViewModel is not AccountViewModel)
            {
                return $"attempt {attempt}: the top drawer is not the account drawer";
            }

            // Because the command's task stays pending while a drawer is open,
            // the close has to come first or the await below would never see
            // it finish.
            shell.CloseDrawerCommand.Execute(null);

            // Task.WhenAny never rethrows the faulted task and gives up after two seconds, so the
            // status test below decides the outcome.
            await Task.WhenAny(opening, Task.Delay(TimeSpan.FromSeconds(2)));
            // IsCompletedSuccessfully is false for faulted, cancelled and still-running tasks
            // alike. The Status in the message tells these apart.
            if (!opening.IsCompletedSuccessfully)
            {
                return $"attempt {attempt}: ChangePassword did not finish cleanly after "
                    + "closing the drawer (" + opening.Status + ")";
            }
            if (shell.DrawerStack.Count != 0)
            {
                return $"attempt {attempt}: the drawer stayed on the stack after closing";
            }
        }

        return null;
    }

    /// <summary>
    /// The audit-log checks. They mount the real Auditoria tab of the settings page.
    /// </summary>
    private static async Task AddAuditLogChecksAsync(
        Func<string, Func<Task<string?>>, Task> checkAsync,
        IServiceProvider services)
    {
        await checkAsync("audit.settings-tab-shows-real-rows",
            () => AuditLogTabShowsRealRowsAsync(services));
        await checkAsync("audit.detail-button-opens-the-detail-drawer",
            () => AuditDetailButtonOpensTheDetailDrawerAsync(services));
    }

    /// <summary>
    /// Opens a real <see cref="SettingsPage"/> and makes its Auditoria tab show, then
    /// checks that the <see cref="AuditLogContent"/> actually reached the visual
    /// tree bound to the page's own <see cref="SettingsViewModel.AuditLogViewModel"/>
    /// and has rows in it to show.
    /// </summary>
    private static async Task<(Window Window, SettingsPage Page, AuditLogContent? Content, WinUiNavigationService Navigation, string? Failure)> MountRealAuditLogTabAsync(
        IServiceProvider services)
    {
        var settings = await MountRealSettingsPageAsync(services);
        var window = settings.Item1;
        var page = settings.Item2;
        var navigation = settings.Item3;
        var failure = settings.Item4;
        if (failure != null)
        {
            return (window, page, null, navigation, failure);
        }

        // ClickTab uses the same convention as the checks: it returns null when it succeeds and a
        // failure message when it does not.
        var tabFailure = ClickTab(page, "AuditTab");
        if (tabFailure != null)
        {
            return (window, page, null, navigation, tabFailure);
        }

        // The view model is taken from the page itself, so the ReferenceEquals test below proves
        // the hosted control is bound to this very instance.
        var vm = page.ViewModel.AuditLogViewModel;
        // Rows load asynchronously after the tab shows, so the count is polled instead of read
        // once.
        if (!await WaitUntilAsync(() => vm.Rows.Count > 0, 2))
        {
            return (window, page, null, navigation,
                "Auditoria never loaded a row for this check to act on - either the query "
                + "returned nothing against the real database, or the tab never called "
                + "InitializeAsync");
        }

        if (FindNamedElement(page, "AuditContent") is not AuditLogContent content)
        {
            return (window, page, null, navigation, "the Auditoria tab hosts no AuditLogContent");
        }
        if (!ReferenceEquals(content.ViewModel, vm))
        {
            return (window, page, content, navigation,
                "the hosted AuditLogContent is not bound to SettingsViewModel.AuditLogViewModel");
        }

        return (window, page, content, navigation, null);
    }

    private static async Task<string?> AuditLogTabShowsRealRowsAsync(IServiceProvider services)
    {
        var mounted = await MountRealAuditLogTabAsync(services);
        var window = mounted.Window;
        var page = mounted.Page;
        // The null-forgiving operator is used here because Content is only null when Failure is
        // set, and Failure is checked before content is touched.
        var content = mounted.Content!;
        var navigation = mounted.Navigation;

        try
        {
            if (mounted.Failure != null)
            {
                return mounted.Failure;
            }

            // Rows reach the ViewModel before the ListView materializes them,
            // so wait for the first detail button to be reachable instead of
            // the collection.
            if (!await WaitUntilAsync(() => FindNamedElement(content, "DetailButton") is Button, 2))
            {
                return "the tab has rows in its ViewModel but painted none - no Detalle "
                    + "button was ever realized";
            }

            // With the Auditoria tab open the page must show only its own section.
            var visible = VisibleSettingsSections(page);
            // SequenceEqual passes only for exactly one entry equal to AuditSection. An extra
            // visible section, a missing one or a repeated one all produce the failure message.
            return visible.SequenceEqual(new[] { "AuditSection" })
                ? null
                : "with the Auditoria tab open the visible sections are ["
                  + string.Join(", ", visible) + "]";
        }
        finally
        {
            CloseSettingsPage(window, navigation);
        }
    }

    /// <summary>
    /// The drawer wiring for one audit row: clicking the real
    /// <c>DetailButton</c> must push the detail drawer onto the shell, showing
    /// the row it was clicked for.
    /// </summary>
    private static async Task<string?> AuditDetailButtonOpensTheDetailDrawerAsync(
        IServiceProvider services)
    {
        RestoreSessionIfNeeded(services);

        using var shellScope = services.CreateScope();
        var shell = shellScope.ServiceProvider.GetRequiredService<ShellViewModel>();
        // The drawer host must point at this shell before the click, or the detail drawer would
        // not be pushed onto the stack the wait watches.
        services.GetRequiredService<IDrawerHost>().SetShell(shell);

        // Faults raised on the UI thread by the click do not reach this method's stack, so the
        // application-wide handler records them instead. The ??= keeps the first fault when
        // several arrive.
        Exception? escaped = null;
        void captureFaults(object? sender, Microsoft.UI.Xaml.UnhandledExceptionEventArgs args)
        {
            escaped ??= args.Exception;
        }
        // The handler is attached before the page is mounted, so faults raised while mounting are
        // recorded as well.
        Application.Current.UnhandledException += captureFaults;

        var mounted = await MountRealAuditLogTabAsync(services);
        var window = mounted.Window;
        var content = mounted.Content!;
        var navigation = mounted.Navigation;

        try
        {
            if (mounted.Failure != null)
            {
                return mounted.Failure;
            }

            if (!await WaitUntilAsync(() => FindNamedElement(content, "DetailButton") is Button, 2))
            {
                return "no descendant named \"DetailButton\" was found once "
                    + "Auditoria had rows to render";
            }

            // The button is looked up again because the wait's lambda only tested its type and
            // kept nothing.
            var detailButton = (Button)FindNamedElement(content, "DetailButton");
            if (detailButton.Command == null)
            {
                return "DetailButton.Command is null on the mounted control - "
                    + "Table_RowElementPrepared never wired "
                    + "it, the same shape of gap Products' pencil button had before its "
                    + "own fix";
            }
            // A non-null command is not enough. A command from another AuditLogViewModel instance
            // would act on a different row list, so reference equality is required.
            if (!ReferenceEquals(detailButton.Command, content.ViewModel.ShowDetailCommand))
            {
                return "DetailButton.Command is set, but it is not the same instance as "
                    + $"{nameof(AuditLogViewModel)}.{nameof(AuditLogViewModel.ShowDetailCommand)}";
            }

            // This row's Summary and CreatedAt are what the opened drawer must show further down.
            var row = content.ViewModel.Rows[0];

            // Click the real control the way UI Automation clicks it.
            var provider = FrameworkElementAutomationPeer
                .CreatePeerForElement(detailButton)
                .GetPattern(PatternInterface.Invoke) as IInvokeProvider;
            if (provider == null)
            {
                return "DetailButton exposes no Invoke pattern, so it cannot be clicked "
                    + "the way UI Automation clicks it";
            }
            provider.Invoke();

            // The wait ends on either outcome, so a fault is reported as the exception itself
            // rather than as an expired wait.
            if (!await WaitUntilAsync(
                    () => shell.DrawerStack.Any(entry => entry.ViewModel is AuditLogDetailDialogViewModel)
                          || escaped != null,
                    2))
            {
                return "invoking DetailButton neither opened a drawer nor faulted within "
                    + "the wait budget";
            }
            if (escaped != null)
            {
                return "invoking DetailButton threw " + escaped;
            }

            // The drawer is found with First and not taken from the top of the stack, which
            // matches the condition the wait above used.
            var drawer = shell.DrawerStack.First(entry => entry.ViewModel is AuditLogDetailDialogViewModel);

            if (drawer.View is not AuditLogDetailDialogView)
            {
                return "the detail drawer's view is not an "
                    + nameof(AuditLogDetailDialogView);
            }
            var detail = (AuditLogDetailDialogViewModel)drawer.ViewModel;
            // Summary is compared ordinally, character for character, and CreatedAt must match as
            // well. Two rows with the same summary therefore cannot pass for each other.
            if (!string.Equals(detail.Summary, row.Summary, StringComparison.Ordinal)
                || detail.CreatedAt != row.CreatedAt)
            {
                return $"the drawer shows \"{detail.Summary}\" but the row that was "
                    + $"clicked says \"{row.Summary}\"";
            }
        }
        finally
        {
            Application.Current.UnhandledException -= captureFaults;

            // A detail drawer left open would otherwise survive into whatever
            // check ran next.
            await CloseDrawersAsync(shell);
            CloseSettingsPage(window, navigation);
        }

        return null;
    }

    private static async Task AddBusinessIconChecksAsync(
        Func<string, Func<Task<string?>>, Task> checkAsync,
        IServiceProvider services)
    {
        // This check is registered ahead of the round trip below, which writes files into
        // BrandingDirectory.
        await checkAsync("branding.the-branding-folder-is-the-sandbox-not-the-real-one",
            BrandingFolderIsTheSandboxAsync);
        await checkAsync("branding.set-writes-a-seven-entry-ico-and-settings-shows-preview-and-reset-clear-removes-them",
            () => BusinessIconRoundTripAsync(services));
    }

    private static Task<string?> BrandingFolderIsTheSandboxAsync()
    {
        // The real branding folder is rebuilt here and compared with the configured one after
        // GetFullPath. Trailing backslashes are trimmed and case is ignored, so a path with a
        // trailing separator and different letter case still counts as the same folder. A match is
        // the failure; any other folder passes.
        var realBranding = Path.Combine(InstanceLocation.RealDirectory, "branding");
        return Task.FromResult<string?>(
            string.Equals(
                Path.GetFullPath(InstanceLocation.BrandingDirectory).TrimEnd('\\'),
                realBranding.TrimEnd('\\'),
                StringComparison.OrdinalIgnoreCase)
                ? "InstanceLocation.BrandingDirectory is the REAL folder - a business-icon guard would overwrite the user's icon"
                : null);
    }

    private static async Task<string?> BusinessIconRoundTripAsync(IServiceProvider services)
    {
        var mounted = await MountRealSettingsPageAsync(services);
        var window = mounted.Item1;
        var page = mounted.Item2;
        var navigation = mounted.Item3;
        var failure = mounted.Item4;

        try
        {
            if (failure != null)
            {
                return failure;
            }

            var vm = page.ViewModel;
            var reset = FindNamedElement(page, "ResetBusinessIconButton");
            if (reset == null)
            {
                return "the General tab has no button named ResetBusinessIconButton";
            }
            var preview = FindNamedElement(page, "BusinessIconPreviewImage");
            if (preview == null)
            {
                return "the General tab has no image named BusinessIconPreviewImage";
            }
            // The visibility tests below only mean something if they start from the unset state.
            if (vm.HasCustomBusinessIcon)
            {
                return "the isolated database already has a business icon, so the guard cannot tell set from unset";
            }
            if (reset.Visibility != Visibility.Collapsed || preview.Visibility != Visibility.Collapsed)
            {
                return "with no business icon the custom preview and the reset button must be hidden";
            }

            using var scope = services.CreateScope();
            var icons = scope.ServiceProvider.GetRequiredService<BusinessIconService>();

            // The picture is 300 by 200, so the source image handed to the service is not square.
            var png = await MakePictureAsync(300, 200, BitmapEncoder.PngEncoderId, null);
            if (!await icons.SetFromFileAsync(new MemoryStream(png), CancellationToken.None))
            {
                return "SetFromFileAsync refused a perfectly good PNG";
            }

            var ico = icons.IconFilePath;
            if (!File.Exists(ico))
            {
                return "no .ico was written at " + ico;
            }
            // The prefix test runs on the full path of the written file, so relative segments
            // cannot hide where the file really landed.
            if (!Path.GetFullPath(ico).StartsWith(
                    Path.GetFullPath(InstanceLocation.BrandingDirectory), StringComparison.OrdinalIgnoreCase))
            {
                return "the .ico was written outside the branding folder";
            }

            // An ICO file starts with a six-byte header of three little-endian ushorts: reserved,
            // type and image count. The count is therefore read at offset 4. Example: header bytes
            // 00 00 01 00 07 00 give a count of 7.
            var entries = BinaryPrimitives.ReadUInt16LittleEndian(
                (await File.ReadAllBytesAsync(ico)).AsSpan(4));
            if (entries != 7)
            {
                return $"the .ico has {entries} entries, expected 7";
            }

            // The reload is what should turn the preview and reset button Visible. The wait that
            // follows gives the bindings time to update.
            await vm.ReloadBusinessIconAsync();
            if (!await WaitUntilAsync(
                    () => reset.Visibility == Visibility.Visible && preview.Visibility == Visibility.Visible, 2))
            {
                return "after setting an icon the Settings view did not show the preview and the reset button";
            }

            // ExecuteAsync is awaited, so the file-existence test below runs only once the clear
            // has finished.
            await vm.ResetBusinessIconCommand.ExecuteAsync(null);
            if (!await WaitUntilAsync(() => reset.Visibility == Visibility.Collapsed, 2))
            {
                return "after clearing the icon the reset button is still visible";
            }
            if (File.Exists(ico))
            {
                return "ClearAsync left the .ico behind";
            }

            return null;
        }
        finally
        {
            CloseSettingsPage(window, navigation);
        }
    }

    private static async Task AddCameraChecksAsync(
        Func<string, Func<Task<string?>>, Task> checkAsync,
        IServiceProvider services)
    {
        await checkAsync("camera.registered-factory-is-real-and-makes-one-scanner-per-call",
            () => CameraFactoryIsRealAsync(services));
        await checkAsync("camera.encoder-prepares-the-frame-the-scanner-emits",
            () => CameraEncoderPreparesTheEmittedFrameAsync(services));
        await checkAsync("camera.scan-drawer-delivers-the-code-and-releases-the-camera",
            () => CameraScanDrawerDeliversTheCodeAsync(services));
        await checkAsync("camera.without-a-camera-both-drawers-say-so-and-close-cleanly",
            () => CameraWithoutACameraAsync(services));
        await checkAsync("camera.photo-and-scan-reach-the-product-form",
            () => CameraPhotoAndScanReachTheProductFormAsync(services));
        // This check is passed as a method group because it needs no services.
        await checkAsync("camera.the-three-buttons-are-enabled",
            CameraButtonsAreEnabledAsync);
    }

    /// <summary>
    /// A BGRA gradient frame of the given size, the shape a camera hands over.
    /// </summary>
    private static WriteableBitmap MakeCameraFrame(int width = 800, int height = 600)
    {
        // Each pixel takes four bytes in blue, green, red, alpha order, the layout a
        // WriteableBitmap buffer uses. At 800 by 600 that is 1,920,000 bytes.
        var pixels = new byte[width * height * 4];
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                // Rows are laid end to end. Example: x 400, y 300 in an 800-wide frame starts at
                // (300*800+400)*4 = 961,600.
                var offset = (y * width + x) * 4;
                // Blue rises from left to right and green from top to bottom. Integer division
                // keeps each value between 0 and 254; for example, x 400 of 800 gives 400*255/800
                // = 127.
                pixels[offset] = (byte)(x * 255 / width);
                pixels[offset + 1] = (byte)(y * 255 / height);
                // Red is fixed in mid-range and alpha is fully opaque. With alpha at 255,
                // premultiplied and straight alpha produce the same bytes.
                pixels[offset + 2] = 128;
                pixels[offset + 3] = 255;
            }
        }

        var bitmap = new WriteableBitmap(width, height);
        // CopyTo fills the bitmap's own pixel buffer. Invalidate then makes the bitmap redraw with
        // the new pixels.
        pixels.CopyTo(bitmap.PixelBuffer);
        bitmap.Invalidate();
        return bitmap;
    }

    private static WinUiDialogService DialogsWith(IServiceProvider services, FakeScanner scanner)
    {
        // ActivatorUtilities takes the remaining constructor arguments from the provider and uses
        // the given factory for the parameter it fits. The dialog service therefore drives the
        // given scanner rather than one from the registered factory.
        return ActivatorUtilities.CreateInstance<WinUiDialogService>(
            services, new FakeScannerFactory(scanner));
    }

    private static async Task<string?> WithShellAsync(
        IServiceProvider services,
        Func<ShellViewModel, Task<string?>> body)
    {
        RestoreSessionIfNeeded(services);

        using var shellScope = services.CreateScope();
        // MountRealProductsPageAsync returns a five-item tuple. The second item is not needed
        // here.
        var mounted = await MountRealProductsPageAsync(services, shellScope);
        var window = mounted.Item1;
        var shell = mounted.Item3;
        var navigation = mounted.Item4;
        var failure = mounted.Item5;

        try
        {
            if (failure != null)
            {
                return failure;
            }

            return await body(shell);
        }
        finally
        {
            // Drawers are closed from the top until the stack is empty, then the frame is cleared
            // and the window closed. The body therefore never has to clean up after itself,
            // whatever it returns.
            while (shell.DrawerStack.Count > 0)
            {
                shell.CloseDrawerCommand.Execute(null);
            }
            navigation.ClearFrame();
            window.Close();
        }
    }

    private static Task<string?> CameraFactoryIsRealAsync(IServiceProvider services)
    {
        // The factory is resolved from the root provider, so this inspects the registration the
        // application itself uses.
        var factory = services.GetRequiredService<IBarcodeScannerFactory>();
        if (factory is not WinUiBarcodeScannerFactory)
        {
            return Task.FromResult<string?>("IBarcodeScannerFactory resolves to "
                + factory.GetType().Name + ", not the real WinUiBarcodeScannerFactory");
        }

        // Two calls must yield two distinct instances, since the failure message counts one
        // instance as one capture session.
        var first = factory.Create();
        var second = factory.Create();
        if (ReferenceEquals(first, second))
        {
            return Task.FromResult<string?>(
                "the factory handed the same scanner twice; one instance is one capture session");
        }
        // Only the first instance's type is checked. The second one is created solely for the
        // identity comparison above.
        if (first is not WinUiBarcodeScannerService)
        {
            return Task.FromResult<string?>("the factory made a "
                + first.GetType().Name + ", not the real WinUiBarcodeScannerService");
        }

        return Task.FromResult<string?>(null);
    }
}
