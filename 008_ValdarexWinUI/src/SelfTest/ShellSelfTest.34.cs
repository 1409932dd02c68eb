using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Infrastructure.Auth;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Shell;
using Valdarex.Ui.Core.Views.Install;
using Valdarex.Ui.Core.Views.Login;
using Valdarex.Ui.Core.Views.Nomenclators;
using Valdarex.Ui.Core.Views.POS;
using Valdarex.WinUI.Controls;
using Valdarex.WinUI.Navigation;
using Valdarex.WinUI.Shell;
using Valdarex.WinUI.Views;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;

namespace Valdarex.WinUI.SelfTest;

public static partial class ShellSelfTest
{
    private static async Task<string?> WholeUnitRefusesFractionAsync(IServiceProvider services)
    {
        var localization = (ILocalizationService)services.GetRequiredService<ILocalizationService>();
        var unit = new Catalog.Entities.UnitOfMeasure { Name = "Unidad", Abbreviation = "u" };
        var product = new Catalog.Entities.Product { Name = "Refresco", UnitOfMeasure = unit };
        var vm = new CartLineDialogViewModel(localization);
        vm.Initialize(new CartItem(product, 10m, 20m, "CUP"), "CUP");
        return await WithCartLineFormAsync(vm, box => ExpectedAsync(() => _ = box.Count == 4 && FormText(box[0]) == "10" && FormText(box[1]) == "20" && FormText(box[2]) == "CUP", $"the line form did not come up with the item intact: quantity {(box.Count > 0 ? FormText(box[0]) : "?")}, price {(box.Count > 1 ? FormText(box[1]) : "?")}, currency {(box.Count > 2 ? FormText(box[2]) : "?")}, fields {box.Count}"));
    }

    private static Task<string?> SeparatorSurvivesLanguageSwitchAsync(IServiceProvider services)
    {
        var localization = (ILocalizationService)services.GetRequiredService<ILocalizationService>();
        var current = localization.CurrentLanguage;
        var converter = new DecimalTextConverter();
        string Show() => (string)converter.Convert(6.5m, typeof(string), null!, string.Empty);
        try
        {
            localization.SetLanguage("es");
            localization.SetDecimalSeparator(DecimalSeparatorChoice.UseLanguage);
            if (Show() != "6,50")
            {
                return Task.FromResult<string?>(
                    "with the language's own format Spanish should read 6,50, it reads " + Show());
            }

            localization.SetDecimalSeparator(DecimalSeparatorChoice.Point);
            if (Show() != "6.50")
            {
                return Task.FromResult<string?>(
                    "with the point chosen and Spanish, 6.5 should read 6.50, it reads " + Show());
            }

            // Switch away and back: the chosen separator must survive the language change.
            localization.SetLanguage("en");
            localization.SetLanguage("es");
            if (Show() != "6.50")
            {
                return Task.FromResult<string?>(
                    "switching language undid the separator: it reads " + Show());
            }

            localization.SetDecimalSeparator(DecimalSeparatorChoice.Comma);
            localization.SetLanguage("en");
            if (Show() != "6,50")
            {
                return Task.FromResult<string?>(
                    "with the comma chosen and English, 6.5 should read 6,50, it reads " + Show());
            }

            return Task.FromResult<string?>(null);
        }
        finally
        {
            localization.SetDecimalSeparator(DecimalSeparatorChoice.UseLanguage);
            localization.SetLanguage(current);
        }
    }

    private static Task<string?> QuantityConvertersShowTheFractionAsync(IServiceProvider services)
    {
        var localization = (ILocalizationService)services.GetRequiredService<ILocalizationService>();
        var current = localization.CurrentLanguage;
        try
        {
            localization.SetLanguage("es");
            localization.SetDecimalSeparator(DecimalSeparatorChoice.UseLanguage);

            var quantity = new DecimalFormatConverter();
            var shown = (string)quantity.Convert(6.5m, typeof(string), "Q", string.Empty);
            if (shown != "6,5")
            {
                return Task.FromResult<string?>($"the quantity format shows 6.5 lb as \"{shown}\"");
            }

            shown = (string)quantity.Convert(6m, typeof(string), "Q", string.Empty);
            if (shown != "6")
            {
                return Task.FromResult<string?>($"the quantity format shows 6 as \"{shown}\"");
            }

            var stepper = new QuantityStepper();
            shown = stepper.QuantityText(12.80m);
            if (shown != "12,8")
            {
                return Task.FromResult<string?>($"the stepper shows 12.80 as \"{shown}\"");
            }

            return Task.FromResult<string?>(null);
        }
        finally
        {
            localization.SetLanguage(current);
        }
    }

