using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Valdarex.HeadlessShell;
using Valdarex.Ui.Core.Infrastructure.Auth;
using Valdarex.Ui.Core.Infrastructure.Data;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Services.Backup;
using Valdarex.Ui.Core.Services.Printing;
using Valdarex.Ui.Core.Views.Settings;
using SyncServerProgram = Valdarex.Stubs.SyncServer.Program;

namespace Valdarex.Tests.Screens.Settings;

/// <summary>
/// The program's container as the start builds it (ScratchInstance: CoreServices.AddValdarexCore
/// and the stand-in shell's services) over a database and instance files of this host's own, with
/// the console reading the lines a test types and the "api" client handed to the in-process sync
/// server replacement. The business comes from LocalInstallService as the install wizard creates
/// it, and its administrator is signed in; the licence stays as it is: none.
/// </summary>
public sealed class SettingsScreensHost : IAsyncDisposable
{
    public const string ServerUrl = "http://localhost:5000";

    private readonly string _dir = Path.Combine(Path.GetTempPath(), $"valdarex-settings-{Guid.NewGuid():N}");
    private readonly WebApplication _server;
    private StringReader _input = new(string.Empty);

    public ServiceProvider Services { get; }
    public IServiceScope Scope { get; private set; } = null!;
    public StringWriter Shown { get; } = new();
    public BackupPaths Backups { get; }

    public SettingsScreensHost(ITicketPrinter? printer = null)
    {
        Directory.CreateDirectory(_dir);
        _server = SyncServerProgram.Build([], b => b.WebHost.UseTestServer());
        _server.StartAsync().GetAwaiter().GetResult();
        var server = (TestServer)_server.Services.GetRequiredService<IServer>();
        var svc = ScratchInstance.Compose(_dir, new HeadlessTerminal(new DeferredReader(() => _input), Shown));
        svc.AddHttpClient("api").ConfigurePrimaryHttpMessageHandler(server.CreateHandler);
        if (printer is not null) svc.AddSingleton(printer);
        Services = svc.BuildServiceProvider();
        Backups = Services.GetRequiredService<BackupPaths>();
    }

    public SessionService Session => Services.GetRequiredService<SessionService>();

    /// <summary>Migrates the file, creates the business as the install wizard does and signs its administrator in.</summary>
    public async Task<StoredSession> InstallAsync()
    {
        await DatabaseBootstrapper.MigrateAsync(Services);
        Scope = Services.CreateScope();
        var stored = await Scope.ServiceProvider.GetRequiredService<LocalInstallService>()
            .ProvisionLocalAsync("Bodega Sol", "Ana", "ana@example.com", "secreto-123");
        Session.SetSession(stored.UserId, stored.OrganizationId, stored.DeviceId, stored.UserName, stored.UserEmail,
            stored.PermissionKeys, stored.AccessToken, stored.RefreshToken);
        return stored;
    }

    /// <summary>The settings screen as the shell opens it: from the container, then loaded.</summary>
    public async Task<SettingsViewModel> OpenAsync()
    {
        var screen = Services.CreateScope().ServiceProvider.GetRequiredService<SettingsViewModel>();
        await screen.InitializeAsync();
        return screen;
    }

    public T Get<T>() where T : notnull => Scope.ServiceProvider.GetRequiredService<T>();

    /// <summary>The lines the user types next.</summary>
    public void Types(params string[] lines) => _input = new StringReader(string.Join('\n', lines) + "\n");

    public async ValueTask DisposeAsync()
    {
        Scope?.Dispose();
        await Services.DisposeAsync();
        await _server.DisposeAsync();
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(_dir, recursive: true); } catch (IOException) { }
    }

    private sealed class DeferredReader(Func<TextReader> current) : TextReader
    {
        public override string? ReadLine() => current().ReadLine();
    }
}
