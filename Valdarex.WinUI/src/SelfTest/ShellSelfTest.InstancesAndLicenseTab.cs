/*
 * Self-test checks for the business list on the login, the window title, the in-shell language
 * switch and the licence screens. Each check builds real pages or windows, moves them off-screen
 * to (-8000, -8000), drives them through automation peers or bound properties, and returns a
 * message naming the first broken expectation, or null when everything holds. Checks that change
 * shared services put them back in finally blocks: windows are closed, frames cleared, and the
 * language, instance name and clipboard writer restored. The licence group hashes the instance's
 * licence file before and after its checks, so the run can show the real licence was left as it
 * was.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Valdarex.Ui.Core.Infrastructure.Auth;
using Valdarex.Ui.Core.Infrastructure.Instances;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Services.Updates;
using Valdarex.Ui.Core.Shell;
using Valdarex.Ui.Core.Views.Products;
using Valdarex.Ui.Core.Views.Reports;
using Valdarex.Ui.Core.Views.Settings;
using Valdarex.Ui.Core.Views.Users;
using global::Valdarex.Catalog.Abstractions;
using global::Valdarex.Licensing;
using global::Valdarex.Recipes.Abstractions;
using global::Valdarex.Sync;
using global::Valdarex.WinUI.Controls;
using global::Valdarex.WinUI.Navigation;
using global::Valdarex.WinUI.Services;
using global::Valdarex.WinUI.Shell;
using global::Valdarex.WinUI.Views;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.Extensions.DependencyInjection;
using CommunityToolkit.Mvvm.Input;

namespace Valdarex.WinUI.SelfTest;

public static partial class ShellSelfTest
{
    /// <summary>
    /// The login lists the businesses, opens another one in its own process, refuses a repeated name and opens a newly created
    /// business (null when all of that holds).
    /// </summary>
    private static async Task<string?> LoginListsInstancesAsync(IServiceProvider services)
    {
        // The fake starts with "Guard business" as current and gains "Guard second"; the list is
        // later expected to hold exactly these two, and other.Id is what the launcher must
        // receive.
        var instances = new FakeInstances("Guard business");
        var other = instances.Create("Guard second");
        // The launcher only records open requests in Opened, so choosing or creating a business
        // can be inspected without starting any process.
        var launcher = new RecordingLauncher();
        var loc = services.GetRequiredService<ILocalizationService>();
        var switcher = new Valdarex.Ui.Core.Views.Instances.BusinessSwitcherViewModel(instances, launcher, loc);

        // A folder unique to this run (GUID in "N" form) keeps this device.json and session.json
        // apart from any others; it is deleted in finally.
        var temp = Path.Combine(Path.GetTempPath(), "valdarex-selftest-instances-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temp);
        using var scope = services.CreateScope();
        var sp = scope.ServiceProvider;
        var auth = sp.GetRequiredService<LocalAuthService>();
        var device = new DeviceConfigService(Path.Combine(temp, "device.json"));
        var tokens = new LocalTokenStore(Path.Combine(temp, "session.json"));
        // Only the businesses argument gets a real collaborator for this check, the switcher;
        // recovery, password reset, host and updates are passed as null.
        var vm = new Valdarex.Ui.Core.Views.Login.LoginViewModel(
            auth, new SessionService(),
            new LoginTargetResolver(tokens, device, auth),
            new NoShellNavigation(),
            sp.GetRequiredService<Valdarex.Audit.Abstractions.IAuditLogger>(),
            sp.GetRequiredService<Valdarex.Ui.Core.Views.License.LicenseViewModel>(),
            sp.GetRequiredService<IDialogService>(), sp.GetRequiredService<ISettingsRepository>(),
            loc, sp.GetRequiredService<Valdarex.Ui.Core.Services.UserLanguagePreference>(),
            recovery: null, resetRequests: null, passwordChanger: null, applicationHost: null, businesses: switcher,
            updates: null);

        Window? window = null;
        try
        {
            var frame = new Microsoft.UI.Xaml.Controls.Frame { Width = 900, Height = 700 };
            window = new Window
            {
                Content = new Grid { Width = 900, Height = 700, Children = { frame } }
            };
            // The window is moved far off-screen but still activated, so the page is laid out and
            // gets a XamlRoot without showing on the desktop.
            window.AppWindow.Move(new Windows.Graphics.PointInt32(-8000, -8000));
            window.Activate();
            frame.Navigate(typeof(LoginPage), vm);
            if (frame.Content is not LoginPage page) return "the frame did not produce a LoginPage";

            // A non-null XamlRoot means the page is in a live tree; a non-empty BusinessNames
            // means the switcher list has loaded.
            if (!await WaitUntilAsync(() => page.XamlRoot is not null && page.BusinessNames.Count > 0))
                return "the login never listed the businesses";
            // The result of this wait is not checked; it and the 200 ms delay only give the picker
            // time to settle before the button is looked up.
            await WaitUntilAsync(() => vm.ShowAccountPicker);
            await Task.Delay(200);

            var button = FindNamedElement(page, "BusinessButton");
            if (button is not Button || button.Visibility != Visibility.Visible)
                return "the login has no visible business button";

            // The expected caption is the localized template formatted with the current culture
            // and the current business name as its only argument.
            var expectedCaption = string.Format(System.Globalization.CultureInfo.CurrentCulture,
                loc.Get("Str_Business_Current"), "Guard business");
            if (page.BusinessButtonCaption != expectedCaption)
                return $"the business button reads \"{page.BusinessButtonCaption}\", expected the current business named";

            // Both instances, the current one not offered as another to switch to.
            if (!page.BusinessNames.SequenceEqual(["Guard business", "Guard second"], StringComparer.Ordinal))
                return $"the list shows [{string.Join(", ", page.BusinessNames)}], expected both businesses";
            // The current business may appear in the list but must not be among the enabled
            // entries.
            if (page.EnabledBusinessNames.Contains("Guard business", StringComparer.Ordinal))
                return "the current business can be chosen as if it were another";

            // Choosing another business opens it in its own process - the login of this one is replaced by nothing, here.
            page.ChooseBusinessForTest("Guard second");
            // Exactly one request is allowed, for the second instance's Id, with CloseThisWindow
            // set so this window gives way to the other process.
            if (launcher.Opened.Count != 1 || launcher.Opened[0].Instance.Id != other.Id || !launcher.Opened[0].CloseThisWindow)
                return "choosing another business did not ask to open it in its own process, replacing this window";

            // A repeated name is refused.
            page.CreateBusinessForTest("guard second");
            if (!page.NewBusinessErrorVisible) return "a repeated business name raised no error";
            if (launcher.Opened.Count != 1) return "a repeated name still opened something";

            // And a valid one opens the new business.
            page.CreateBusinessForTest("Guard third");
            if (page.NewBusinessErrorVisible) return "a valid new name was refused";
            // A count of two shows that the refused name added no request and the valid one added
            // exactly one, for the new name.
            if (launcher.Opened.Count != 2 || launcher.Opened[1].Instance.Name != "Guard third")
                return "creating a business did not open it";
            return null;
        }
        finally
        {
            window?.Close();
            // An IOException while deleting the folder is swallowed so that cleanup does not
            // replace the check's result.
            try { Directory.Delete(temp, recursive: true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// The window title is the application name and the business it is working on - and follows a rename of that business, so the
    /// window behind an open business switcher cannot keep the name the business had when it opened.
    /// </summary>
    private static async Task<string?> WindowTitleCarriesTheNameAsync(IServiceProvider services)
    {
        // Both roots are normalised to full paths and compared without regard to case; if they
        // match, the check stops, because it renames the current instance.
        if (string.Equals(Path.GetFullPath(InstanceLocation.Root), Path.GetFullPath(InstanceLocation.RealRoot),
                StringComparison.OrdinalIgnoreCase))
            return "the run works in the real ValdarexPOS folder: renaming the instance here would rename the real one";
        // The shell can only be built for an authenticated session, so a stored session is
        // restored first when there is one.
        RestoreSessionIfNeeded(services);
        if (!services.GetRequiredService<ISessionService>().IsAuthenticated)
            return "no restorable session - the shell cannot be opened";

        var instances = services.GetRequiredService<IInstanceService>();
        var loc = services.GetRequiredService<ILocalizationService>();
        // The original name is kept for the finally block; an empty name is not restored.
        var original = instances.Current.Name;
        using var shellScope = services.CreateScope();
        var shell = shellScope.ServiceProvider.GetRequiredService<Valdarex.Ui.Core.Shell.ShellViewModel>();
        // The shell is registered with the drawer host before the window is created over it.
        services.GetRequiredService<IDrawerHost>().SetShell(shell);
        var navigation = services.GetRequiredService<WinUiNavigationService>();
        // ActivatorUtilities takes the shell as given and resolves the window's other constructor
        // arguments from services.
        var window = ActivatorUtilities.CreateInstance<ShellWindow>(services, shell);
        window.AppWindow.Move(new Windows.Graphics.PointInt32(-8000, -8000));
        window.Activate();
        try
        {
            var app = loc.Get("Str_App_Name");
            // The title is the app name alone when the business name is empty, otherwise the app
            // name, " — " and the name; for "Guard business" that gives the app name followed by "
            // — Guard business".
            var expected = original.Length == 0 ? app : app + " — " + original;
            if (window.Title != expected)
                return $"the shell window is titled \"{window.Title}\", expected \"{expected}\"";

            instances.RenameCurrent("Guard renamed");
            // The title follows the rename asynchronously, so it is waited for rather than read at
            // once.
            if (!await WaitUntilAsync(() => window.Title == app + " — Guard renamed"))
                return "after renaming the business the window is still titled \"" + window.Title + "\"";
            // WindowTitles.For must compute the same string from the localization service alone.
            if (WindowTitles.For(loc) != app + " — Guard renamed")
                return "WindowTitles.For does not follow the rename";
            return null;
        }
        finally
        {
            // The frame is cleared and the window closed before the name is put back, so the
            // restore happens with the check's window already gone.
            navigation.ClearFrame();
            window.Close();
            if (original.Length > 0)
                instances.RenameCurrent(original);
        }
    }

    /// <summary>
    /// Registers the language checks through checkAsync, which takes a check name and a function
    /// returning a failure message or null.
    /// </summary>
    private static async Task AddLanguageReloadChecksAsync(
        Func<string, Func<Task<string?>>, Task> checkAsync, IServiceProvider services)
    {
        await checkAsync("language.switching-inside-rebuilds-the-shell-in-the-new-language",
            () => SwitchingInsideRebuildsTheShellAsync(services));
    }

    /// <summary>The text of the navigation entry of the window with this tag (null when there is none).</summary>
    private static string? NavEntryText(ShellWindow window, string tag)
        => (window.NavigationPane.MenuItems.OfType<NavigationViewItem>()
               .FirstOrDefault(i => (string?)i.Tag == tag)?.Content) as string;

    /// <summary>
    /// The body runs with CashierKeys as the session's permissions.
    /// </summary>
    private static Task<string?> SwitchingInsideRebuildsTheShellAsync(IServiceProvider services)
        => WithPermissionsAsync(services, CashierKeys,
            async () =>
            {
                var loc = services.GetRequiredService<ILocalizationService>();
                var original = loc.CurrentLanguage;
                // Any current language other than "en" switches to "en"; "en" switches to "es".
                var other = original == "en" ? "es" : "en";

                // The shell rebuilds itself through the navigation it was built with: a recording one here, so the
                // app's own window is not replaced. The page is mounted by the real navigation service.
                var recording = new RecordingNavigation();
                using var shellScope = services.CreateScope();
                // The recording navigation is passed to the shell explicitly, so its rebuild
                // request is recorded instead of replacing the app's window.
                var shell = ActivatorUtilities.CreateInstance<Valdarex.Ui.Core.Shell.ShellViewModel>(shellScope.ServiceProvider, recording);
                services.GetRequiredService<IDrawerHost>().SetShell(shell);
                var navigation = services.GetRequiredService<WinUiNavigationService>();
                var window = ActivatorUtilities.CreateInstance<ShellWindow>(services, shell);
                window.AppWindow.Move(new Windows.Graphics.PointInt32(-8000, -8000));
                window.Activate();
                try
                {
                    // The sale screen is mounted through the real navigation service, so the shell
                    // has a current page to rebuild on.
                    navigation.NavigateTo(typeof(Valdarex.Ui.Core.Views.POS.PosViewModel));
                    if (!await WaitUntilAsync(() => shell.CurrentViewModel is Valdarex.Ui.Core.Views.POS.PosViewModel))
                        return "the shell never showed the sale screen";
                    // Earlier calls are cleared so that only requests caused by the language
                    // switch are counted.
                    recording.Calls.Clear();

                    loc.SetLanguage(other);
                    if (!await WaitUntilAsync(() => recording.Calls.Count > 0))
                        return "switching the language inside the shell left the shell of the old language on screen";
                    // The list pattern requires exactly one call, "shell:PosViewModel"; none,
                    // more, or a different target fails.
                    if (recording.Calls is not ["shell:PosViewModel"])
                        return $"the switch asked for [{string.Join(", ", recording.Calls)}], expected the shell rebuilt on the sale screen";
                    if (shell.DrawerStack.Count != 0)
                        return "the rebuild left a drawer of the old language open";
                    return null;
                }
                finally
                {
                    // The original language is put back even when a check failed; the shell is
                    // detached before that happens.
                    shell.Detach();
                    loc.SetLanguage(original);
                    navigation.ClearFrame();
                    window.Close();
                }
            });

    private static async Task AddLicenseChecksAsync(Func<string, Func<Task<string?>>, Task> checkAsync, IServiceProvider services)
    {
        // The snapshot is taken before any licence check runs, so the final check can compare
        // against it.
        var realBefore = RealLicenseSnapshot(services);

        // The tab and copy checks run with the extra settings and licensing rights granted.
        await checkAsync("license.tab-is-enabled-bound-and-shows-status-and-fingerprint",
            () => WithSettingsPermissionsAsync(services, () => LicenseTabShowsStateAsync(services)));
        await checkAsync("license.copy-hands-the-fingerprint-export-to-the-clipboard-writer",
            () => WithSettingsPermissionsAsync(services, () => LicenseCopyAsync(services)));
        await checkAsync("license.garbage-token-shows-an-error-and-changes-no-state",
            () => LicenseGarbageTokenAsync(services));
        await checkAsync("license.login-dialog-opens-the-same-view-model-and-no-longer-throws",
            () => LicenseDialogAsync(services));

        // The startup gate checks run between the two snapshots, so the final comparison covers
        // them too.
        await AddStartupGateChecksAsync(checkAsync, services);

        // Any change in either the file hash or the reported status between the two snapshots
        // fails this check.
        await checkAsync("license.guards-left-the-real-license-untouched", () =>
        {
            var realAfter = RealLicenseSnapshot(services);
            return Task.FromResult<string?>(realAfter == realBefore
                ? null
                : $"the real licence changed during the run: before [{realBefore}], after [{realAfter}]");
        });
    }

    /// <summary>Hash of the instance's licence file ("missing" without one) and the status the service reports.</summary>
    private static string RealLicenseSnapshot(IServiceProvider services)
    {
        // The snapshot reads "HEX/Status", with the SHA-256 of the file's bytes as uppercase hex,
        // or "missing/Status" when there is no file.
        var path = InstanceLocation.LicensePath;
        string file = File.Exists(path)
            ? Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)))
            : "missing";
        return $"{file}/{services.GetRequiredService<ILicenseStateService>().Current.Status}";
    }

    /// <summary>Runs the body with the session's rights plus those the settings tabs are gated by.</summary>
    internal static Task<string?> WithSettingsPermissionsAsync(IServiceProvider services, Func<Task<string?>> body)
    {
        // The session is restored first so that PermissionKeys reflects the signed-in user; the
        // added keys are merged and Distinct drops any the user already had.
        RestoreSessionIfNeeded(services);
        var session = services.GetRequiredService<Valdarex.Ui.Core.Services.SessionService>();
        var keys = session.PermissionKeys
            .Concat(["settings.manage", "licensing.view", "licensing.manage", "audit.view", "backup.manage", "users.view", "users.manage"])
            .Distinct().ToArray();
        return WithPermissionsAsync(services, keys, body);
    }

    /// <summary>
    /// Builds the licence view model over the given state service, with every other dependency
    /// taken from the container, so a check can use a fake state.
    /// </summary>
    private static Valdarex.Ui.Core.Views.License.LicenseViewModel LicenseViewModelOver(IServiceProvider services, ILicenseStateService state)
        => new(state,
            services.GetRequiredService<Valdarex.Licensing.Abstractions.IMachineFingerprint>(),
            services.GetRequiredService<Valdarex.Audit.Abstractions.IAuditLogger>(),
            services.GetRequiredService<Valdarex.Ui.Core.Services.SessionService>(),
            services.GetRequiredService<ILocalizationService>());

    /// <summary>Invokes a named button through its UI Automation peer (real peer, no stub) and lets its handler run.</summary>
    private static async Task<string?> InvokeAsync(FrameworkElement root, string name)
    {
        // A missing or disabled button fails immediately, so a disabled button is never invoked.
        if (FindNamedElement(root, name) is not Button button) return "no button named " + name;
        if (!button.IsEnabled) return name + " is disabled";
        // The peer is created for the real button, and its Invoke pattern is the same path
        // assistive technology would use to press it.
        var peer = FrameworkElementAutomationPeer.CreatePeerForElement(button);
        if (peer?.GetPattern(PatternInterface.Invoke) is not IInvokeProvider provider)
            return name + " exposes no Invoke pattern";
        provider.Invoke();
        // Yield gives the dispatcher a turn, so the handler's immediate work can proceed before
        // the caller inspects the result.
        await Task.Yield();
        return null;
    }

    /// <summary>
    /// Hosts content in a window placed off-screen. The window is the content's XamlRoot: the caller waits for the content to be in,
    /// acts on it, then closes the window.
    /// </summary>
    private static async Task<(Window? Window, string? Stopped)> HostOffScreenAsync(FrameworkElement content)
    {
        var window = new Window { Content = content };
        window.AppWindow.Move(new Windows.Graphics.PointInt32(-8000, -8000));
        window.Activate();
        // Laid out means the content has a XamlRoot and at least one visual child.
        var laidOut = await WaitUntilAsync(() => content.XamlRoot is not null
                                              && VisualTreeHelper.GetChildrenCount(content) > 0);
        // The window is returned even when layout never finished, so the caller can still close
        // it.
        return (window, laidOut ? null : "the content never laid out inside its window");
    }

    /// <summary>
    /// Settings hosts the very same view over the very same view model: opening the Licencia tab shows the status of the loaded
    /// license, makes the fingerprint the installation is identified by readable, and binds the fingerprint export - through the real
    /// two-way binding, on the real page.
    /// </summary>
    private static async Task<string?> LicenseTabShowsStateAsync(IServiceProvider services)
    {
        // The page is mounted before the try block; when stopped is not null the check fails, but
        // finally still closes whatever was mounted.
        var (window, page, navigation, stopped) = await MountRealSettingsPageAsync(services);
        try
        {
            if (stopped != null) return stopped;
            var entry = FindNamedElement(page, "LicenseTab");
            // The tab must be a SettingsTabButton, enabled and visible; any one of these failing
            // gives the same message.
            if (entry is not SettingsTabButton tab || !tab.IsEnabled || entry.Visibility != Visibility.Visible)
                return "the Licencia tab is missing, hidden for this user or still disabled";

            var error = ClickTab(page, "LicenseTab");
            if (error != null) return error;
            // Exactly one section, LicenseSection, may be visible once the tab is opened.
            if (!await WaitUntilAsync(() =>
                    VisibleSettingsSections(page).SequenceEqual(["LicenseSection"])))
                return "with Licencia open the visible sections are [" + string.Join(", ", VisibleSettingsSections(page)) + "]";

            var host = FindNamedElement(page, "LicenseContentHost");
            if (host is not LicenseContent content) return "the Licencia tab hosts no LicenseContent";
            // The hosted content must hold the very same view model instance the settings view
            // model exposes.
            if (!ReferenceEquals(content.ViewModel, page.ViewModel.LicenseViewModel))
                return "the hosted LicenseContent is not bound to SettingsViewModel.LicenseViewModel";
            // IsInitialized is the sign that the licence view ran its setup, which the failure
            // message ties to reading the fingerprint.
            if (!await WaitUntilAsync(() => content.IsInitialized))
                return "showing the tab never initialised the licence view (no fingerprint was read)";

            var vm = content.ViewModel;
            if (string.IsNullOrWhiteSpace(vm.StatusText)) return "the ViewModel has no status text";
            if (string.IsNullOrWhiteSpace(vm.FingerprintHash)) return "the ViewModel has no fingerprint";

            // The chip matching IsValid must be visible and its first TextBlock must read
            // StatusText; the other chip must be collapsed.
            var chipName = vm.IsValid ? "ValidChip" : "InvalidChip";
            var chip = FindNamedElement(content, chipName);
            var chipText = chip is null || chip.Visibility != Visibility.Visible
                ? null : FindAllDescendants<TextBlock>(chip).FirstOrDefault()?.Text;
            if (chip is null || chip.Visibility != Visibility.Visible || chipText != vm.StatusText)
                return $"the {chipName} does not show the status \"{vm.StatusText}\"";
            if (FindNamedElement(content, vm.IsValid ? "InvalidChip" : "ValidChip")?.Visibility != Visibility.Collapsed)
                return "both status chips are visible";

            // The painted hash must be non-empty and equal to the view model's FingerprintHash.
            if ((FindNamedElement(content, "FingerprintHashText") as TextBlock)?.Text is not { Length: > 0 } hash
                || hash != vm.FingerprintHash)
                return "the fingerprint hash is not painted";

            // The export box must be non-empty and show exactly FingerprintExport.
            if ((FindNamedElement(content, "FingerprintExportBox") as FormTextBox)?.Text is not { Length: > 0 } export
                || export != vm.FingerprintExport)
                return "the fingerprint export box is empty or not the ViewModel's";
            return null;
        }
        finally { CloseSettingsPage(window, navigation); }
    }

    /// <summary>Copy hands the fingerprint export - and nothing else - to the host's clipboard writer.</summary>
    private static async Task<string?> LicenseCopyAsync(IServiceProvider services)
    {
        var (window, page, navigation, stopped) = await MountRealSettingsPageAsync(services);
        try
        {
            if (stopped != null) return stopped;
            var error = ClickTab(page, "LicenseTab");
            if (error != null) return error;
            if (FindNamedElement(page, "LicenseContentHost") is not LicenseContent content)
                return "the Licencia tab hosts no LicenseContent";
            // The wait also requires a non-empty export, so the copied text has something to be
            // compared with.
            if (!await WaitUntilAsync(() => content.IsInitialized && content.ViewModel.FingerprintExport.Length > 0))
                return "the licence view never read the fingerprint";

            var host = services.GetRequiredService<IApplicationHost>() as WinUiApplicationHost;
            if (host is null) return "IApplicationHost is not the WinUiApplicationHost";
            // The host's writer is saved and restored in the inner finally, so the host keeps its
            // own clipboard behaviour after the check.
            var original = host.ClipboardWriter;
            string? written = null;
            host.ClipboardWriter = text => written = text;
            try
            {
                var clicked = await InvokeAsync(content, "CopyFingerprintButton");
                if (clicked != null) return clicked;
                // The captured text must equal the export exactly; anything else, including
                // nothing, fails.
                return written == content.ViewModel.FingerprintExport
                    ? null : "after Copiar the host's clipboard writer got \"" + written + "\", not the fingerprint export";
            }
            finally { host.ClipboardWriter = original; }
        }
        finally { CloseSettingsPage(window, navigation); }
    }

    /// <summary>
    /// A garbage token through the real form: the activation button is pressed (Invoke on its peer, not Activate on the view model),
    /// the token box is driven through its two-way binding. The validator rejects it: an error shows and nothing else changes.
    /// </summary>
    private static async Task<string?> LicenseGarbageTokenAsync(IServiceProvider services)
    {
        // The session is restored before the view model is built, because the view model takes the
        // session service.
        RestoreSessionIfNeeded(services);
        // A fake state that is not activated counts Activate calls, so the real licence state is
        // never asked to activate.
        var fake = FakeLicenseState.NotActivated();
        var vm = LicenseViewModelOver(services, fake);
        var content = new LicenseContent { DataContext = vm };
        // The view is initialised before it is hosted.
        content.EnsureInitialized();

        // The real licence is snapshotted so that, after the activation attempt, the check can
        // show it was not touched.
        var realBefore = RealLicenseSnapshot(services);
        var (window, stopped) = await HostOffScreenAsync(content);
        try
        {
            if (stopped != null) return stopped;

            // Assigning the box's Text stands for typing: the two-way binding has to copy it into the ViewModel's LicenseInput.
            if (FindNamedElement(content, "LicenseInputBox") as Valdarex.WinUI.Controls.FormTextBox is not { } box)
                return "no token box named LicenseInputBox";
            const string token = "this-is-not-a-licence";
            box.Text = token;
            if (!await WaitUntilAsync(() => vm.LicenseInput == token))
                return "typing in the token box never reached LicenseViewModel.LicenseInput (the binding is not two-way)";

            // The button is pressed through its automation peer, so the form's own command path
            // runs.
            var pressed = await InvokeAsync(content, "ActivateButton");
            if (pressed != null) return pressed;

            if (!await WaitUntilAsync(() => vm.HasActivationError))
                return "a garbage token raised no activation error";
            // Exactly one call to Activate is required; a second would mean the press was handled
            // twice.
            if (fake.ActivateCalls != 1) return $"the activation form called Activate {fake.ActivateCalls} times, expected once";
            // Neither the fake state nor the view model may report the licence as valid
            // afterwards.
            if (fake.Current.IsValid || vm.IsValid) return "a garbage token left the licence valid";

            // The form shows the error, and nothing of a success.
            if (!await WaitUntilAsync(() => FindNamedElement(content, "ActivationErrorBox")?.Visibility == Visibility.Visible))
                return "the error is in the ViewModel but the form shows no error box";
            // The first TextBlock inside the error box must be non-blank and equal to
            // ActivationMessage.
            var shown = FindAllDescendants<TextBlock>(FindNamedElement(content, "ActivationErrorBox")!).FirstOrDefault()?.Text;
            if (string.IsNullOrWhiteSpace(shown) || shown != vm.ActivationMessage)
                return $"the error box shows \"{shown}\", not the message \"{vm.ActivationMessage}\"";
            if (FindNamedElement(content, "ActivationSuccessBox")?.Visibility != Visibility.Collapsed)
                return "the success box is visible after a failed activation";
            // A changed hash or status of the real licence fails the check even though only a fake
            // state was used.
            if (RealLicenseSnapshot(services) != realBefore) return "the real licence changed";
            return null;
        }
        finally { window.Close(); }
    }

    /// <summary>
    /// The licence dialog builds over exactly the view model it is handed. Opened through the real dialog service on an off-screen
    /// anchor.
    /// </summary>
    private static async Task<string?> LicenseDialogAsync(IServiceProvider services)
    {
        RestoreSessionIfNeeded(services);
        var dialogs = services.GetRequiredService<IDialogService>() as WinUiDialogService;
        if (dialogs is null) return "IDialogService is not the WinUiDialogService";
        var loc = services.GetRequiredService<ILocalizationService>();

        // A minimal grid is registered with the theme service and then hosted off-screen, so a
        // live window exists for the dialog service to open in.
        var anchor = new Grid { Children = { new TextBlock { Text = "anchor" } } };
        services.GetRequiredService<WinUiThemeService>().RegisterRoot(anchor);
        var (window, stopped) = await HostOffScreenAsync(anchor);
        try
        {
            if (stopped != null) return stopped;
            var vm = LicenseViewModelOver(services, FakeLicenseState.NotActivated());
            // The wait starts before the dialog is shown so it is already watching when the dialog
            // opens. It accepts a LicenseContent anywhere in the dialog, as its direct content or
            // inside a ScrollViewer, and in each case its DataContext must be this vm.
            var opening = WaitForDialogAsync(() => dialogs.OpenLicenseDialog,
                dialog => FindAllDescendants<LicenseContent>(dialog).Any(c => ReferenceEquals(c.DataContext, vm))
                          || dialog.Content is LicenseContent { DataContext: var own } && ReferenceEquals(own, vm)
                          || dialog.Content is ScrollViewer { Content: LicenseContent { DataContext: var held } } && ReferenceEquals(held, vm)
                    ? null
                    : "the licence dialog is not built over the view model it was handed");
            dialogs.ShowLicenseActivation(vm);
            var waited = await opening;
            if (waited != null) return waited;
            // Once the wait has finished, OpenLicenseDialog must be null again; a dialog still
            // registered as open fails.
            return dialogs.OpenLicenseDialog is null ? null : "the dialog is still registered as open after it closed";
        }
        finally { window.Close(); }
    }
}