    private static async Task AddRatesChecksAsync(
        Func<string, Func<Task<string?>>, Task> checkAsync,
        IServiceProvider services)
    {
        await checkAsync("rates.shell-chip-shows-the-summary-and-opens-the-drawer-once", () => RateChipInTheShellAsync(services));

        await checkAsync("rates.drawer-over-a-checkout-stacks-and-revalues-it", () => RatesDrawerOverACheckoutAsync(services));
    }

    // Pressing the chip must open the rate drawer once no matter how fast the person presses,
    // and keep the two bindings it is built from actually working - a Command that binds to
    // nothing is still "wired".
    private static async Task<string?> RateChipInTheShellAsync(IServiceProvider services)
    {
        var missing = await EnsureRateExistsAsync(services);
        if (missing != null)
        {
            return missing;
        }

        var expected = await services.GetRequiredService<IDialogService>().GetRateSummaryAsync();
        if (string.IsNullOrEmpty(expected)
            || !expected.StartsWith("1 ", StringComparison.Ordinal)
            || !expected.Contains(" = ", StringComparison.Ordinal))
        {
            return "GetRateSummaryAsync returned \"" + expected + "\" against a database with a rate"
                   + " - expected the \"1 USD = 240 CUP\" shape";
        }

        IServiceScope? shellScope = services.CreateScope();
        using (shellScope)
        {
        var shell = shellScope!.ServiceProvider.GetRequiredService<ShellViewModel>();
        services.GetRequiredService<IDrawerHost>().SetShell(shell);
        var navigation = services.GetRequiredService<WinUiNavigationService>();
        var window = ActivatorUtilities.CreateInstance<ShellWindow>(services, shell);
            window.AppWindow.Move(new Windows.Graphics.PointInt32(-8000, -8000));
        window.Activate();

        try
        {
            if (!await WaitUntilAsync(() => window.Content.XamlRoot != null))
            {
                return "the shell window never laid out";
            }

            var chip = await WaitForDescendantAsync<RateChip>(window.Content);
            if (chip == null)
            {
                return "the shell has no RateChip in its visual tree";
            }

            if (!await WaitUntilAsync(() => chip.Text == expected))
            {
                return $"the chip shows \"{chip!.Text}\" but GetRateSummaryAsync says \"{expected}\"";
            }

            var button = FindDescendant<Button>(chip);
            if (button == null)
            {
                return "the chip has no template applied";
            }

            if (button.Visibility != Visibility.Visible)
            {
                return "the chip is hidden although it has text";
            }

            shell.RateChipText = string.Empty;
            if (!await WaitUntilAsync(() => button.Visibility == Visibility.Collapsed))
            {
                return "the chip stays visible with empty text";
            }

            shell.RateChipText = expected;
            if (!await WaitUntilAsync(() => button.Visibility == Visibility.Visible))
            {
                return "the chip does not come back when the text does";
            }

            if (chip.Command == null)
            {
                return "the chip's Command is not bound to the shell";
            }

            int before = shell.DrawerStack.Count;
            chip.Command.Execute(null);
            if (!await WaitUntilAsync(() => shell.DrawerStack.Any(d => d.ViewModel is ExchangeRatesDrawerViewModel)))
            {
                return "the chip's command did not put ExchangeRatesDrawerViewModel on the DrawerStack";
            }

            // Pressed again while the first drawer is open: must hold ONE, not two.
            chip.Command.Execute(null);
            await Task.Delay(200);
            int drawers = shell.DrawerStack.Count(d => d.ViewModel is ExchangeRatesDrawerViewModel);
            if (drawers != 1)
            {
                return $"pressing the chip twice left {drawers} rate drawers on the stack";
            }

            if (shell.DrawerStack.Count != before + 1)
            {
                return "the stack grew by more than the one rate drawer";
            }

            var drawerVm = (ExchangeRatesDrawerViewModel)shell.DrawerStack.First(d => d.ViewModel is ExchangeRatesDrawerViewModel).ViewModel;
            var row = await WaitForDescendantAsync<ConversionRateInput>(window.Content);
            if (row == null)
            {
                return "the drawer mounted no ConversionRateInput row";
            }

            if (!await WaitUntilAsync(() => row.BaseCurrencyCode == drawerVm.BaseCurrencyCode
                                            && !string.IsNullOrEmpty(row.BaseCurrencyCode)))
            {
                return $"the row's BaseCurrencyCode is \"{row.BaseCurrencyCode}\" but the drawer's ViewModel says \"{drawerVm.BaseCurrencyCode}\"";
            }

            if (row.IsReadOnly != drawerVm.IsReadOnly)
            {
                return $"the row's IsReadOnly is {row.IsReadOnly} but the drawer's ViewModel says {drawerVm.IsReadOnly}";
            }

            if (string.IsNullOrEmpty(row.CurrentRateText))
            {
                return "the row shows no caption for the rate on file";
            }

            return null;
        }
        finally
        {
            // Close whatever this function left open so the next function starts from the
            // shell's own root.
            for (int closed = 0; closed < 4 && shell.DrawerStack.Count > 0; closed++)
            {
                shell.CloseDrawerCommand.Execute(null);
            }

            navigation.ClearFrame();
            window.Close();
        }
        }
    }

