/*
 * Stands in for 008's WinUiNavigationService (INavigationService): each screen view model is
 * resolved from its own dependency-injection scope, as there, and shown on the console instead of
 * in a frame. The shell, login and operator console go through the presenter, as WinUI's do.
 */
using Microsoft.Extensions.DependencyInjection;
using Valdarex.Ui.Core.Services;
using Valdarex.WinUI.Navigation;

namespace Valdarex.HeadlessShell;

public sealed class ConsoleNavigation(IServiceScopeFactory scopeFactory, ConsoleScreens screens, IShellPresenter presenter)
    : INavigationService
{
    private IServiceScope? _currentScope;

    public void NavigateTo<TViewModel>()
        where TViewModel : class
        => NavigateTo(typeof(TViewModel));

    public void NavigateTo(Type viewModelType)
    {
        ArgumentNullException.ThrowIfNull(viewModelType);

        _currentScope?.Dispose();
        _currentScope = scopeFactory.CreateScope();
        screens.Open(viewModelType.Name, _currentScope.ServiceProvider.GetRequiredService(viewModelType));
    }

    public void ShowShell()
        => presenter.ShowShell();

    public void ReloadShell(Type screen, string announcement)
        => presenter.ReloadShell(screen, announcement);

    public void ShowOperatorConsole()
        => presenter.ShowOperatorConsole();

    public void ShowLogin()
    {
        _currentScope?.Dispose();
        _currentScope = null;

        presenter.ShowLogin();
    }
}
