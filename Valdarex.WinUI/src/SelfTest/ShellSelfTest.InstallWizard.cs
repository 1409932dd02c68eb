namespace Valdarex.WinUI.SelfTest;

using System;
using System.IO;
using System.Threading.Tasks;
using Valdarex.Licensing.Abstractions;
using Valdarex.Ui.Core.Infrastructure.Auth;
using Valdarex.Ui.Core.Infrastructure.Data;
using Valdarex.Ui.Core.Infrastructure.Instances;
using Valdarex.Ui.Core.Infrastructure.Sync;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Services.Branding;
using Valdarex.Ui.Core.Views.Install;
using Valdarex.WinUI.Controls;
using Valdarex.WinUI.Services;
using Valdarex.WinUI.Shell;
using Valdarex.WinUI.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics;

/// <summary>Self-test checks of the shell windows: the install wizard and the instances.</summary>
public static partial class ShellSelfTest
{
    // ---- Instalar asistente -------------------------------------------------------------

    /// <summary>
    /// The install wizard: the startup decision, the first step and the per-step work. The paths below drive the
    /// real WinUI views and buttons of the real window.
    /// </summary>
    private static async Task AddInstallWizardChecksAsync(Func<string, Func<Task<string?>>, Task> checkAsync, IServiceProvider services)
    {
        await checkAsync("install.startup-opens-the-wizard-first-then-the-activation-then-the-session-or-the-login", () => Task.FromResult(StartupOpensTheWizard()));

        await checkAsync("install.a-clean-instance-is-named-first-and-the-license-is-asked-for-after-the-form", () => WithWizardAsync(services, WizardInstanceNameAndActivationAsync, new FakeInstances(string.Empty), FakeLicenseState.NotActivated()));
        await checkAsync("install.window-shows-step-one-with-both-mode-cards", () => WithWizardAsync(services, WizardStepOneAsync));
        await checkAsync("install.local-step-shows-four-fields-back-returns", () => WithWizardAsync(services, WizardLocalStepAsync));
        await checkAsync("install.empty-form-shows-org-required-and-short-password-shows-too-short", () => WithWizardAsync(services, (view, vm) => WizardLocalValidationAsync(services, view, vm)));
        await checkAsync("install.password-reaches-the-view-model-from-code-not-binding", () => WithWizardAsync(services, WizardPasswordAsync));
        await checkAsync("install.connected-step-failed-test-is-red-and-offers-local-mode", () => WithWizardAsync(services, WizardConnectedFailureAsync));
        await checkAsync("install.connected-step-asks-for-address-email-and-password", () => WithWizardAsync(services, WizardConnectedOptionsAsync));
        await checkAsync("install.local-path-reaches-activation-and-back", () => WithWizardAsync(services, (view, vm) => InstallWizardLocalFailureAsync(vm, view), new FakeInstances(string.Empty), FakeLicenseState.NotActivated()));
        // The presenter, the way the real app opens its windows: one wizard at a time, and a new wizard never stacks
        // on top of another.
        await checkAsync("install.presenter-closes-the-wizard-when-the-next-window-replaces-it", () => WizardPresenterClosesAsync(services));
    }

