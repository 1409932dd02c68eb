using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace Valdarex.WinUI;

/// <summary>
/// The desktop entry's silent startup check: the app starts, and ends with
/// <b>Environment.Exit</b> once startup has succeeded or failed. Exit code and log line
/// are the whole protocol.
///
/// <b>The timeout is the wiring's own.</b> A start that hangs must fail rather than exit
/// clean, so the backstop is armed in Main before anything can have hung.
/// </summary>
internal static class StartupCheck
{
    public const string Switch = "--startup-check";

    /// <summary>Any failure – a startup exception or an unhandled one.</summary>
    public const int FailureExitCode = 1;

    // Distinct from 1 so a failure line says whether the app threw or stopped answering.
    public const int TimeoutExitCode = 3;

    // The backstop: how long startup may take before the check fails.
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(90);

    // Held so the timer is not collected before it fires.
    private static Timer? _watchdog;

    /// <summary>
    /// The shared startup-error log in the temp folder, also used for the crash report.
    /// </summary>
    public static string LogPath =>
        Path.Combine(Path.GetTempPath(), "ValdarexPOS-startup-error.log");

    /// <summary>How far startup has got – fixed values name the stage in the failure log.</summary>
    public static string Stage { get; set; } = "starting";

    public static bool IsRequested(IEnumerable<string>? commandLine) =>
        commandLine?.Any(a => string.Equals(a, Switch, StringComparison.OrdinalIgnoreCase)) == true;

    /// <summary>Arm the backstop.</summary>
    public static void ArmTimeout()
    {
        _watchdog = new Timer(_ => Fail($"Startup check timed out after {Timeout.TotalSeconds:0} s, during: {Stage}.", TimeoutExitCode),
            null, Timeout, System.Threading.Timeout.InfiniteTimeSpan);
    }

    /// <summary>End the whole process. A returned window would leave it open.</summary>
    public static void Succeed() => Environment.Exit(0);

    /// <summary>Log the failure with its stack trace, in local time, and end the process.</summary>
    public static void Fail(object? error, int exitCode = FailureExitCode)
    {
        try
        {
            File.AppendAllText(LogPath,
                $"{DateTime.Now:O} startup-check FAILED {RuntimeInformation.OSDescription} {RuntimeInformation.OSArchitecture}{Environment.NewLine}" +
                $"{error}{Environment.NewLine}{Environment.NewLine}");
        }
        catch (IOException) {}
        catch (UnauthorizedAccessException) {}
        Environment.Exit(exitCode);
    }
}
