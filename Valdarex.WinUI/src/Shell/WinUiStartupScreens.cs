/*
 * The screens StartupFlow opens at launch, shown through the shell presenter so that the first
 * window is owned by the same switcher as every later one. The order is StartupFlow's: the install
 * wizard for a device not yet installed, licence activation before anything else when the licence
 * requires it, then the shell for a restored session or sign-in.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Valdarex.WinUI.Shell;

public sealed class WinUiStartupScreens : IStartupScreens
{
    private readonly WinUiShellPresenter _presenter;

    public WinUiStartupScreens(IServiceProvider services)
    {
        ArgumentNullException.ThrowIfNull(services);
        _presenter = services.GetRequiredService<WinUiShellPresenter>();
    }

    public void ShowActivation(Action onActivated) => _presenter.ShowActivation(onActivated);

    public void ShowInstallWizard() => _presenter.ShowInstallWizard();

    public void ShowShell() => _presenter.ShowShell();

    public void ShowLogin() => _presenter.ShowLogin();
}
