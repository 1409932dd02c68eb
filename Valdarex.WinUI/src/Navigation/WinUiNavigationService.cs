/*
 * Turns a navigation request for a view-model type into a frame navigation. The registry supplies
 * the page type, and the view model is resolved from a new dependency-injection scope. Only one
 * scope is alive at a time: each navigation disposes the previous one, and ShowLogin disposes it
 * without making another. The frame and shell view model are attached later through SetFrame and
 * SetShell. Until a frame is set, or after ClearFrame, NavigateTo does nothing. Shell-level
 * requests pass straight to the presenter.
 */
using Microsoft.Extensions.DependencyInjection;

using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Shell;

namespace Valdarex.WinUI.Navigation;

/// <summary>
/// Wires <see cref="INavigationService" /> to a WinUI frame: each screen view model is resolved from
/// its own dependency-injection scope and shown by its registered page.
/// </summary>
public sealed class WinUiNavigationService(IServiceScopeFactory scopeFactory, ViewRegistry registry, IShellPresenter presenter) : INavigationService
{
    private INavigationFrame? _frame;
    private ShellViewModel? _shell;
    private IServiceScope? _currentScope;

    public void SetFrame(INavigationFrame frame)
        => _frame = frame;

    public void SetShell(ShellViewModel shell)
        => _shell = shell;

    public void ClearFrame()
    {
        _frame = null;
        if (_shell is not null) _shell.CurrentViewModel = null;
    }

    public void NavigateTo<TViewModel>()
        where TViewModel : class
        => NavigateTo(typeof(TViewModel));

    public void NavigateTo(Type viewModelType)
    {
        ArgumentNullException.ThrowIfNull(viewModelType);

        // With no frame attached the call returns silently, and the current scope and shell state
        // are left untouched.
        if (_frame is null)
        {
            return;
        }

        // The page is looked up before any scope is touched. An unregistered type throws here
        // while the current screen and its scope stay alive.
        var pageType = registry.PageFor(viewModelType);

        // The old scope is disposed before the new one is created, which releases the scoped
        // services of the previous screen.
        _currentScope?.Dispose();
        _currentScope = scopeFactory.CreateScope();
        var viewModel = _currentScope.ServiceProvider.GetRequiredService(viewModelType);

        _frame.Navigate(pageType, viewModel);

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
        // The frame and shell view model are cleared first. The scope is then disposed and nulled,
        // so no screen's services survive while the login is shown.
        ClearFrame();
        _currentScope?.Dispose();
        _currentScope = null;

        presenter.ShowLogin();
    }
}