    /// <summary>
    /// Which window startup opens for each combination of session, users, license and activation.
    /// Returns the first mismatch, or null.
    /// </summary>
    private static string? StartupOpensTheWizard()
    {
        // No session and no users is an installation even on a device someone already activated.
        if (StartupWindow(false, true, true, false) != "wizard")
        {
            return "no session, no users opened [" + StartupWindow(false, true, true, false) + "], expected only the wizard";
        }

        // An unlicensed device without users is an installation: it activates inside the wizard.
        if (StartupWindow(false, true, false, false) != "wizard")
        {
            return "unlicensed, no users opened [" + StartupWindow(false, true, false, false) + "], expected the wizard (it activates inside)";
        }

        // A device that has users and no session is a login.
        if (StartupWindow(false, false, true, false) != "login")
        {
            return "licensed, no session, with users opened [" + StartupWindow(false, false, true, false) + "], expected the login";
        }
        if (StartupWindow(true, false, true, false) != "shell")
        {
            return "licensed, with a session opened [" + StartupWindow(true, false, true, false) + "], expected the shell";
        }

        // An unlicensed installed device opens the activation window first, and after activating continues to the
        // login or the shell.
        if (StartupWindow(false, false, false, false) != "activation")
        {
            return "unlicensed, installed opened [" + StartupWindow(false, false, false, false) + "], expected the activation window first";
        }
        if (StartupWindow(false, false, false, true) != "activation>login")
        {
            return "after activating, an installed device without a session did not continue to the login";
        }
        if (StartupWindow(true, false, false, true) != "activation>shell")
        {
            return "after activating, an installed device with a session did not continue to the shell";
        }
        return null;
    }

    /// <summary>
    /// Builds the real InstallWizardSetupWindow over the real InstallWizardViewModel and real services, lets the window
    /// lay out and bind (VisualTreeHelper.GetChildrenCount greater than zero), runs body and closes the window.
    /// Returns the failure message body returns, or null.
    /// </summary>
    private static async Task<string?> WithWizardAsync(
        IServiceProvider services,
        Func<InstallWizardSetupWindow, InstallWizardViewModel, RecordingNavigation, Task<string?>> body,
        IInstanceService? instances = null,
        ILicenseStateService? licenseState = null)
    {
        RestoreSessionIfNeeded(services);
        using IServiceScope scope = services.CreateScope();
        IServiceProvider wizard = scope.ServiceProvider;
        RecordingNavigation navigation = new();

        // The license state and the instances may be replaced by the caller's fakes.
        InstallWizardViewModel vm = new(
            wizard.GetRequiredService<LocalInstallService>(),
            wizard.GetRequiredService<ServerConnection>(),
            wizard.GetRequiredService<ServerEnrollmentClient>(),
            licenseState ?? wizard.GetRequiredService<ILicenseStateService>(),
            wizard.GetRequiredService<IMachineFingerprint>(),
            instances ?? wizard.GetRequiredService<IInstanceService>(),
            wizard.GetRequiredService<ISessionService>(),
            navigation,
            wizard.GetRequiredService<ILocalizationService>(),
            wizard.GetRequiredService<BusinessIconService>(),
            wizard.GetRequiredService<IFilePicker>(),
            wizard.GetRequiredService<IProductImageEncoder>(),
            null,
            null);

        InstallWizardSetupWindow window = new(vm, wizard.GetRequiredService<WinUiThemeService>(), wizard.GetRequiredService<ILocalizationService>());

        // Off screen while the checks run.
        window.AppWindow.Move(new PointInt32(-8000, -8000));
        window.Activate();

        try
        {
            InstallWizardContent view = window.WizardView;

            // Laid out and bound: VisualTreeHelper.GetChildrenCount greater than zero.
            if (!await WaitUntilAsync(() => view.XamlRoot != null && VisualTreeHelper.GetChildrenCount(view) > 0, 2))
            {
                return "the wizard window never laid out";
            }

            // The window renders this wizard, bound to the ViewModel it was given.
            if (view.ViewModel != vm)
            {
                return "the window's wizard view is not bound to the ViewModel it was given";
            }

            return await body(window, vm, navigation);
        }
        finally
        {
            window.Close();
        }
    }

    /// <summary>WithWizardAsync for a check that needs only the wizard view and its ViewModel.</summary>
    private static Task<string?> WithWizardAsync(
        IServiceProvider services,
        Func<InstallWizardContent, InstallWizardViewModel, Task<string?>> body,
        IInstanceService? instances = null,
        ILicenseStateService? licenseState = null)
    {
        return WithWizardAsync(services, (window, vm, _) => body(window.WizardView, vm), instances, licenseState);
    }

