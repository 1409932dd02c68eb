/*
 * Starts a second process from the same executable with the chosen instance id as its arguments,
 * then asks the host to shut this application down if requested. The child is started before any
 * shutdown, so a failed start throws and this application keeps running.
 */
using System.Diagnostics;
using Valdarex.Ui.Core.Infrastructure.Instances;
using Valdarex.Ui.Core.Services;
using IAppHost = Valdarex.Ui.Core.Services.IApplicationHost;

namespace Valdarex.WinUI.Services;

/// <summary>
/// Spawns another copy of the running executable, pinned to one instance through
/// a leading <c>--instance {id}</c> argument, and optionally shuts this application down.
/// </summary>
public sealed class WinUiInstanceLauncher : IInstanceLauncher
{
    private readonly IAppHost host;

    public WinUiInstanceLauncher(IAppHost host) => this.host = host;

    public void Open(InstanceInfo instance, bool closeThisWindow)
    {
        ArgumentNullException.ThrowIfNull(instance);

        var target = Environment.ProcessPath
            ?? throw new InvalidOperationException("The running executable is unknown.");

        var start = new ProcessStartInfo(target)
        {
            UseShellExecute = false
        };
        start.ArgumentList.Add("--instance");
        start.ArgumentList.Add(instance.Id.ToString());

        // Only the local Process handle is released; the child keeps running on its own.
        Process.Start(start)?.Dispose();

        if (closeThisWindow)
        {
            host.Shutdown();
        }
    }
}
