/*
 * Contract for showing activation, install wizard, shell or login; activation takes a callback.
 */
using System;

namespace Valdarex.WinUI.Shell;

public interface IStartupScreens
{
    void ShowActivation(Action onActivated);

    void ShowInstallWizard();

    void ShowShell();

    void ShowLogin();
}
