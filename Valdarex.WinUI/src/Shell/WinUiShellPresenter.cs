/*
 * The window switcher: the application shows one top-level window at a time (install wizard,
 * licence activation, sign-in, shell or operator console), and every switch goes through here.
 * Present activates the next window before it closes the one it replaces, so the application
 * never runs out of windows between the two. The shell and sign-in each get a dependency-injection
 * scope of their own, which lives as long as their window; the drawer host is pointed at each new shell.
 */
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Operator;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Shell;
using Valdarex.Ui.Core.Views.Install;
using Valdarex.Ui.Core.Views.License;
using Valdarex.Ui.Core.Views.Login;
using Valdarex.WinUI.Navigation;
using Valdarex.WinUI.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;

namespace Valdarex.WinUI.Shell;

public sealed class WinUiShellPresenter : IShellPresenter
{
    private readonly IServiceProvider _services;
    private readonly IDrawerHost _drawerHost;

    /// <summary>The scope of the shell or sign-in on screen; null while another window shows.</summary>
    private IServiceScope? _shellScope;

    public WinUiShellPresenter(IServiceProvider services, IDrawerHost drawerHost)
    {
        _services = services;
        _drawerHost = drawerHost;
    }

    /// <summary>The window on screen, or null before the first one opens.</summary>
    public Window? CurrentWindow { get; private set; }

    /// <summary>Opens the install wizard in place of the current window.</summary>
    public void ShowInstallWizard()
    {
        var viewModel = _services.GetRequiredService<InstallWizardViewModel>();
        Present(new InstallWizardSetupWindow(viewModel, Theme, Localization), scope: null);
    }

    /// <summary>
    /// Opens licence activation in place of the current window. <paramref name="onActivated"/>
    /// runs once the licence validates; closing through Exit ends the application.
    /// </summary>
    public void ShowActivation(Action onActivated)
    {
        ArgumentNullException.ThrowIfNull(onActivated);

        var viewModel = _services.GetRequiredService<LicenseViewModel>();
        Present(
            new LicenseActivationWindow(viewModel, Theme, Localization, onActivated, () => Application.Current.Exit()),
            scope: null);
    }

    public void ShowLogin()
    {
        var scope = _services.CreateScope();
        var viewModel = scope.ServiceProvider.GetRequiredService<LoginViewModel>();
        Present(new LoginWindow(viewModel, Theme, Localization), scope);
    }

    public void ShowShell() => OpenShell(screen: null, announcement: null);

    /// <summary>
    /// Rebuilds the shell on <paramref name="screen"/> (a language switch does this, so every
    /// string is loaded again), announcing <paramref name="announcement"/> once it shows.
    /// </summary>
    public void ReloadShell(Type screen, string announcement) => OpenShell(screen, announcement);

    public void ShowOperatorConsole()
    {
        var window = ActivatorUtilities.CreateInstance<OperatorConsoleWindow>(
            _services, _services.GetRequiredService<OperatorConsoleViewModel>());
        Present(window, scope: null);
    }

    /// <summary>
    /// Takes <paramref name="window"/>, opened elsewhere, as the current window without
    /// activating or closing anything; null forgets the current one.
    /// </summary>
    public void Adopt(Window? window) => CurrentWindow = window;

    private void OpenShell(Type? screen, string? announcement)
    {
        var scope = _services.CreateScope();
        try
        {
            var shell = scope.ServiceProvider.GetRequiredService<ShellViewModel>();
            shell.StartScreen = screen;
            shell.StartAnnouncement = announcement;
            _drawerHost.SetShell(shell);

            var window = ActivatorUtilities.CreateInstance<ShellWindow>(scope.ServiceProvider, shell);
            Present(window, scope);
        }
        catch
        {
            scope.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Shows <paramref name="next"/>, then closes the window it replaces and ends that window's
    /// shell scope, if it had one.
    /// </summary>
    private void Present(Window next, IServiceScope? scope)
    {
        var previous = CurrentWindow;
        var previousScope = _shellScope;

        CurrentWindow = next;
        _shellScope = scope;
        // A window the user closes is no longer current, and its shell scope ends with it.
        next.Closed += (_, _) =>
        {
            if (!ReferenceEquals(CurrentWindow, next))
            {
                return;
            }

            CurrentWindow = null;
            _shellScope?.Dispose();
            _shellScope = null;
        };
        next.Activate();

        if (previous is not null && !ReferenceEquals(previous, next))
        {
            previous.Close();
        }

        previousScope?.Dispose();
    }

    private WinUiThemeService Theme => _services.GetRequiredService<WinUiThemeService>();

    private ILocalizationService Localization => _services.GetRequiredService<ILocalizationService>();
}
