// Helpers and checks of the self-test that its pieces call and no piece held, written from their callers.
using System.Globalization;
using System.Reflection;
using Valdarex.Licensing;
using Valdarex.Licensing.Models;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Shell;
using Valdarex.Ui.Core.Views.Install;
using Valdarex.Ui.Core.Views.Login;
using Valdarex.WinUI.Controls;
using Valdarex.WinUI.Responsive;
using Valdarex.WinUI.Shell;
using Valdarex.WinUI.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Valdarex.WinUI.SelfTest;

public static partial class ShellSelfTest
{
    /// <summary>The controls GalleryWindow builds: each must reach the visual tree with its template applied.</summary>
    private static readonly Type[] GalleryControlTypes =
    [
        typeof(AvatarCircle), typeof(CurrencyAmountInput), typeof(DialogActionRow), typeof(DismissibleChip),
        typeof(EmptyState), typeof(FloatingLabel), typeof(FormComboBox), typeof(FormDatePicker),
        typeof(FormErrorBanner), typeof(FormPasswordBox), typeof(FormTextBox), typeof(FormToggleRow),
        typeof(KeyValueRow), typeof(KpiCard), typeof(NotificationMuteToggles), typeof(PageHeader),
        typeof(PaymentComposer), typeof(PaymentMethodLine), typeof(PaymentSummary), typeof(ProductPhoto),
        typeof(QuantityStepper), typeof(RateChip), typeof(SaveStatusRow), typeof(SearchBar),
        typeof(SectionHeader), typeof(SettingsTabButton), typeof(ShiftStatusPill), typeof(StatusPill),
        typeof(StockShortageNote), typeof(SymbolBadge), typeof(TabStrip),
    ];

    /// <summary>
    /// The windows start-up opens, in order and joined by "&gt;", for a device with or without a restorable session,
    /// without users (an installation), with or without a valid licence, and whether the activation window is
    /// completed. Runs the real <see cref="StartupFlow"/>.
    /// </summary>
    private static string StartupWindow(bool hasSession, bool noUsers, bool licensed, bool activates)
    {
        ILicenseStateService license = licensed
            ? new FakeLicenseState(LicenseValidationResult.Ok(new LicenseToken { Customer = "Guard customer" }))
            : FakeLicenseState.NotActivated();
        return StartupOpens(license, hasSession, noUsers, activates);
    }

    /// <summary>The windows start-up opens on an installed device for this licence state (see <see cref="StartupWindow"/>).</summary>
    private static string StartupRoute(ILicenseStateService license, bool hasSession, bool activates)
        => StartupOpens(license, hasSession, noUsers: false, activates);

    private static string StartupOpens(ILicenseStateService license, bool hasSession, bool noUsers, bool activates)
    {
        var screens = new RecordingScreens();
        StartupFlow.Run(license, () => hasSession, () => noUsers, screens);
        if (activates && screens.OnActivated is { } continueAfterActivation)
            continueAfterActivation();
        return string.Join(">", screens.Opened);
    }

    /// <summary>What the PIN keypad says after a wrong PIN with this many tries left.</summary>
    private static string PinTriesLeftText(int triesLeft, ILocalizationService loc)
        => string.Format(CultureInfo.CurrentCulture, loc.Get("Str_Pin_WrongRemaining"), triesLeft);

    /// <summary>
    /// The password the view handed the wizard's model. The model keeps it to itself (its getter is private), so it is
    /// read through that getter.
    /// </summary>
    private static string EnteredAdminPassword(InstallWizardViewModel vm)
        => typeof(InstallWizardViewModel).GetProperty(nameof(InstallWizardViewModel.AdminPassword))!
               .GetValue(vm) as string ?? string.Empty;

    /// <summary>
    /// Waits for a dialog to open (the returned task runs while the caller shows it), hands it to
    /// <paramref name="check"/> and closes it. A message when none opened or the check fails.
    /// </summary>
    private static async Task<string?> WaitForDialogAsync(Func<ContentDialog?> openDialog, Func<ContentDialog, string?> check)
    {
        if (!await WaitUntilAsync(() => openDialog() is not null, 2))
            return "no dialog opened";
        var dialog = openDialog()!;
        var failure = check(dialog);
        dialog.Hide();
        return failure;
    }

    /// <summary>
    /// A clean instance (no name yet) is named first, and only once the local form is filled does the wizard ask for
    /// the licence: nothing is installed and no window opens before it.
    /// </summary>
    private static async Task<string?> WizardInstanceNameAndActivationAsync(
        InstallWizardSetupWindow window, InstallWizardViewModel vm, RecordingNavigation navigation)
    {
        var view = window.WizardView;
        vm.SelectLocalCommand.Execute(null);
        if (vm.Step != InstallWizardStep.InstanceName || !await WaitUntilAsync(() => IsShown(view, "InstanceNamePanel"), 2))
            return $"a clean instance opened the {vm.Step} step, expected the instance name first";

        vm.InstanceNameInput = "Guard wizard";
        vm.ConfirmInstanceNameCommand.Execute(null);
        if (vm.Step != InstallWizardStep.Local)
            return $"after naming the instance the wizard is on {vm.Step}, expected the local form";
        if (vm.OrganizationName != "Guard wizard")
            return "the organization did not take the instance's name";

        vm.AdminName = "Guard owner";
        vm.AdminEmail = "guard-owner@x.test";
        if (FindNamedElement(view, "LocalPasswordBox") is not PasswordBox box)
            return "the local form has no LocalPasswordBox";
        box.Password = "secret1";
        await vm.ConfirmLocalCommand.ExecuteAsync(null);

        if (vm.Step != InstallWizardStep.Activation || !await WaitUntilAsync(() => IsShown(view, "ActivationPanel"), 2))
            return $"without a licence the filled form led to {vm.Step}, expected the activation step";
        return navigation.Calls.Count == 0
            ? null
            : "the wizard opened [" + string.Join(", ", navigation.Calls) + "] before the licence was given";
    }

