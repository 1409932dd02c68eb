using Valdarex.Ui.Core.Services;

namespace Valdarex.WinUI.Shell;

/// <summary>
/// The startup decision: a device that still needs installing goes to the
/// install wizard; a licence state that requires activation goes to
/// activation; otherwise a restored session goes to the shell and anything
/// else goes to login.
/// </summary>
public static class StartupFlow
{
    public static void Run(
        ILicenseStateService licenseState,
        Func<bool> restoreSession,
        Func<bool> deviceNeedsInstall,
        IStartupScreens screens)
    {
        ArgumentNullException.ThrowIfNull(licenseState);
        ArgumentNullException.ThrowIfNull(restoreSession);
        ArgumentNullException.ThrowIfNull(deviceNeedsInstall);
        ArgumentNullException.ThrowIfNull(screens);

        if (deviceNeedsInstall())
        {
            screens.ShowInstallWizard();
            return;
        }

        if (StartupGate.RequiresActivation(licenseState.Current))
        {
            screens.ShowActivation(() => Continue(restoreSession, screens));
            return;
        }

        Continue(restoreSession, screens);
    }

    private static void Continue(Func<bool> restoreSession, IStartupScreens screens)
    {
        if (restoreSession())
            screens.ShowShell();
        else
            screens.ShowLogin();
    }
}