    /// <summary>Whether the named element of the wizard view exists and is visible.</summary>
    private static bool IsShown(InstallWizardContent view, string name)
    {
        FrameworkElement? element = FindNamedElement(view, name);
        return element != null && element.Visibility == Visibility.Visible;
    }

    /// <summary>Only the expected step panel is visible; returns the first panel that is not as expected, or null.</summary>
    private static string? StepVisibilityFailure(InstallWizardContent view, string expectedStep)
    {
        string[] steps = { "InstanceNamePanel", "ChooseModePanel", "LocalPanel", "ConnectedPanel", "ChooseOrganizationPanel", "ActivationPanel", "RecoveryCodePanel" };
        string expected = expectedStep + "Panel";
        foreach (string step in steps)
        {
            bool shown = IsShown(view, step);
            if (shown != (step == expected))
            {
                return $"on the {expectedStep} step, {step} is {(shown ? "visible" : "hidden")}";
            }
        }
        return null;
    }

    /// <summary>The wizard starts on the mode step with both cards, and the connected card opens the connected step.</summary>
    private static async Task<string?> WizardStepOneAsync(InstallWizardContent view, InstallWizardViewModel vm)
    {
        if (vm.Step != InstallWizardStep.ChooseMode)
        {
            return "the wizard did not start on the mode step";
        }
        if (StepVisibilityFailure(view, "ChooseMode") is { } steps)
        {
            return steps;
        }
        foreach (string card in new[] { "ModeLocalCard", "ModeConnectedCard" })
        {
            if (FindNamedElement(view, card) is not Button { Visibility: Visibility.Visible })
            {
                return "the " + card + " card is missing or hidden";
            }
        }
        if (await InvokeAsync(view, "ModeConnectedCard") is { } message)
        {
            return message;
        }
        return await WaitUntilAsync(() => vm.Step == InstallWizardStep.Connected && IsShown(view, "ConnectedPanel"), 2) ? null
            : "pressing the Conectado card did not show the connected step";
    }

    /// <summary>The local card opens the local step with its fields, and Back returns to the mode cards.</summary>
    private static async Task<string?> WizardLocalStepAsync(InstallWizardContent view, InstallWizardViewModel vm)
    {
        if (await InvokeAsync(view, "ModeLocalCard") is { } card)
        {
            return card;
        }
        if (!await WaitUntilAsync(() => vm.Step == InstallWizardStep.Local && IsShown(view, "LocalPanel"), 2))
        {
            return "pressing the Local card did not show the local step";
        }
        if (StepVisibilityFailure(view, "Local") is { } steps)
        {
            return steps;
        }
        foreach (string field in new[] { "OrganizationNameBox", "AdminNameBox", "AdminEmailBox" })
        {
            if (FindNamedElement(view, field) is not TextBox)
            {
                return "the local step has no " + field;
            }
        }
        if (FindNamedElement(view, "LocalPasswordBox") is not PasswordBox)
        {
            return "the local step has no password box";
        }
        if (await InvokeAsync(view, "LocalActionsBack") is { } back)
        {
            return back;
        }
        return await WaitUntilAsync(() => vm.Step == InstallWizardStep.ChooseMode && IsShown(view, "ChooseModePanel") && !IsShown(view, "LocalPanel"), 2) ? null
            : "Atras did not return to the mode cards";
    }

