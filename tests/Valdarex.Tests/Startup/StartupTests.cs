/*
 * Checks three ways the program starts. The built program runs as a child process over an empty
 * data folder and must land on the install wizard. A provisioned business without a licence must
 * stop at activation. Every service type registered for the desktop profile must resolve from the
 * headless host's container.
 */
using System.Diagnostics;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Valdarex.HeadlessShell;
using Valdarex.Tests.Screens.Account;
using Valdarex.Ui.Core.DependencyInjection;
using Xunit;

namespace Valdarex.Tests.Startup;

/// <summary>
/// Joins the account screens' collection, so these tests do not run in parallel with tests that use
/// the same instance folder.
/// </summary>
[Collection(AccountCollection.Name)]
public class StartupTests
{
    // The program itself, as `dotnet run --project stubs/HeadlessShell` starts it, over an empty
    // data folder of its own: this process has already selected its instance.
    [Fact]
    public async Task A_first_start_on_an_empty_data_folder_migrates_and_opens_the_install_wizard()
    {
        var data = Path.Combine(Path.GetTempPath(), "valdarex-start-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(data);
        try
        {
            var start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            start.ArgumentList.Add("exec");
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "HeadlessShell.dll"));
            // The child process resolves its data folder from this variable. Its database is then
            // expected under ValdarexPOS/instances inside the temp folder.
            start.Environment["XDG_DATA_HOME"] = data;

            using var program = Process.Start(start)!;
            // Both output streams start draining before input is written, so a full pipe cannot
            // block the child.
            var output = program.StandardOutput.ReadToEndAsync();
            var errors = program.StandardError.ReadToEndAsync();
            await program.StandardInput.WriteLineAsync("quit");
            program.StandardInput.Close();
            // Quit is sent and input is closed, so the program ends on its own. The token cancels
            // the wait after two minutes.
            await program.WaitForExitAsync(new CancellationTokenSource(TimeSpan.FromMinutes(2)).Token);

            Assert.True(program.ExitCode == 0, await errors);
            // Only lines with the screen marker are compared, and exactly one screen, the install
            // wizard, may appear.
            var screens = (await output).Split('\n').Where(l => l.StartsWith("== screen: ", StringComparison.Ordinal)).ToList();
            Assert.Equal(["== screen: install wizard (InstallWizardViewModel)"], screens);
            Assert.Single(Directory.GetFiles(Path.Combine(data, "ValdarexPOS", "instances"), "valdarex.db", SearchOption.AllDirectories));
        }
        finally
        {
            Directory.Delete(data, recursive: true);
        }
    }

    [Fact]
    public async Task A_start_over_a_business_without_a_licence_stops_at_activation()
    {
        // The business as the install wizard creates it; its owner's never-expiring session stays behind.
        using var world = await AccountWorld.StartAsync();
        using var host = HeadlessHost.Build(TestInstance.Root, new HeadlessTerminal(TextReader.Null, TextWriter.Null));
        await HeadlessHost.StartAsync(host);

        HeadlessHost.ShowInitialScreen(host.Services, host.Services.GetRequiredService<ConsoleStartupScreens>());

        // The shown-screens list must hold activation alone.
        Assert.Equal([ConsoleStartupScreens.Activation], host.Services.GetRequiredService<ConsoleScreens>().Shown);
        await host.StopAsync();
    }

    [Fact]
    public void Every_service_and_view_model_the_desktop_registers_resolves_from_the_programs_container()
    {
        var terminal = new HeadlessTerminal(TextReader.Null, TextWriter.Null);
        // The registrations are built into a separate collection only to list their service types.
        // Resolution still happens in the host's own container.
        var registered = new ServiceCollection();
        CoreServices.AddValdarexCore(registered, new ConfigurationBuilder().Build(), ValdarexHostProfile.Desktop);
        HeadlessHost.AddHeadlessHost(registered, terminal);

        using var host = HeadlessHost.Build(TestInstance.Root, terminal);
        using var scope = host.Services.CreateScope();
        var failures = new List<string>();
        // Open generic definitions cannot be resolved directly, so they are skipped. Distinct
        // stops a type with several registrations from being tried twice.
        foreach (var type in registered.Select(d => d.ServiceType).Where(t => !t.IsGenericTypeDefinition).Distinct())
        {
            try
            {
                // ToList forces every registration of the type to be built.
                _ = scope.ServiceProvider.GetServices(type).ToList();
            }
            catch (Exception ex)
            {
                // Failures are gathered rather than thrown, so one run reports every type that
                // fails, each with its base exception's message.
                failures.Add($"{type.FullName}: {ex.GetBaseException().Message}");
            }
        }

        Assert.Empty(failures);
    }
}
