using Valdarex.Ui.Core.Shell;

namespace Valdarex.WinUI.SelfTest;

public static partial class ShellSelfTest
{
    /// <summary>
    /// Leaves the shell as a check found it: closes the open drawers, top first, then gives the command
    /// that opened one (<paramref name="pending"/>, if any) up to two seconds to finish now that its drawer
    /// is gone.
    /// </summary>
    private static async Task CloseDrawersAsync(ShellViewModel shell, Task? pending = null)
    {
        for (var tries = 0; shell.DrawerStack.Count > 0 && tries < 40; tries++)
        {
            var before = shell.DrawerStack.Count;
            shell.CloseDrawerCommand.Execute(null);
            for (var wait = 0; shell.DrawerStack.Count >= before && wait < 20; wait++) await Task.Delay(50);
        }

        if (pending is not null) await Task.WhenAny(pending, Task.Delay(TimeSpan.FromSeconds(2)));
    }
}