    /// <summary>An empty form asks for the organization and a short password is rejected, without provisioning.</summary>
    private static async Task<string?> WizardLocalValidationAsync(IServiceProvider services, InstallWizardContent view, InstallWizardViewModel vm)
    {
        ILocalizationService loc = services.GetRequiredService<ILocalizationService>();
        vm.SelectLocalCommand.Execute(null);
        vm.OrganizationName = string.Empty;
        if (!await WaitUntilAsync(() => IsShown(view, "LocalPanel"), 2))
        {
            return "the local step never showed";
        }
        if (await InvokeAsync(view, "LocalActionsConfirm") is { } emptyConfirm)
        {
            return emptyConfirm;
        }
        if (!await WaitUntilAsync(() => vm.HasError, 2))
        {
            return "Crear organizacion with an empty form raised no error";
        }
        if (vm.ErrorMessage != loc.Get("Str_Install_OrgNameRequired"))
        {
            return "the empty form said \"" + vm.ErrorMessage + "\", expected the organization-required message";
        }
        if (vm.IsBusy)
        {
            return "an invalid form started provisioning";
        }

        if (FindNamedElement(view, "ErrorText") is not TextBlock errorText
            || errorText.Visibility != Visibility.Visible
            || errorText.Text != vm.ErrorMessage)
        {
            return "the error is in the ViewModel but the step does not show it";
        }

        ((TextBox)FindNamedElement(view, "OrganizationNameBox")!).Text = "Guard business";
        ((TextBox)FindNamedElement(view, "AdminNameBox")!).Text = "Guard admin";
        ((TextBox)FindNamedElement(view, "AdminEmailBox")!).Text = "guard@example.test";
        if (!await WaitUntilAsync(() => vm.OrganizationName == "Guard business" && vm.AdminName == "Guard admin" && vm.AdminEmail == "guard@example.test", 2))
        {
            return "typing in the boxes never reached the ViewModel (the bindings are not two-way)";
        }

        ((PasswordBox)FindNamedElement(view, "LocalPasswordBox")!).Password = "12345";
        await Task.Yield();
        vm.HasError = false;
        if (await InvokeAsync(view, "LocalActionsConfirm") is { } shortConfirm)
        {
            return shortConfirm;
        }
        if (!await WaitUntilAsync(() => vm.HasError, 2))
        {
            return "a 5-character password raised no error";
        }
        if (vm.ErrorMessage != loc.Get("Str_Users_PasswordTooShort"))
        {
            return "a 5-character password said \"" + vm.ErrorMessage + "\", expected Str_Users_PasswordTooShort";
        }
        return vm.IsBusy ? "a short password started provisioning" : null;
    }

    /// <summary>
    /// A second wizard replaces the first instead of stacking on top of it. Drives the real WinUiShellPresenter the
    /// same way the app does: the presenter owns one window and closes it when it opens the next.
    /// </summary>
    private static async Task<string?> WizardPresenterClosesAsync(IServiceProvider services)
    {
        RestoreSessionIfNeeded(services);
        WinUiShellPresenter presenter = new(services, services.GetRequiredService<IDrawerHost>());
        Microsoft.UI.Xaml.Window? first = null, second = null;
        bool firstClosed = false;

        try
        {
            presenter.ShowInstallWizard();
            first = presenter.CurrentWindow;
            if (first is not InstallWizardSetupWindow)
            {
                return "ShowInstallWizard did not make the wizard the current window";
            }

            // Off screen while the check runs.
            first.AppWindow.Move(new PointInt32(-8000, -8000));
            first.Closed += (_, _) => firstClosed = true;

            presenter.ShowInstallWizard();
            second = presenter.CurrentWindow;
            second?.AppWindow.Move(new PointInt32(-8000, -8000));

            if (first == second || second is not InstallWizardSetupWindow)
            {
                return "a second ShowInstallWizard did not replace the current window";
            }
            if (!await WaitUntilAsync(() => firstClosed, 2))
            {
                return "the replaced wizard window was left open";
            }

            return null;
        }
        finally
        {
            first?.Close();
            second?.Close();
        }
    }

