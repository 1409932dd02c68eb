using System.Diagnostics;

namespace Valdarex.Ui.Core.Infrastructure.Data;

/// <summary>
/// Timestamps an app's phases on the console, since the stopwatch starts at process
/// launch — a local <c>./run.sh</c> start and an installed startup read the same. Dev
/// diagnostics only: nothing else installs the <see cref="Sink"/>.
/// </summary>
public static class StartupTimeline
{
    /// Where marks go (the dev console logger); <see langword="null"/> in production.
    public static Action<string>? Sink { get; set; }

    public static void Mark(string name)
    {
        var sink = Sink;
        if (sink is null)
            return;

        var elapsed = DateTime.UtcNow - Process.GetCurrentProcess().StartTime.ToUniversalTime();
        sink($"{elapsed.TotalMilliseconds,7:F0} ms  {name}");
    }
}
