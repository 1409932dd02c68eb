using Microsoft.Extensions.DependencyInjection;
using Valdarex.HeadlessShell;
using Valdarex.Ui.Core.Infrastructure.Data;
using Xunit;

namespace Valdarex.Tests.Startup;

public class StartupTests
{
    // A process selects one instance once, so both starts share this data folder, in the order a
    // machine sees them: first the empty folder, then the business the wizard would provision.
    [Fact]
    public async Task A_first_start_opens_the_install_wizard_and_a_business_without_a_licence_stops_at_activation()
    {
        var root = Path.Combine(Path.GetTempPath(), "valdarex-startup-" + Guid.NewGuid().ToString("N"));
        var terminal = new HeadlessTerminal(TextReader.Null, TextWriter.Null);
        try
        {
            using (var host = HeadlessHost.Build(root, terminal))
            {
                await HeadlessHost.StartAsync(host);
                Assert.Equal([ConsoleStartupScreens.InstallWizard], ShowInitialScreen(host.Services));

                using var scope = host.Services.CreateScope();
                await scope.ServiceProvider.GetRequiredService<LocalInstallService>()
                    .ProvisionLocalAsync("Tienda Ana", "Ana", "ana@tienda.example", "secreto1");
                await host.StopAsync();
            }

            using (var host = HeadlessHost.Build(root, terminal))
            {
                await HeadlessHost.StartAsync(host);
                // The install left a never-expiring admin session behind; it still does not pass the gate.
                Assert.Equal([ConsoleStartupScreens.Activation], ShowInitialScreen(host.Services));
                await host.StopAsync();
            }
        }
        finally
        {
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            Directory.Delete(root, recursive: true);
        }
    }

    private static IReadOnlyList<string> ShowInitialScreen(IServiceProvider services)
    {
        HeadlessHost.ShowInitialScreen(services, services.GetRequiredService<ConsoleStartupScreens>());
        return services.GetRequiredService<ConsoleScreens>().Shown;
    }
}
