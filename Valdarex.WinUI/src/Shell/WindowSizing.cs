/*
 * The smallest size a window can be dragged to. The sizes are given in device-independent pixels,
 * as the layouts measure them, and handed to the window's presenter in physical pixels at the
 * window's own DPI.
 */
using System.Runtime.InteropServices;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using WinRT.Interop;

namespace Valdarex.WinUI.Shell;

public static class WindowSizing
{
    /// <summary>
    /// Keeps <paramref name="window"/> at least <paramref name="minWidth"/> by
    /// <paramref name="minHeight"/> device-independent pixels. A window that does not use the
    /// overlapped presenter is left as it is.
    /// </summary>
    public static void ApplyMinimumSize(Window window, int minWidth, int minHeight)
    {
        ArgumentNullException.ThrowIfNull(window);

        if (window.AppWindow.Presenter is not OverlappedPresenter presenter)
        {
            return;
        }

        var scale = ScaleOf(window);
        presenter.PreferredMinimumWidth = (int)Math.Ceiling(minWidth * scale);
        presenter.PreferredMinimumHeight = (int)Math.Ceiling(minHeight * scale);
    }

    /// <summary>Physical pixels per device-independent pixel for the monitor the window is on.</summary>
    internal static double ScaleOf(Window window)
    {
        var dpi = GetDpiForWindow(WindowNative.GetWindowHandle(window));
        return dpi == 0 ? 1d : dpi / 96d;
    }

    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(IntPtr hwnd);
}
