/*
 * Stands in for Valdarex.WinUI's WinUiStartupScreens (IStartupScreens) and WinUiShellPresenter (IShellPresenter),
 * neither of which Valdarex.WinUI holds: the install wizard, licence activation, login, shell and operator
 * console open as console screens over the same view models their windows bind. Activation goes on
 * only once the licence view model reports a valid licence, as LicenseActivationWindow does.
 */
using Microsoft.Extensions.DependencyInjection;
using Valdarex.Ui.Core.Operator;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Shell;
using Valdarex.Ui.Core.Views.Install;
using Valdarex.Ui.Core.Views.License;
using Valdarex.Ui.Core.Views.Login;
using Valdarex.WinUI.Navigation;
using Valdarex.WinUI.Shell;

namespace Valdarex.HeadlessShell;

public sealed class ConsoleStartupScreens(IServiceProvider services, ConsoleScreens screens) : IStartupScreens, IShellPresenter
{
    public const string InstallWizard = "install wizard";
    public const string Activation = "activation";
    public const string Login = "login";
    public const string Shell = "shell";
    public const string OperatorConsole = "operator console";

    // The scope of the login screen or shell on show, as WinUiShellPresenter keeps it: the next of
    // either ends it, so each sign-in reads the stored accounts as they are now.
    private IServiceScope? _shellScope;

    public void ShowInstallWizard() =>
        screens.Open(InstallWizard, services.GetRequiredService<InstallWizardViewModel>());

    public void ShowActivation(Action onActivated)
    {
        ArgumentNullException.ThrowIfNull(onActivated);

        var viewModel = services.GetRequiredService<LicenseViewModel>();
        viewModel.Initialize();
        var activated = false;
        viewModel.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(LicenseViewModel.IsValid) && viewModel.IsValid && !activated)
            {
                activated = true;
                onActivated();
            }
        };
        screens.Open(Activation, viewModel);
    }

    public void ShowLogin()
    {
        _shellScope?.Dispose();
        _shellScope = services.CreateScope();
        var viewModel = _shellScope.ServiceProvider.GetRequiredService<LoginViewModel>();
        screens.Open(Login, viewModel, viewModel.InitializeAsync);
    }

    public void ShowShell() => OpenShell(screen: null, announcement: null);

    public void ReloadShell(Type screen, string announcement) => OpenShell(screen, announcement);

    // As WinUiShellPresenter.OpenShell: the shell lands on its start screen (or the dashboard) and
    // hooks its launchers and refreshes as its window loads (ShellWindow calls Initialize).
    private void OpenShell(Type? screen, string? announcement)
    {
        _shellScope?.Dispose();
        _shellScope = services.CreateScope();
        var shell = _shellScope.ServiceProvider.GetRequiredService<ShellViewModel>();
        shell.StartScreen = screen;
        shell.StartAnnouncement = announcement;
        services.GetRequiredService<IDrawerHost>().SetShell(shell);
        services.GetRequiredService<ConsoleNavigation>().SetShell(shell);
        screens.Open(Shell, shell, () => { shell.Initialize(); return Task.CompletedTask; });
    }

    public void ShowOperatorConsole() =>
        screens.Open(OperatorConsole, services.GetRequiredService<OperatorConsoleViewModel>());
}