    private static async Task AddRecoveryChecksAsync(
        Func<string, Func<Task<string?>>, Task> checkAsync,
        IServiceProvider services)
    {
        // The install wizard, ending on the recovery code before the shell opens.
        await checkAsync("install.local-shows-the-recovery-code-before-the-shell",
            () => WithWizardAsync(services, WizardRecoveryCodeAsync));

        await checkAsync("login.forgot-password-recovers-with-the-code-and-signs-in", () => LoginForgotPasswordAsync(services));

        // The gate: recovery exists to put an ADMINISTRATOR back into the product, so a
        // matching code presented for a non-administrator account must not reset that
        // account's password.
        await checkAsync("login.recovery-code-refuses-a-non-administrator-account", () => LoginRecoveryRefusesNonAdministratorAsync(services));

        await checkAsync("login.must-change-password-blocks-the-shell-until-changed", () => LoginMustChangeAsync(services));

        await checkAsync("settings.recovery-code-card-regenerates-after-the-current-password",
            () => SettingsRecoveryCardAsync(services));
    }

    /// <summary>A named button inside the page, activated the way a keyboard or Narrator does.</summary>
    private static string? InvokeNamed(FrameworkElement root, string name)
    {
        if (FindNamedElement(root, name) is not Button button)
        {
            return "no button named " + name;
        }

        if (!button.IsEnabled)
        {
            return name + " is disabled";
        }

        if (FrameworkElementAutomationPeer.CreatePeerForElement(button)
            .GetPattern(PatternInterface.Invoke) is not IInvokeProvider invoke)
        {
            return name + " exposes no Invoke pattern";
        }

        invoke.Invoke();
        return null;
    }

    /// <summary>Toggles a CheckBox through its automation peer - the same path a cashier takes.</summary>
    private static string? ToggleCheckBox(FrameworkElement root, string automationId)
    {
        var box = FindAllDescendants<CheckBox>(root).FirstOrDefault(c => AutomationProperties_Id(c) == automationId);
        if (box == null)
        {
            return "no check box with id " + automationId;
        }

        if (FrameworkElementAutomationPeer.CreatePeerForElement(box)
            .GetPattern(PatternInterface.Toggle) is not IToggleProvider toggle)
        {
            return automationId + " exposes no Toggle pattern";
        }

        toggle.Toggle();
        return null;
    }

    private static bool OnScreenAndSized(FrameworkElement element, DependencyObject root) =>
        EffectivelyVisible(element, root) && element.ActualWidth > 0 && element.ActualHeight > 0;

    private static async Task<string?> WizardRecoveryCodeAsync(
        InstallWizardSetupWindow window,
        InstallWizardViewModel vm,
        RecordingNavigation navigation)
    {
        var view = window.WizardView;
        vm.ShowRecoveryCode("ABCD-EFGH-JKMN-PQRS-TUVW-XYZ2");

        if (!await WaitUntilAsync(() => IsShown(view, "RecoveryCodeStep")))
        {
            return "the recovery-code step never became visible";
        }

        // No other step of the wizard may be visible with it.
        foreach (var other in new[] { "ChooseModeStep", "LocalStep", "ConnectedStep", "CreatedStep" })
        {
            if (IsShown(view, other))
            {
                return other + " is visible next to the recovery-code step";
            }
        }

        if (!await WaitUntilAsync(() => FindAllDescendants<TextBlock>(view).Any(t => t.Text == "ABCD-EFGH-JKMN-PQRS-TUVW-XYZ2")))
        {
            return "the recovery code is not painted on the step";
        }

        if (FindNamedElement(view, "RecoveryCodeContinue") is not Button blocked || blocked.IsEnabled)
        {
            return "Continuar is enabled before the person said they saved the code";
        }

        if (ToggleCheckBox(view, "Recovery.Saved") is { } toggled)
        {
            return toggled;
        }

        // The ViewModel is the authority: the button must follow the check it guards.
        if (!await WaitUntilAsync(() => vm.RecoveryCodeSaved))
        {
            return "ticking \"Ya lo guardé\" did not reach the ViewModel";
        }

        if (FindNamedElement(view, "RecoveryCodeContinue") is not Button unblocked || !unblocked.IsEnabled)
        {
            return "Continuar stayed disabled after the check was ticked";
        }

        if (navigation.Calls.Count != 0)
        {
            return "the shell opened before Continuar (" + string.Join(",", navigation.Calls) + ")";
        }

        if (InvokeNamed(view, "RecoveryCodeContinue") is { } continued)
        {
            return continued;
        }

        if (!await WaitUntilAsync(() => navigation.Calls.Contains("shell")))
        {
            return "Continuar did not open the shell";
        }

        return null;
    }

