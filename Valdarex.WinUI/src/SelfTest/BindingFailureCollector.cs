using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Microsoft.UI.Xaml;

namespace Valdarex.WinUI.SelfTest;

/// <summary>
/// Subscribes to the application's binding-failure stream and tallies each failure message
/// together with the guard that was current when it fired.
/// </summary>
public sealed class BindingFailureCollector
{
    public const string ReportFileName = "binding-failures.txt";

    private readonly List<(string Guard, string Message)> failures = new();

    /// <summary>What heading to attribute the next failure to.</summary>
    public string CurrentGuard { get; set; } = "(before the first guard)";

    /// <summary>Goes at the top of the report.</summary>
    public string ProbeNote { get; set; } = "Probe: not run.";

    public int Count => failures.Count;

    /// <summary>
    /// Idempotent: turning tracing on twice does not double-report.
    /// </summary>
    public void Attach()
    {
        if (attached)
        {
            return;
        }

        DebugSettings debug = Application.Current.DebugSettings;
        debug.IsBindingTracingEnabled = true;
        debug.BindingFailed += OnBindingFailed;
        attached = true;
    }

    public void Detach()
    {
        if (!attached)
        {
            return;
        }

        Application.Current.DebugSettings.BindingFailed -= OnBindingFailed;
        attached = false;
    }

    public void Clear() => failures.Clear();

    private void OnBindingFailed(object sender, BindingFailedEventArgs e)
    {
        failures.Add((CurrentGuard, e.Message ?? string.Empty));
    }

    private bool attached;

    /// <summary>
    /// Deduplicated by message, with the number of occurrences and the distinct guards that hit it.
    /// </summary>
    public string BuildReport()
    {
        var sb = new StringBuilder();
        var culture = CultureInfo.InvariantCulture;

        sb.AppendLine(ProbeNote);
        sb.AppendLine(culture, $"Total binding failures: {failures.Count}");
        sb.AppendLine();

        var groups = failures
            .GroupBy(f => f.Message)
            .Select(g => (Message: g.Key, Count: g.Count(), Guards: g.Select(x => x.Guard).Distinct().ToList()))
            .OrderByDescending(g => g.Count)
            .ThenBy(g => g.Message, StringComparer.Ordinal)
            .ToList();

        sb.AppendLine(culture, $"Distinct messages: {groups.Count}");
        sb.AppendLine();

        foreach (var group in groups)
        {
            sb.AppendLine(culture, $"[{group.Count}x] {group.Message}");
            sb.AppendLine("    guards: " + string.Join(", ", group.Guards));
        }

        return sb.ToString();
    }
}
