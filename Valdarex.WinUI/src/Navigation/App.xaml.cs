namespace Valdarex.WinUI.Navigation;

/// <summary>
/// Decides which top-level content the window shows: the shell, the login or the operator console.
/// </summary>
public interface IShellPresenter
{
    void ShowShell();

    void ShowLogin();

    void ReloadShell(Type screen, string announcement) { }

    void ShowOperatorConsole() { }
}
