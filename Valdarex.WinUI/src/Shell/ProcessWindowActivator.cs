/*
 * Brings this process's window to the front: a second start of the same instance signals the
 * running one instead of opening its own window, and the running one answers by showing itself.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Valdarex.WinUI.Shell;

public static class ProcessWindowActivator
{
    private const int SwRestore = 9;

    /// <summary>
    /// Restores the process's main window when it is minimised and gives it the foreground. Does
    /// nothing while the process has no window.
    /// </summary>
    public static void BringToFront()
    {
        using var process = Process.GetCurrentProcess();
        var handle = process.MainWindowHandle;
        if (handle == IntPtr.Zero)
        {
            return;
        }

        if (IsIconic(handle))
        {
            ShowWindow(handle, SwRestore);
        }

        SetForegroundWindow(handle);
    }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool IsIconic(IntPtr hwnd);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool ShowWindow(IntPtr hwnd, int command);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetForegroundWindow(IntPtr hwnd);
}
