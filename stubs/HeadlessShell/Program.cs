/*
 * Stands in for Valdarex.WinUI's Program.Main and App.OnLaunched: the start of the program on this machine, in
 * App's order - the instance for this process, a staged restore, the host, its start, migrations,
 * the daily backup, then StartupFlow - with the windows shown as console screens.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Valdarex.Ui.Core.Infrastructure.Instances;
using Valdarex.Ui.Core.Services.Backup;
using Valdarex.Ui.Core.Services.Diagnostics;

namespace Valdarex.HeadlessShell;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        try
        {
            var selection = InstanceStartup.SelectForProcess(args);
            if (selection.RequestedWasUnknown)
                FileLogWriter.Default.Write(DateTimeOffset.Now, LogLevel.Warning, "Valdarex.HeadlessShell", "The requested instance is not in the registry; opened the most recent one instead.", null);
            // An accepted restore is applied before any repository opens the database files.
            PendingRestore.Apply();

            var terminal = new HeadlessTerminal();
            using var host = HeadlessHost.Build(terminal);
            await HeadlessHost.StartAsync(host);

            var services = host.Services;
            HeadlessHost.ShowInitialScreen(services, services.GetRequiredService<ConsoleStartupScreens>());
            await services.GetRequiredService<ConsoleScreens>().RunAsync();

            await host.StopAsync();
            return 0;
        }
        catch (Exception ex)
        {
            FileLogWriter.Default.Write(DateTimeOffset.Now, LogLevel.Critical, "Valdarex.HeadlessShell", "Startup failed", ex);
            throw;
        }
    }
}