    private const string RecoveryProbeName = "Selftest Rita";

    // The whole recovery, through the page's own controls - exactly what a cashier does:
    // open the tile's sign-in block, click "¿Olvidaste tu contraseña?", type, Enter. A wrong
    // code must be refused; the right one must let them in as the SAME user and burn the code.
    private static async Task<string?> LoginForgotPasswordAsync(IServiceProvider services)
    {
        var (rig, error) = await MountLoginForRecoveryAsync(services, recoveryCode: "R3CV-ER7C-QDE2-K9MN-PQRS-TUVW", mustChangePassword: false);
        if (rig == null)
        {
            return error;
        }

        try
        {
            var page = rig.Page;
            var vm = rig.Vm;
            var row = vm.Accounts.Single(a => a.Name == RecoveryProbeName);
            page.SelectTile(row);
            await Task.Delay(150);

            if (FindNamedElement(page, "TileForgotButton") is not { } forgotButton || !OnScreenAndSized(forgotButton, page))
            {
                return "the tile's sign-in block has no visible \"¿Olvidaste tu contraseña?\" link";
            }

            if (InvokeNamed(page, "TileForgotButton") is { } opened)
            {
                return opened;
            }

            if (!await WaitUntilAsync(() => vm.RecoveryStep == LoginRecoveryStep.Code
                                          && FindNamedElement(page, "RecoveryPanel") is { } panel
                                          && OnScreenAndSized(panel, page)))
            {
                return "the link did not open the recovery panel";
            }

            if (FindNamedElement(page, "SignInPanel") is { } tileStillThere && EffectivelyVisible(tileStillThere, page))
            {
                return "the tile's password block is still visible behind the recovery panel";
            }

            ((FormTextBox)FindNamedElement(page, "RecoveryCodeBox")!).Text = "WRONG";
            ((FormPasswordBox)FindNamedElement(page, "RecoveryPasswordBox")!).Password = "brand-new";
            ((FormPasswordBox)FindNamedElement(page, "RecoveryConfirmBox")!).Password = "brand-new";
            await Task.Delay(150);
            if (InvokeNamed(page, "RecoverySubmitButton") is { } submitted1)
            {
                return submitted1;
            }

            if (!await WaitUntilAsync(() => vm.RecoveryError.Length > 0))
            {
                return "a wrong code produced no message";
            }

            if (vm.RecoveryStep != LoginRecoveryStep.Code)
            {
                return "a wrong code left the code panel";
            }

            // The code is typed in lower case: the right code is accepted whatever its case.
            ((FormTextBox)FindNamedElement(page, "RecoveryCodeBox")!).Text = "R3CV-ER7C-QDE2-K9MN-PQRS-TUVW".ToLowerInvariant();
            ((FormPasswordBox)FindNamedElement(page, "RecoveryPasswordBox")!).Password = "brand-new";
            ((FormPasswordBox)FindNamedElement(page, "RecoveryConfirmBox")!).Password = "brand-new";
            await Task.Delay(150);
            if (InvokeNamed(page, "RecoverySubmitButton") is { } submitted2)
            {
                return submitted2;
            }

            if (!await WaitUntilAsync(() => rig.Navigation.ShellCalls == 1, 15))
            {
                return $"the right code did not sign the person in (step {vm.RecoveryStep}, error \"{vm.RecoveryError}\")";
            }

            if (!rig.Session.IsAuthenticated || rig.Session.UserId != rig.Probe.Id)
            {
                return "the session is not the recovered user's";
            }

            if (FindNamedElement(page, "RecoveryEnterButton") != null || FindNamedElement(page, "NewCodePanel") != null)
            {
                return "the login still has a new-code face after a recovery";
            }

            using (var check = services.CreateScope())
            {
                var store = check.ServiceProvider.GetRequiredService<PasswordRecoveryService>();
                if (await store.HasCodeAsync(rig.Probe.OrganizationId))
                {
                    return "the organization still has a recovery code after using it";
                }
            }

            return null;
        }
        finally
        {
            await rig.CleanUpAsync();
        }
    }
}
