using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Valdarex.Audit.Abstractions;
using Valdarex.Auth.Abstractions;
using Valdarex.Catalog.Abstractions;
using Valdarex.HeadlessShell;
using Valdarex.Inventory.Abstractions;
using Valdarex.Licensing;
using Valdarex.Licensing.Abstractions;
using Valdarex.Ui.Core.Infrastructure.Auth;
using Valdarex.Ui.Core.Infrastructure.Data;
using Valdarex.Ui.Core.Infrastructure.Data.Repositories;
using Valdarex.Ui.Core.Infrastructure.Licensing;
using Valdarex.Ui.Core.Infrastructure.Sync;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Services.Backup;
using Valdarex.Ui.Core.Services.Branding;
using Valdarex.Ui.Core.Services.Diagnostics;
using Valdarex.Ui.Core.Services.Printing;
using Valdarex.Ui.Core.Views.AuditLog;
using Valdarex.Ui.Core.Views.Devices;
using Valdarex.Ui.Core.Views.License;
using Valdarex.Ui.Core.Views.Settings;
using Valdarex.Ui.Core.Views.Users;
using SyncServerProgram = Valdarex.Stubs.SyncServer.Program;

namespace Valdarex.Tests.Screens.Settings;

/// <summary>
/// The services the settings screen takes, registered as CoreServices registers them on the
/// Desktop profile (CoreServices itself is not in the build yet), over a new SQLite file and
/// device files in a scratch folder, with the stand-in shell's services where the WinUI host
/// registers its own and the "api" client handed to the in-process sync server replacement. The
/// business comes from LocalInstallService as the install wizard creates it, and its
/// administrator is signed in; the licence stays as it is: none.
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
        // Every path is this host's own: the instance location is the process's, and the account
        // screens' tests choose it.
        Backups = new BackupPaths(Path.Combine(_dir, "backups"), Path.Combine(_dir, "restore", "pending.db"));

        var svc = new ServiceCollection();
        svc.AddLogging();
        svc.AddSingleton<SessionService>();
        svc.AddSingleton<ISessionService>(sp => sp.GetRequiredService<SessionService>());
        svc.AddDbContext<ValdarexDbContext>(
            opts => SqliteOptions.UseValdarexSqlite(opts, $"Data Source={Path.Combine(_dir, "valdarex.db")}"),
            ServiceLifetime.Scoped, ServiceLifetime.Scoped);
        svc.AddHttpClient("api", (sp, client) =>
            client.BaseAddress = new Uri(sp.GetRequiredService<DeviceConfigService>().ApiUrl ?? ServerUrl))
            .ConfigurePrimaryHttpMessageHandler(server.CreateHandler);

        // As CoreServices registers them, with this host's files in place of the instance's.
        svc.AddScoped<IAuditLogger, AuditLogger>();
        svc.AddScoped<IAuditLogRepository, AuditLogRepository>();
        svc.AddSingleton(new DeviceConfigService(Path.Combine(_dir, "device.json")));
        svc.AddSingleton(new LocalTokenStore(Path.Combine(_dir, "session.json")));
        svc.AddSingleton(new LocalLicenseStore(Path.Combine(_dir, "license.json")));
        svc.AddSingleton(new DeviceCredentialStore(Path.Combine(_dir, "server.json"),
            new KeyFileSecretProtector(Path.Combine(_dir, "secret.key"))));
        svc.AddSingleton<IUserSessionRevoker, StoredSessionRevoker>();
        svc.AddScoped<IPasswordHasher, BcryptPasswordHasher>();
        svc.AddScoped<IUserRepository, UserRepository>();
        svc.AddScoped<IRoleRepository, RoleRepository>();
        svc.AddScoped<ISettingsRepository, SettingsRepository>();
        svc.AddScoped<ICurrencyRepository, CurrencyRepository>();
        svc.AddScoped<ILocationRepository, LocationRepository>();
        svc.AddScoped<LocalInstallService>();
        svc.AddScoped<PinAttemptLimiter>();
        svc.AddScoped<LocalAuthService>();
        svc.AddSingleton<RecoveryAttemptLimiter>();
        svc.AddScoped<PasswordRecoveryService>();
        svc.AddScoped(sp => new BusinessIconService(sp.GetRequiredService<ISettingsRepository>(),
            sp.GetRequiredService<IBusinessIconRenderer>(), sp.GetRequiredService<ISessionService>(),
            sp.GetRequiredService<AppIconProvider>(), brandingDirectory: Path.Combine(_dir, "branding")));
        svc.AddScoped<AppIconProvider>(_ => new AppIconProvider(""));
        svc.AddSingleton<IBusinessIconRenderer, NullBusinessIconRenderer>();
        svc.AddSingleton(new FileLogWriter(Path.Combine(_dir, "logs")));
        svc.AddSingleton(Backups);
        svc.AddScoped<IBackupService, BackupService>();
        svc.AddScoped<IDiagnosticsExporter, DiagnosticsExporter>();
        svc.AddSingleton<IMachineFingerprint, LinuxMachineFingerprint>();
        svc.AddSingleton<ILicenseValidator>(sp => new LicenseVerifier(
            sp.GetRequiredService<IMachineFingerprint>(), new MachineClock()));
        svc.AddSingleton<ILicenseStateService>(sp => new LicenseStateService(
            sp.GetRequiredService<ILicenseValidator>(), sp.GetRequiredService<IMachineFingerprint>(),
            sp.GetRequiredService<LocalLicenseStore>(), () => sp.GetRequiredService<ISessionService>().OrganizationId));
        svc.AddSingleton<IFeatureService, LicenseBackedFeatureService>();
        svc.AddTransient<ServerEnrollmentClient>();
        svc.AddSingleton<DeviceSyncAuth>();
        svc.AddSingleton<ServerConnection>();
        svc.AddSingleton<IDeviceRosterApi, HttpDeviceRosterApi>();
        svc.AddTransient<DeviceRosterViewModel>();
        svc.AddSingleton<SyncBackgroundService>();
        svc.AddSingleton<OrdersSwitch>();
        svc.AddSingleton<ITicketPrinter>(printer ?? new NoTicketPrinter());
        svc.AddSingleton<TicketPrinterSetting>();
        svc.AddTransient<UserLanguagePreference>();
        svc.AddTransient<UserProfileService>();
        svc.AddTransient<ISigningUsers>(sp => sp.GetRequiredService<UserProfileService>());
        svc.AddTransient<AuditLogViewModel>();
        svc.AddTransient<LicenseViewModel>();
        svc.AddTransient<UsersViewModel>();
        svc.AddTransient<SettingsViewModel>();

        // The stand-in shell's services.
        svc.AddSingleton(_ => new HeadlessTerminal(new DeferredReader(() => _input), Shown));
        svc.AddSingleton<ConsoleScreens>();
        svc.AddSingleton<IDialogService, ConsoleDialogService>();
        svc.AddSingleton<ILocalizationService, KeyLocalizationService>();
        svc.AddSingleton<IFilePicker, ConsoleFilePicker>();
        svc.AddSingleton<IProductImageEncoder, SkiaProductImageEncoder>();
        svc.AddSingleton<IThemeService, ConsoleThemeService>();
        svc.AddSingleton<IUiDispatcher, InlineUiDispatcher>();
        svc.AddSingleton<IApplicationHost, ConsoleApplicationHost>();
        Services = svc.BuildServiceProvider();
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

    /// <summary>The machine's clock; no anchor file, no server time.</summary>
    private sealed class MachineClock : ITrustedTimeClock
    {
        public DateTime GetTrustedNow() => DateTime.UtcNow;
        public void UpdateWithServerTime(DateTime serverTime) { }
        public void UpdateWithEventTime(DateTime eventTime) { }
        public bool IsClockAnomaly(TimeSpan? tolerance = null) => false;
    }

    private sealed class DeferredReader(Func<TextReader> current) : TextReader
    {
        public override string? ReadLine() => current().ReadLine();
    }
}
