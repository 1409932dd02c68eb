/*
 * Drives the install wizard's connected path against a sync server hosted in memory on a
 * TestServer. Each test first provisions one or more businesses on fresh first devices, which
 * register and sync up, then points a separate joining device's wizard at the server. The joining
 * device's "api" HTTP client is wired to the test server's handler, so the wizard's requests reach
 * the in-memory server whatever address is typed, except one host that answers with a web page.
 * InitializeAsync starts the server before composing and migrating the joining device.
 * DisposeAsync releases the devices before the server, then clears SQLite pools so the scratch
 * folder can be deleted.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Valdarex.Auth.Entities;
using Valdarex.Catalog.Entities;
using Valdarex.HeadlessShell;
using Valdarex.Licensing;
using Valdarex.Tests.Sync.Server;
using Valdarex.Ui.Core.Infrastructure.Auth;
using Valdarex.Ui.Core.Infrastructure.Data;
using Valdarex.Ui.Core.Infrastructure.Instances;
using Valdarex.Ui.Core.Infrastructure.Licensing;
using Valdarex.Ui.Core.Infrastructure.Sync;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Views.Install;
using Xunit;
using SyncServerProgram = Valdarex.Stubs.SyncServer.Program;

namespace Valdarex.Tests.Screens.Account2;

/// <summary>
/// The install wizard finds a business that another device keeps on the server (the in-process
/// sync server replacement); the device brings no licence, so the join stops at activation.
/// </summary>
public sealed class JoinServerTests : IAsyncLifetime
{
    /// <summary>
    /// Shared password for every business owner provisioned here; the wizard signs in with it too,
    /// so BusinessOnServerAsync and the tests must agree on it.
    /// </summary>
    private const string OwnerEmail = "ana@tiendasur.test";
    private const string OwnerPassword = "Clave-Segura-1";

    /// <summary>
    /// A fresh folder per test class instance (xUnit builds one per test), so tests never share the
    /// joining device's database, licence file or instance registry.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), $"valdarex-join-{Guid.NewGuid():N}");
    private WebApplication _server = null!;
    /// <summary>
    /// First devices made by BusinessOnServerAsync are kept here only so DisposeAsync can release
    /// them after the test.
    /// </summary>
    private readonly List<SyncDevice> _firstDevices = [];
    private ServiceProvider _device = null!;

    public async Task InitializeAsync()
    {
        // The callback swaps the host's server for TestServer, so no real port is opened; the
        // Server property below casts IServer to reach it.
        _server = SyncServerProgram.Build([], b => b.WebHost.UseTestServer());
        await _server.StartAsync();
        // The joining device is composed after StartAsync, because NewDevice wraps the started
        // test server's handler.
        _device = NewDevice(Server);
        // Creates the joining device's schema; the tests later query its User table, which needs
        // the tables to exist.
        await DatabaseBootstrapper.MigrateAsync(_device);
    }

    public async Task DisposeAsync()
    {
        await _device.DisposeAsync();
        foreach (var device in _firstDevices) await device.DisposeAsync();
        await _server.DisposeAsync();
        // Pooled SQLite connections can keep the database files open; clearing them first lets the
        // folder be deleted, and an IOException is swallowed so a locked file does not fail the
        // run.
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(_dir, recursive: true); } catch (IOException) { }
    }

    [Fact]
    public async Task The_wizard_finds_the_business_on_the_server_and_stops_at_its_licence()
    {
        // The returned organization id is compared below with the one decoded from the wizard's
        // request code.
        var organization = await BusinessOnServerAsync("Tienda Sur", OwnerEmail);
        var wizard = _device.GetRequiredService<InstallWizardViewModel>();
        wizard.SelectConnectedCommand.Execute(null);
        Assert.Equal(InstallWizardStep.Connected, wizard.Step);

        // DefaultUrl works here because every request of the joining device goes through the
        // handler wired to the test server, whatever its host, unless it is WebPageAt.Host.
        wizard.ServerUrl = SyncServerProgram.DefaultUrl;
        await wizard.TestConnectionCommand.ExecuteAsync(null);
        Assert.True(wizard.ConnectionOk);

        wizard.AdminEmail = OwnerEmail;
        wizard.AdminPassword = OwnerPassword;
        await wizard.ConfirmConnectedCommand.ExecuteAsync(null);

        // The device brings no licence: the wizard asks for one, for that business, before joining.
        Assert.False(wizard.HasError, wizard.ErrorMessage);
        Assert.Equal(InstallWizardStep.Activation, wizard.Step);
        Assert.Equal("Tienda Sur", wizard.ActivationOrganizationName);
        // The request code must decode to the organization found on the server, so a licence
        // issued from it is for that business.
        Assert.True(LicenseRequestCode.TryDecode(wizard.RequestCode, out var asked, out _) && asked == organization);
        // Stopping at activation leaves the device unconnected and its users table empty, even
        // counting rows hidden by query filters: nothing of the business is copied before a
        // licence.
        Assert.False(_device.GetRequiredService<ServerConnection>().IsConnected);
        using var scope = _device.CreateScope();
        Assert.False(await scope.ServiceProvider.GetRequiredService<ValdarexDbContext>().Set<User>().IgnoreQueryFilters().AnyAsync());
    }

    [Fact]
    public async Task The_wizard_needs_an_address_and_a_person_the_business_knows_before_it_joins()
    {
        await BusinessOnServerAsync("Tienda Sur", OwnerEmail);
        var wizard = _device.GetRequiredService<InstallWizardViewModel>();
        var loc = _device.GetRequiredService<ILocalizationService>();
        wizard.SelectConnectedCommand.Execute(null);

        // A whitespace-only address is refused with the localized required-address message.
        wizard.ServerUrl = " ";
        await wizard.ConfirmConnectedCommand.ExecuteAsync(null);
        Assert.Equal(loc.Get("Str_Install_ServerUrlRequired"), wizard.ErrorMessage);

        wizard.ServerUrl = SyncServerProgram.DefaultUrl;
        // An email no owner provisioned in this test has; the wizard must stay on the Connected
        // step with the invalid-credentials message.
        wizard.AdminEmail = "nadie@tiendasur.test";
        wizard.AdminPassword = OwnerPassword;
        await wizard.ConfirmConnectedCommand.ExecuteAsync(null);

        Assert.Equal(loc.Get("Str_Server_Error_InvalidCredentials"), wizard.ErrorMessage);
        Assert.Equal(InstallWizardStep.Connected, wizard.Step);
        Assert.False(_device.GetRequiredService<ServerConnection>().IsConnected);
        using var scope = _device.CreateScope();
        Assert.False(await scope.ServiceProvider.GetRequiredService<ValdarexDbContext>().Set<User>().IgnoreQueryFilters().AnyAsync());
    }

    [Fact]
    public async Task With_two_businesses_on_the_server_the_wizard_lists_them_and_joins_the_one_chosen()
    {
        await BusinessOnServerAsync("Tienda Sur", OwnerEmail);
        // Two businesses with different owners; the wizard signs in as the second owner and the
        // list below must still hold both names.
        var norte = await BusinessOnServerAsync("Tienda Norte", "luis@tiendanorte.test");
        var wizard = _device.GetRequiredService<InstallWizardViewModel>();
        wizard.SelectConnectedCommand.Execute(null);
        wizard.ServerUrl = SyncServerProgram.DefaultUrl;
        wizard.AdminEmail = "luis@tiendanorte.test";
        wizard.AdminPassword = OwnerPassword;

        await wizard.ConfirmConnectedCommand.ExecuteAsync(null);
        Assert.Equal(InstallWizardStep.ChooseOrganization, wizard.Step);
        // Order() sorts the names, so the check holds whatever order the server returns them in.
        Assert.Equal(["Tienda Norte", "Tienda Sur"], wizard.Organizations.Select(o => o.Name).Order());

        // The chosen entry is passed as the command parameter, and choosing it leads to activation
        // as in the single-business case.
        await wizard.ChooseOrganizationCommand.ExecuteAsync(wizard.Organizations.Single(o => o.Name == "Tienda Norte"));

        Assert.Equal(InstallWizardStep.Activation, wizard.Step);
        Assert.Equal("Tienda Norte", wizard.ActivationOrganizationName);
        Assert.True(LicenseRequestCode.TryDecode(wizard.RequestCode, out var asked, out _) && asked == norte);
    }

    [Fact]
    public async Task An_address_that_answers_with_a_web_page_fails_the_connection_test()
    {
        var wizard = _device.GetRequiredService<InstallWizardViewModel>();
        wizard.SelectConnectedCommand.Execute(null);

        // WebPageAt answers this host with a 200 HTML page, so the test checks that a successful
        // HTTP status alone does not pass the connection test.
        wizard.ServerUrl = "http://" + WebPageAt.Host;
        await wizard.TestConnectionCommand.ExecuteAsync(null);

        Assert.True(wizard.ConnectionTested);
        Assert.False(wizard.ConnectionOk);
    }

    /// <summary>
    /// Resolves the TestServer that UseTestServer registered as IServer; its CreateHandler gives a
    /// message handler that serves requests in memory.
    /// </summary>
    private TestServer Server => (TestServer)_server.Services.GetRequiredService<IServer>();

    /// <summary>A business made and pushed to the server by its first device; its organization.</summary>
    private async Task<Guid> BusinessOnServerAsync(string name, string ownerEmail)
    {
        var first = await SyncDevice.CreateAsync(Server);
        _firstDevices.Add(first);
        StoredSession owner;
        using (var scope = first.Services.CreateScope())
            owner = await scope.ServiceProvider.GetRequiredService<LocalInstallService>()
                .ProvisionLocalAsync(name, "Ana", ownerEmail, OwnerPassword);
        // SetSession takes the provisioned owner's ids and permission keys, with empty strings for
        // its last two arguments, so the register and sync that follow run as that owner.
        first.Session.SetSession(owner.UserId, owner.OrganizationId, owner.DeviceId, owner.UserName, owner.UserEmail,
            owner.PermissionKeys, string.Empty, string.Empty);
        // Registration ties this device and organization to the server, and the sync pushes the
        // business so the joining device can find it by signing in.
        await first.Connection.RegisterAsync(SyncDevice.ServerUrl, owner.OrganizationId, name, owner.DeviceId);
        await first.SyncAsync();
        return owner.OrganizationId;
    }

    /// <summary>
    /// The joining device as the program composes it (ScratchInstance: CoreServices on the Desktop
    /// profile and the stand-in shell's services, over files of its own in a scratch folder in place
    /// of the run's instance, which holds another business), with its own licence file, a new
    /// unnamed instance and the "api" client handed to the test server.
    /// </summary>
    private ServiceProvider NewDevice(TestServer server)
    {
        // The folder must exist before Compose, and the licence file and instance registry below
        // are placed under it.
        Directory.CreateDirectory(_dir);
        var svc = ScratchInstance.Compose(_dir, new HeadlessTerminal(TextReader.Null, new StringWriter()));
        // Every request of the "api" client passes through WebPageAt first, which forwards all
        // hosts but one to the test server.
        svc.AddHttpClient("api").ConfigurePrimaryHttpMessageHandler(() => new WebPageAt(server.CreateHandler()));
        svc.AddSingleton(new LocalLicenseStore(Path.Combine(_dir, "license.json")));
        var registry = new InstanceRegistry(Path.Combine(_dir, "root"));
        // One entry for the current instance id with an empty name gives the wizard a new, unnamed
        // instance to install into.
        registry.Seed([new InstanceInfo(InstanceLocation.CurrentId, string.Empty, "instance", DateTimeOffset.UtcNow, DateTimeOffset.UtcNow)]);
        svc.AddSingleton<IInstanceService>(new InstanceService(() => registry));
        return svc.BuildServiceProvider();
    }

    /// <summary>Another address, a plain web site answering every path with a page; the test server elsewhere.</summary>
    private sealed class WebPageAt(HttpMessageHandler server) : DelegatingHandler(server)
    {
        public const string Host = "portal.tiendasur.test";

        /// <summary>
        /// Requests to Host get the HTML page without reaching the server; any other host,
        /// DefaultUrl's included, goes on to the inner test-server handler.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            request.RequestUri?.Host == Host
                ? Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.OK)
                {
                    Content = new StringContent("<html><body>Tienda Sur</body></html>", System.Text.Encoding.UTF8, "text/html"),
                })
                : base.SendAsync(request, ct);
    }
}
