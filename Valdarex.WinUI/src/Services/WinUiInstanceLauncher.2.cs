/*
 * Opens an instance by starting the running executable again with "--instance <id>", and shuts
 * this host down if asked.
 */
using System.Diagnostics;
using Valdarex.Ui.Core.Infrastructure.Instances;
using Valdarex.Ui.Core.Services;

namespace Valdarex.WinUI.Services;

public sealed class WinUiInstanceLauncher(IApplicationHost host) : IInstanceLauncher
{
    public void Open(InstanceInfo instance, bool closeThisWindow)
    {
        ArgumentNullException.ThrowIfNull(instance);

        var psi = new ProcessStartInfo(Environment.ProcessPath
                ?? throw new InvalidOperationException("The running executable is unknown."))
        {
            UseShellExecute = false
        };
        psi.ArgumentList.Add("--instance");
        psi.ArgumentList.Add(instance.Id.ToString());

        // Disposing only releases the Process object; the started process keeps running.
        Process.Start(psi)?.Dispose();

        if (closeThisWindow)
            host.Shutdown();
    }
}
