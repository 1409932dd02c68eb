/*
 * Checks which business and register the sign-in target resolver picks, using a SQLite database, a
 * session file and a device file in a temporary folder. The constructor builds the scoped services
 * the resolver's LocalAuthService needs. Each test migrates the database first, and Dispose clears
 * the SQLite pools before deleting the folder, so pooled connections are closed by then.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Valdarex.Auth.Abstractions;
using Valdarex.Catalog.Abstractions;
using Valdarex.Ui.Core.Infrastructure.Auth;
using Valdarex.Ui.Core.Infrastructure.Data;
using Valdarex.Ui.Core.Infrastructure.Data.Repositories;
using Valdarex.Ui.Core.Services;
using Xunit;

namespace Valdarex.Tests.UiCore;

/// <summary>
/// Which business and register the sign-in screen opens on: the stored session, else the business
/// remembered on this machine, else the only business in the database.
/// </summary>
public sealed class LoginTargetResolverTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), $"valdarex-login-{Guid.NewGuid():N}");
    private readonly ServiceProvider _services;
    private readonly LocalTokenStore _sessions;
    private readonly DeviceConfigService _device;

    public LoginTargetResolverTests()
    {
        Directory.CreateDirectory(_dir);
        _sessions = new LocalTokenStore(Path.Combine(_dir, "session.json"));
        _device = new DeviceConfigService(Path.Combine(_dir, "device.json"));

        var svc = new ServiceCollection();
        svc.AddSingleton<ISessionService, SessionService>();
        svc.AddDbContext<ValdarexDbContext>(
            opts => SqliteOptions.UseValdarexSqlite(opts, $"Data Source={Path.Combine(_dir, "valdarex.db")}"),
            ServiceLifetime.Scoped,
            ServiceLifetime.Scoped);
        svc.AddScoped<ISettingsRepository, SettingsRepository>();
        svc.AddSingleton<IPasswordHasher, BcryptPasswordHasher>();
        svc.AddScoped<PinAttemptLimiter>();
        svc.AddScoped<LocalAuthService>();
        // LocalInstallService gets its own device file, apart from the one the resolver reads, so
        // anything provisioning records there is not what the resolver sees; the session store is
        // shared.
        svc.AddScoped(sp => new LocalInstallService(sp.GetRequiredService<ValdarexDbContext>(),
            sp.GetRequiredService<IPasswordHasher>(), new DeviceConfigService(Path.Combine(_dir, "install-device.json")), _sessions));
        _services = svc.BuildServiceProvider();
    }

    public void Dispose()
    {
        _services.Dispose();
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, recursive: true);
    }

    /// <summary>
    /// Each call builds a new resolver over the same stores, so every answer is read back from the
    /// files and the database.
    /// </summary>
    private LoginTargetResolver Resolver(IServiceScope scope)
        => new(_sessions, _device, scope.ServiceProvider.GetRequiredService<LocalAuthService>());

    [Fact]
    public async Task The_stored_session_wins_then_the_remembered_business_then_nothing()
    {
        await DatabaseBootstrapper.MigrateAsync(_services);
        using var scope = _services.CreateScope();
        Guid org = Guid.NewGuid(), device = Guid.NewGuid(), remembered = Guid.NewGuid(), rememberedDevice = Guid.NewGuid();

        // With an empty database, no session and nothing remembered, the result is null.
        Assert.Null(await Resolver(scope).ResolveAsync());

        // Remember writes to the device file, and the next resolver reads it back.
        Resolver(scope).Remember(new LoginTarget(remembered, rememberedDevice));
        Assert.Equal(new LoginTarget(remembered, rememberedDevice), await Resolver(scope).ResolveAsync());

        // A saved session then outranks the remembered business.
        _sessions.Save(new StoredSession { OrganizationId = org, DeviceId = device });
        Assert.Equal(new LoginTarget(org, device), await Resolver(scope).ResolveAsync());
    }

    [Fact]
    public async Task With_nothing_remembered_the_only_business_opens_on_a_new_register()
    {
        await DatabaseBootstrapper.MigrateAsync(_services);
        using var scope = _services.CreateScope();
        var install = scope.ServiceProvider.GetRequiredService<LocalInstallService>();
        // Clearing the session store after provisioning leaves the database as the only source, so
        // the resolver opens its single business with a device id that is not empty.
        var business = await install.ProvisionLocalAsync("Bodega Sol", "Ana", "ana@example.com", "secreto-123");
        _sessions.Clear();

        var target = await Resolver(scope).ResolveAsync();

        Assert.NotNull(target);
        Assert.Equal(business.OrganizationId, target.OrganizationId);
        Assert.NotEqual(Guid.Empty, target.DeviceId);
    }
}
