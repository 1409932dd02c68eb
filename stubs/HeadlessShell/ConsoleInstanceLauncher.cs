/*
 * Stands in for Valdarex.WinUI's WinUiInstanceLauncher (IInstanceLauncher), which starts a second window of the
 * program for another instance: a second console program cannot share this one's terminal, so it
 * only says how to start that instance and leaves this one open.
 */
using Valdarex.Ui.Core.Infrastructure.Instances;

namespace Valdarex.HeadlessShell;

public sealed class ConsoleInstanceLauncher(HeadlessTerminal terminal) : IInstanceLauncher
{
    public void Open(InstanceInfo instance, bool closeThisWindow)
    {
        ArgumentNullException.ThrowIfNull(instance);

        terminal.WriteLine($"(not started here: run `dotnet run --project stubs/HeadlessShell -- {InstanceSelection.Argument} {instance.Id}` for \"{instance.Name}\")");
    }
}
