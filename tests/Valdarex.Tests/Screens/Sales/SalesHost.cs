using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Valdarex.HeadlessShell;
using Valdarex.Ui.Core.Infrastructure.Data;
using Valdarex.Ui.Core.Services;

namespace Valdarex.Tests.Screens.Sales;

/// <summary>
/// The program's container as the start builds it (ScratchInstance: CoreServices.AddValdarexCore
/// and the stand-in shell's services) over a database and instance files of this host's own, with
/// a business created through LocalInstallService as the install wizard creates it, signed in as
/// its administrator. The licence stays as it is: none.
/// </summary>
internal sealed class SalesHost : IAsyncDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), $"valdarex-sales-{Guid.NewGuid():N}");
    private ServiceProvider _services = null!;
    private IServiceScope _scope = null!;

    public IServiceProvider Services => _scope.ServiceProvider;
    public ISessionService Session => Services.GetRequiredService<ISessionService>();

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    public static async Task<SalesHost> StartAsync()
    {
        var host = new SalesHost();
        Directory.CreateDirectory(host._dir);
        host._services = ScratchInstance.Compose(host._dir, new HeadlessTerminal(TextReader.Null, TextWriter.Null)).BuildServiceProvider();

        await DatabaseBootstrapper.MigrateAsync(host._services);
        host._scope = host._services.CreateScope();
        var stored = await host.Get<LocalInstallService>().ProvisionLocalAsync("Bodega La Esquina", "Ana", "ana@esquina.test", "secreto1");
        host.Session.SetSession(stored.UserId, stored.OrganizationId, stored.DeviceId, stored.UserName, stored.UserEmail,
            stored.PermissionKeys, stored.AccessToken, stored.RefreshToken);
        return host;
    }

    public async ValueTask DisposeAsync()
    {
        _scope.Dispose();
        await _services.DisposeAsync();
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, recursive: true);
    }
}
