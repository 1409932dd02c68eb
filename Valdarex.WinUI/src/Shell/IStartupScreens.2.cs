namespace Valdarex.WinUI.Shell;

/// <summary>
/// Abstraction over the app-level surfaces shown at startup: license activation,
/// the first-run install wizard, the main shell and the login screen.
/// </summary>
public interface IStartupScreens
{
    /// <summary>
    /// Shows the license-activation screen and invokes <paramref name="onActivated"/>
    /// once activation succeeds.
    /// </summary>
    void ShowActivation(System.Action onActivated);

    /// <summary>Shows the first-run install wizard.</summary>
    void ShowInstallWizard();

    /// <summary>Shows the main shell.</summary>
    void ShowShell();

    /// <summary>Shows the login screen.</summary>
    void ShowLogin();
}