    /// <summary>
    /// The Ubicaciones tab of the nomenclators lists the locations, and the transfers and sale screens, which refer to
    /// locations, mount in the shell.
    /// </summary>
    private static Task<string?> LocationsRenderAsync(IServiceProvider services)
        => WithPermissionsAsync(services, AdminKeys, async () =>
        {
            using var shellScope = services.CreateScope();
            var (window, shell, navigation, failure) = await OpenShellWindowAsync(services, shellScope);
            try
            {
                if (failure != null) return failure;
                shell.NavigateToNomenclatorsCommand.Execute(null);
                if (!await WaitUntilAsync(() => window.PageFrame.Content is NomencladoresPage { ViewModel: not null }, 2))
                    return "the nomenclators screen never mounted";
                var page = (NomencladoresPage)window.PageFrame.Content;
                if (!page.ViewModel!.CanLocationsTab) return "the Ubicaciones tab is not offered to the administrator";
                // Pressed as a click does: the tab's own command with its own parameter.
                if (FindNamedElement(page, "LocationsTab") is not SettingsTabButton { Command: { } pressTab } tab)
                    return "the nomenclators screen has no Ubicaciones tab";
                pressTab.Execute(tab.CommandParameter);
                if (!page.ViewModel.IsLocationsTab)
                    return $"pressing Ubicaciones selected the tab \"{tab.CommandParameter}\", which the screen does not know as its locations tab";
                if (!await WaitUntilAsync(() => FindNamedElement(page, "LocationsContent") is { Visibility: Visibility.Visible } list
                        && list.ActualHeight > 0, 2))
                    return "the Ubicaciones tab shows no location list";

                foreach (var (screen, pageType) in new[]
                         {
                             (typeof(Valdarex.Ui.Core.Views.Transfers.TransfersViewModel), typeof(TransfersPage)),
                             (typeof(Valdarex.Ui.Core.Views.POS.PosViewModel), typeof(PosPage)),
                         })
                {
                    navigation.NavigateTo(screen);
                    if (!await WaitUntilAsync(() => window.PageFrame.Content?.GetType() == pageType
                            && window.PageFrame.Content is FrameworkElement { ActualHeight: > 0 }, 2))
                        return pageType.Name + " never rendered";
                }
                return null;
            }
            finally { CloseShellWindow(window, shell, navigation); }
        });

    /// <summary>
    /// At 800 DIP the login keeps the probe's PIN button, the clock and the language switch on screen, without
    /// scrolling sideways.
    /// </summary>
    private static Task<string?> LoginDesignAsync(IServiceProvider services)
        => LoginPinToggleAsync(services, async (page, vm, loc) =>
        {
            if (page.Frame is { } frame) { frame.Width = 800; frame.Height = 720; }
            vm.SelectAccountCommand.Execute(vm.Accounts.Single(a => a.Name == LoginProbeWithPin));
            await Task.Delay(200);
            page.ApplyLayoutNow();
            page.UpdateLayout();

            if (FindNamedElement(page, "PinButton") is not { } pin || !EffectivelyVisible(pin, page))
                return "the probe's tile does not offer its PIN";
            foreach (var name in new[] { "SpanishButton", "EnglishButton" })
                if (FindNamedElement(page, name) is not Button { IsEnabled: true } language || !EffectivelyVisible(language, page))
                    return "the language switch has no usable " + name;
            if (page.ClockMode == LoginClockMode.Hidden
                || FindNamedElement(page, "ClockTime") is not TextBlock { Text.Length: > 0 } clock || !EffectivelyVisible(clock, page))
                return $"the clock is not on screen at 800x720 (mode {page.ClockMode})";
            if (page.PageScrollHost.ScrollableWidth > 0.5)
                return "at 800 DIP the login scrolls sideways";
            return null;
        });

    /// <summary>
    /// In every state (accounts, password, PIN) and size the login fits: no vertical scrolling on a roomy window,
    /// every sign-in control reachable and nothing wider than a small one.
    /// </summary>
    private static Task<string?> LoginFitsWithoutScrollingAsync(IServiceProvider services)
        => LoginPinToggleAsync(services, async (page, vm, loc) =>
        {
            var log = new List<string>();
            var failures = new List<string>();
            var repeatedIdentity = new List<string>();
            var probe = vm.Accounts.Single(a => a.Name == LoginProbeWithPin);
            foreach (var (width, height, small) in new[] { (1280d, 720d, false), (1024d, 768d, false), (640d, 480d, true) })
            {
                if (page.Frame is { } frame) { frame.Width = width; frame.Height = height; }
                foreach (var state in new[] { "accounts", "password", "pin" })
                {
                    if (state == "accounts") vm.UseAccountPickerCommand.Execute(null);
                    else vm.SelectAccountCommand.Execute(probe);
                    if (state == "pin") vm.StartPinCommand.Execute(null);
                    await MeasureLoginAsync(page, vm, width, height, small, vm.Accounts.Count, state, log, failures, repeatedIdentity);
                }
            }
            if (failures.Count > 0) return "the login does not fit: " + string.Join("; ", failures);
            return repeatedIdentity.Count == 0
                ? null
                : "the picked account's identity row repeats beside the tiles: " + string.Join("; ", repeatedIdentity);
        });
}
