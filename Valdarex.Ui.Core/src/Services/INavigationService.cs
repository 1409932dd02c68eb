/*
 * Switches the single window between login, the shell and screens chosen by view model type.
 * ReloadShell and ShowOperatorConsole have empty default bodies, so implementations that skip them
 * do nothing.
 */
namespace Valdarex.Ui.Core.Services;

/// <summary>
/// Switches what the single app window shows.
/// </summary>
public interface INavigationService
{
    void NavigateTo<TViewModel>() where TViewModel : class;

    /// <summary>
    /// For the license screen, which opens while nothing behind it can be shown, and then opens on
    /// from there. Not a screen anyone deliberately navigates to from somewhere else.
    /// </summary>
    void NavigateTo(Type viewModelType);

    void ShowShell();
    void ShowLogin();

    /// <summary>Switch the shell to <paramref name="screen"/> and stamp the one-shot post-load announcement.</summary>
    void ReloadShell(Type screen, string announcement) { }

    /// <summary>The cashier-only chrome. No-op by default.</summary>
    void ShowOperatorConsole() { }
}
