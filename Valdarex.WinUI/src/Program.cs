using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Velopack;

namespace Valdarex.WinUI;

// Plain main: run the Velopack hooks, then start the app.
public static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (ReferenceEquals(e.ExceptionObject, _reportedStartupError))
                return;
            if (StartupCheck.IsRequested(Environment.GetCommandLineArgs()))
                StartupCheck.Fail(e.ExceptionObject);
            ReportFatal(e.ExceptionObject);
        };
        try
        {
            // Velopack's install/update hooks: they act only on its own --veloapp-* switches
            // and return at once otherwise.
            VelopackApp.Build().Run();

            // Armed as early as possible, so a start that hangs still fails the check.
            if (StartupCheck.IsRequested(Environment.GetCommandLineArgs()))
                StartupCheck.ArmTimeout();

            // WinUI is built on WinRT/COM.
            WinRT.ComWrappersSupport.InitializeComWrappers();
            Application.Start(_ =>
            {
                var context = new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread());
                SynchronizationContext.SetSynchronizationContext(context);
                GC.KeepAlive(new App());
            });
        }
        catch (Exception ex)
        {
            if (StartupCheck.IsRequested(Environment.GetCommandLineArgs()))
                StartupCheck.Fail(ex);
            // A startup crash on a machine with no debugger attached would otherwise
            // end silently with no window and no explanation of why. Write the full
            // exception (with the underlying inner exception, if any) to a file whose
            // location is shown.
            ReportFatal(ex);
            _reportedStartupError = ex;
            throw;
        }
    }

    // The startup exception already reported by Main's catch, so the handler skips it.
    private static Exception? _reportedStartupError;

    // The shared --startup-check log (StartupCheck.LogPath): one file, one place to look.
    private static void ReportFatal(object? error)
    {
        var path = StartupCheck.LogPath;
        try
        {
            File.AppendAllText(path,
                $"{DateTime.Now:O} {RuntimeInformation.OSDescription} {RuntimeInformation.OSArchitecture}{Environment.NewLine}" +
                $"{error}{Environment.NewLine}{Environment.NewLine}");
        }
        catch (IOException)
        {   // best effort: the log is a diagnostic aid, not a precondition, and the
            // MessageBox below still reports the crash
        }
        catch (UnauthorizedAccessException)
        {
        }
        // No message box under the Velopack hooks or the self-test, which run unattended.
        if (Environment.GetCommandLineArgs().Any(a =>
                a.StartsWith("--veloapp-", StringComparison.Ordinal) || a == "--self-test"))
            return;

        MessageBoxW(IntPtr.Zero, "Valdarex POS could not start. " + path, "Valdarex POS", 16);
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(IntPtr hWnd, string text, string caption, uint type);
}