    /// <summary>
    /// Selects the local step and proves that setting the password box's Password reaches the ViewModel.
    /// </summary>
    private static async Task<string?> WizardPasswordAsync(InstallWizardContent view, InstallWizardViewModel vm)
    {
        vm.SelectLocalCommand.Execute(null);
        if (!await WaitUntilAsync(() => IsShown(view, "LocalPanel"), 2))
        {
            return "the local step never showed";
        }
        if (EnteredAdminPassword(vm).Length != 0)
        {
            return "the ViewModel started with a password";
        }

        PasswordBox box = (PasswordBox)FindNamedElement(view, "LocalPasswordBox")!;
        box.Password = "abc";
        if (!await WaitUntilAsync(() => EnteredAdminPassword(vm) == "abc", 2))
        {
            return "typing in the password box never reached AdminPassword";
        }

        // A second edit still reaches it: the box keeps forwarding after the first change.
        box.Password = "abcdef0";
        return await WaitUntilAsync(() => EnteredAdminPassword(vm) == "abcdef0", 2) ? null : "a second edit did not reach AdminPassword";
    }

    /// <summary>The connected step asks for the server address, the email and the password only.</summary>
    private static async Task<string?> WizardConnectedOptionsAsync(InstallWizardContent view, InstallWizardViewModel vm)
    {
        if (await InvokeAsync(view, "ModeConnectedCard") is { } card)
        {
            return card;
        }
        if (!await WaitUntilAsync(() => IsShown(view, "ConnectedPanel"), 2))
        {
            return "the connected step never showed";
        }

        foreach (string field in new[] { "ServerUrlBox", "TestConnectionButton", "JoinEmailBox", "JoinPasswordBox" })
        {
            if (FindNamedElement(view, field) == null)
            {
                return "the connected step has no " + field;
            }
        }
        foreach (string removed in new[] { "ConnectedCreateOption", "ConnectedJoinOption", "OrganizationCodeBox", "ConnectedCreateFields" })
        {
            if (FindNamedElement(view, removed) != null)
            {
                return "the connected step still has " + removed;
            }
        }
        if (vm.ServerUrl.Length != 0)
        {
            return "the server address was pre-filled with \"" + vm.ServerUrl + "\"";
        }

        TextBox? email = FindNamedElement(view, "JoinEmailBox") as TextBox;
        if (email == null)
        {
            return "no email box";
        }
        email.Text = "guard@example.test";
        if (!await WaitUntilAsync(() => vm.AdminEmail == "guard@example.test", 2))
        {
            return "the email box is not bound to the ViewModel";
        }

        if (await InvokeAsync(view, "ConnectedActionsBack") is { } back)
        {
            return back;
        }
        return await WaitUntilAsync(() => vm.Step == InstallWizardStep.ChooseMode && IsShown(view, "ChooseModePanel"), 2) ? null
            : "Atras from the connected step did not return to the choice";
    }

