// Test infrastructure: one device of a business, composed as CoreServices composes the sync
// services of a local host (its own database, device files, "api" client, token provider, sync
// cycle), with the "api" client's requests handed to the in-process replacement server.
using System.Net.Http;
using Microsoft.AspNetCore.TestHost;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Valdarex.Auth.Abstractions;
using Valdarex.Sync.Abstractions;
using Valdarex.Sync;
using Valdarex.Ui.Core.Infrastructure.Auth;
using Valdarex.Ui.Core.Infrastructure.Data;
using Valdarex.Ui.Core.Infrastructure.Licensing;
using Valdarex.Ui.Core.Infrastructure.Sync;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Views.Devices;

namespace Valdarex.Tests.Sync.Server;

internal sealed class SyncDevice : IAsyncDisposable
{
    /// <summary>The address the devices are given; the test server answers whatever host is named.</summary>
    public const string ServerUrl = "http://localhost:5000";

    private readonly string _folder;

    public ServiceProvider Services { get; }
    public SessionService Session => Services.GetRequiredService<SessionService>();
    public DeviceSyncAuth Auth => Services.GetRequiredService<DeviceSyncAuth>();
    public ServerConnection Connection => Services.GetRequiredService<ServerConnection>();

    /// <summary>
    /// Puts a licence file on the device, which a join sends along (the server stand-in asks for one
    /// and reads no further). It is no licence: the device's own check still refuses it.
    /// </summary>
    public void BringLicenceFile() =>
        Services.GetRequiredService<LocalLicenseStore>().Save("not a licence: the device's own check refuses it");

    private SyncDevice(TestServer server)
    {
        _folder = Path.Combine(Path.GetTempPath(), "valdarex-sync-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(_folder);

        var svc = new ServiceCollection();
        svc.AddLogging();
        svc.AddSingleton<SessionService>();
        svc.AddSingleton<ISessionService>(sp => sp.GetRequiredService<SessionService>());
        svc.AddDbContext<ValdarexDbContext>(
            opts => SqliteOptions.UseValdarexSqlite(opts, $"Data Source={Path.Combine(_folder, "valdarex.db")};Pooling=False"),
            ServiceLifetime.Scoped, ServiceLifetime.Scoped);
        svc.AddSingleton(new DeviceConfigService(Path.Combine(_folder, "device.json")));
        svc.AddSingleton(new LocalTokenStore(Path.Combine(_folder, "session.json")));
        svc.AddSingleton(new LocalLicenseStore(Path.Combine(_folder, "license.json")));
        svc.AddSingleton(new DeviceCredentialStore(Path.Combine(_folder, "server.json"), new PlainSecrets()));
        svc.AddHttpClient("api", (sp, client) =>
        {
            client.BaseAddress = new Uri(sp.GetRequiredService<DeviceConfigService>().ApiUrl ?? ServerUrl);
            client.DefaultRequestHeaders.Add("X-Protocol-Version", "4.8");
        }).ConfigurePrimaryHttpMessageHandler(server.CreateHandler);
        svc.AddSingleton<ServerEnrollmentClient>();
        svc.AddSingleton<DeviceSyncAuth>();
        svc.AddSingleton<IDeviceAccessTokenProvider>(sp => sp.GetRequiredService<DeviceSyncAuth>());
        svc.AddSingleton<ServerConnection>();
        svc.AddSingleton<IDeviceRosterApi, HttpDeviceRosterApi>();
        svc.AddScoped<ApiSyncClient>(sp => new ApiSyncClient(
            sp.GetRequiredService<IHttpClientFactory>().CreateClient("api"),
            sp.GetRequiredService<ISessionService>(),
            sp.GetRequiredService<IDeviceAccessTokenProvider>()));
        svc.AddSingleton<IConflictResolver, LastWriteWinsConflictResolver>();
        svc.AddScoped<SyncEventApplier>();
        svc.AddScoped<SyncInitialUpload>();
        svc.AddScoped<SyncCycle>();
        svc.AddScoped<SyncFingerprint>();
        svc.AddScoped<IPasswordHasher, BcryptPasswordHasher>();
        svc.AddScoped<LocalInstallService>();
        Services = svc.BuildServiceProvider();
    }

    public static async Task<SyncDevice> CreateAsync(TestServer server)
    {
        var device = new SyncDevice(server);
        await device.InScopeAsync(db => db.Database.MigrateAsync());
        return device;
    }

    public async Task InScopeAsync(Func<ValdarexDbContext, Task> work)
    {
        using var scope = Services.CreateScope();
        await work(scope.ServiceProvider.GetRequiredService<ValdarexDbContext>());
    }

    public async Task<T> InScopeAsync<T>(Func<ValdarexDbContext, Task<T>> work)
    {
        using var scope = Services.CreateScope();
        return await work(scope.ServiceProvider.GetRequiredService<ValdarexDbContext>());
    }

    /// <summary>One sync pass, as the background service runs it: a fresh scope, its SyncCycle.</summary>
    public async Task<SyncCycleResult> SyncAsync()
    {
        using var scope = Services.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<SyncCycle>().RunAsync();
    }

    public async ValueTask DisposeAsync()
    {
        await Services.DisposeAsync();
        try { Directory.Delete(_folder, recursive: true); } catch (IOException) { }
    }

    /// <summary>Seals nothing: the test stands in for the machine's secret store.</summary>
    private sealed class PlainSecrets : ISecretProtector
    {
        public string Protect(string secret) => secret;
        public string Unprotect(string protectedText) => protectedText;
    }
}
