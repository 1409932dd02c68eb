namespace Valdarex.Ui.Core.Services;

/// <summary>
/// Abstract navigation — view models ask to navigate, the hosting UI decides how.
/// </summary>
public interface INavigationService
{
    void NavigateTo<TViewModel>() where TViewModel : class;
    void NavigateTo(Type viewModelType);
    void ShowShell();
    void ShowLogin();

    /// <summary>
    /// Reemplaza el shell sin volver a la pantalla de inicio, navega a
    /// <paramref name="screen"/> y muestra <paramref name="announcement"/>.
    /// </summary>
    void ReloadShell(Type screen, string announcement) { }

    /// <summary>
    /// Abre la consola de operación como un shell propio, sin cerrar la sesión.
    /// </summary>
    void ShowOperatorConsole() { }
}