    /// <summary>A malformed URL fails the test: the ViewModel reports an unreachable server and the view paints it red.</summary>
    private static async Task<string?> WizardConnectedFailureAsync(InstallWizardContent view, InstallWizardViewModel vm)
    {
        if (await InvokeAsync(view, "ModeConnectedCard") is { } card)
        {
            return card;
        }
        if (!await WaitUntilAsync(() => IsShown(view, "ConnectedPanel"), 2))
        {
            return "the connected step never showed";
        }

        TextBox? url = FindNamedElement(view, "ServerUrlBox") as TextBox;
        if (url == null)
        {
            return "no server URL box";
        }
        if (FindNamedElement(view, "TestConnectionButton") is not Button)
        {
            return "no Probar conexion button";
        }
        if (IsShown(view, "UseLocalInsteadButton"))
        {
            return "the local-mode link is visible before any test";
        }

        url.Text = "this is not a url";
        if (!await WaitUntilAsync(() => vm.ServerUrl == "this is not a url", 2))
        {
            return "the URL box is not bound to the ViewModel";
        }
        if (await InvokeAsync(view, "TestConnectionButton") is { } testMessage)
        {
            return testMessage;
        }
        if (!await WaitUntilAsync(() => vm.ConnectionTested, 2))
        {
            return "the connection test never finished";
        }

        if (vm.ConnectionOk)
        {
            return "a malformed URL reported a reachable server";
        }
        if (!await WaitUntilAsync(() => IsShown(view, "ConnectionFailedText"), 2))
        {
            return "the failed status is not visible";
        }
        TextBlock? failed = FindNamedElement(view, "ConnectionFailedText") as TextBlock;
        if (failed == null || string.IsNullOrEmpty(failed.Text) || failed.Text != vm.ConnectionStatus)
        {
            return "the failed status does not show the ViewModel's message";
        }
        if (failed.Foreground is not SolidColorBrush fail || fail.Color != ((SolidColorBrush)Microsoft.UI.Xaml.Application.Current.Resources["DangerBrush"]).Color)
        {
            return "the failed status is not painted with the danger brush";
        }
        if (IsShown(view, "ConnectionOkText"))
        {
            return "the success status is visible after a failure";
        }
        if (!IsShown(view, "UseLocalInsteadButton"))
        {
            return "the \"usar modo local\" link did not appear after a failed test";
        }

        // The link opens the local step by the user's own choice.
        if (await InvokeAsync(view, "UseLocalInsteadButton") is { } back)
        {
            return back;
        }
        return await WaitUntilAsync(() => vm.Step == InstallWizardStep.Local && IsShown(view, "LocalPanel"), 2) ? null
            : "the \"usar modo local\" link did not open the local step";
    }

    // ---- Instancias ---------------------------------------------------------------------

    /// <summary>The login lists the instances and the window title carries the instance name.</summary>
    private static async Task AddInstanceChecksAsync(Func<string, Func<Task<string?>>, Task> checkAsync, IServiceProvider services)
    {
        await checkAsync("instances.login-lists-the-instances-and-offers-a-new-one", () => LoginListsInstancesAsync(services));
        await checkAsync("instances.window-title-carries-the-instance-name", () => WindowTitleCarriesTheNameAsync(services));
    }

    /// <summary>
    /// The run works in a sandbox: no instance path points inside the real data folder, and the real folder's
    /// fingerprint is the same after the run as before it.
    /// </summary>
    private static Task AddInstanceIsolationCheckAsync(Func<string, Func<Task<string?>>, Task> checkAsync)
    {
        return checkAsync("instances.self-test-never-touches-the-real-session-device-or-license", () =>
        {
            if (string.Equals(Path.GetFullPath(InstanceLocation.Root), Path.GetFullPath(InstanceLocation.RealRoot), StringComparison.OrdinalIgnoreCase))
            {
                return Task.FromResult<string?>("the run works in the REAL ValdarexPOS folder: the sandbox was never applied");
            }

            string realFolder = Path.GetFullPath(InstanceLocation.RealRoot) + Path.DirectorySeparatorChar;
            foreach (string path in new[]
            {
                InstanceLocation.DatabasePath,
                InstanceLocation.SessionPath,
                InstanceLocation.DeviceConfigPath,
                InstanceLocation.ServerCredentialPath,
                InstanceLocation.LicensePath,
                InstanceLocation.TimeAnchorPath,
                InstanceLocation.BackupsDirectory,
                InstanceLocation.BrandingDirectory,
                InstanceLocation.Registry.RegistryPath,
            })
            {
                if (Path.GetFullPath(path).StartsWith(realFolder, StringComparison.OrdinalIgnoreCase))
                {
                    return Task.FromResult<string?>(path + " is inside the real ValdarexPOS folder");
                }
            }

            string? before = SelfTestSandbox.RealFingerprintAtStart;
            string? after = SelfTestSandbox.FingerprintReal();
            string? failure = before == null
                ? "the sandbox recorded no fingerprint of the real folder to compare with"
                : before == after
                    ? null
                    : $"the real ValdarexPOS folder changed during the run (instances.json, database, session, device, credential or license): before [{before}], after [{after}]";
            return Task.FromResult(failure);
        });
    }
}
