/*
 * Polling helpers that let the self-test wait for UI state it cannot await, plus a loop that
 * empties the shell's drawer stack one close at a time.
 */
using Valdarex.Ui.Core.Shell;

namespace Valdarex.WinUI.SelfTest;

public static partial class ShellSelfTest
{
    // Deadline-bounded polling for a condition driven by an OS/WinRT event
    // this code cannot await directly.
    private static async Task<bool> WaitUntilAsync(System.Func<bool> condition, int seconds = 2)
    {
        var deadline = System.DateTime.UtcNow.AddSeconds(seconds);
        while (System.DateTime.UtcNow < deadline)
        {
            if (condition())
                return true;
            await Task.Delay(20);
        }

        // One last check after the deadline, so a condition that turned true during the final
        // delay still counts.
        return condition();
    }

    private static async Task CloseAllDrawersAsync(ShellViewModel shell)
    {
        while (shell.DrawerStack.Count > 0)
        {
            var before = shell.DrawerStack.Count;
            shell.CloseDrawerCommand.Execute(null);
            await WaitUntilAsync(() => shell.DrawerStack.Count < before);
        }
    }

    private static async System.Threading.Tasks.Task<bool> WaitLongAsync(System.Func<bool> condition)
    {
        // Same polling as WaitUntilAsync, but with a fixed ten-second deadline for slower layout
        // changes.
        var deadline = System.DateTime.UtcNow.AddSeconds(10);
        while (System.DateTime.UtcNow < deadline)
        {
            if (condition())
                return true;
            await System.Threading.Tasks.Task.Delay(20);
        }
        return condition();
    }
}
