/*
 * Stands in for Valdarex.WinUI's WinUiNavigationService (INavigationService): each screen view model is
 * resolved from its own dependency-injection scope, as there, and shown on the console instead of
 * in a frame. The shell, login and operator console go through the presenter, as WinUI's do. The shell
 * on show (handed in by the presenter, as ShellWindow hands in its own) follows the current screen.
 */
using Microsoft.Extensions.DependencyInjection;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Shell;
using Valdarex.WinUI.Navigation;

namespace Valdarex.HeadlessShell;

public sealed class ConsoleNavigation(IServiceScopeFactory scopeFactory, ConsoleScreens screens, IShellPresenter presenter)
    : INavigationService
{
    private IServiceScope? _currentScope;
    private ShellViewModel? _shell;

    public void SetShell(ShellViewModel shell)
        => _shell = shell;

    public void NavigateTo<TViewModel>()
        where TViewModel : class
        => NavigateTo(typeof(TViewModel));

    public void NavigateTo(Type viewModelType)
    {
        ArgumentNullException.ThrowIfNull(viewModelType);

        _currentScope?.Dispose();
        _currentScope = scopeFactory.CreateScope();
        var viewModel = _currentScope.ServiceProvider.GetRequiredService(viewModelType);
        screens.Open(viewModelType.Name, viewModel);

        if (_shell is not null) _shell.CurrentViewModel = viewModel;
    }

    public void ShowShell()
        => presenter.ShowShell();

    public void ReloadShell(Type screen, string announcement)
        => presenter.ReloadShell(screen, announcement);

    public void ShowOperatorConsole()
        => presenter.ShowOperatorConsole();

    public void ShowLogin()
    {
        if (_shell is not null) _shell.CurrentViewModel = null;
        _currentScope?.Dispose();
        _currentScope = null;

        presenter.ShowLogin();
    }
}
