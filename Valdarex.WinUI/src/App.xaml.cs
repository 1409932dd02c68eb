using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Valdarex.Ui.Core.Infrastructure.Instances;
using Valdarex.Ui.Core.DependencyInjection;
using Valdarex.Ui.Core.Infrastructure;
using Valdarex.Ui.Core.Infrastructure.Auth;
using Valdarex.Ui.Core.Infrastructure.Data;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Services.Backup;
using Valdarex.Ui.Core.Services.Diagnostics;
using Valdarex.Ui.Core.Localization;
using Valdarex.WinUI.Localization;
using Valdarex.WinUI.Services;
using Valdarex.WinUI.DependencyInjection;
using Valdarex.WinUI.Shell;
using Valdarex.WinUI.SelfTest;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

namespace Valdarex.WinUI;

/// <summary>
/// Composition root for the WinUI 3 shell. Hosts the DI container and hands its
/// IServiceProvider to the shell.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// The UI thread, captured before the host exists. Every WinUI call must run on it.
    /// </summary>
    private readonly DispatcherQueue _uiQueue;

    private IHost? _host;

    // The throwaway profile the startup check and the self-test run against; null outside
    // those modes. Held for the session so the database file survives until the process exits.
    private SelfTestSandbox? _selfTestSandbox;
    private Valdarex.Ui.Core.Infrastructure.Instances.InstanceGuard? _instanceGuard;
    public App()
    {
        InitializeComponent();
        _uiQueue = DispatcherQueue.GetForCurrentThread();
        UnhandledException += OnUnhandledException;
    }

    protected override async void OnLaunched(LaunchActivatedEventArgs args)
    {
        try
        {
            // The startup check and the self-test run in a throwaway sandbox profile, so
            // neither touches real data.
            var commandLine = Environment.GetCommandLineArgs();
            StartupCheck.Stage = "sandbox";
            if (ShellSelfTest.IsRequested(commandLine) || StartupCheck.IsRequested(commandLine))
                _selfTestSandbox = SelfTestSandbox.Create(commandLine);
            else
            {
                var selection = InstanceStartup.SelectForProcess(commandLine);
                _instanceGuard = Valdarex.Ui.Core.Infrastructure.Instances.InstanceGuard.TryAcquire(selection.Instance.Id);
                if (_instanceGuard is null)
                {
                    Valdarex.Ui.Core.Infrastructure.Instances.InstanceGuard.SignalExisting(selection.Instance.Id);
                    Exit();
                    return;
                }
                _instanceGuard.ActivationRequested += (_, _) => _uiQueue.TryEnqueue(ProcessWindowActivator.BringToFront);
                if (selection.RequestedWasUnknown)
                    FileLogWriter.Default.Write(DateTimeOffset.Now, Microsoft.Extensions.Logging.LogLevel.Warning, "Valdarex.WinUI", "The requested instance is not in the registry; opened the most recent one instead.", null);
            }
            // An accepted restore is applied before any repository opens the database files.
            PendingRestore.Apply();
            // Migrate + seed is a startup step, not a host capability: a host such as the
            // server only consumes a database that is already set up.
            StartupCheck.Stage = "host";
            _host = BuildHost();
            await _host.StartAsync();
            StartupCheck.Stage = "migrations";
            await DatabaseBootstrapper.MigrateAsync(_host.Services);
            // Once a day, after migrations and before the UI: the copy is then of a current
            // schema and is never racing the app's own writes.
            StartupCheck.Stage = "backup";
            await BackupDailyAsync(_host.Services);

            var services = _host.Services;
            StrExtension.Localization = services.GetRequiredService<ILocalizationService>();
            services.GetRequiredService<IThemeService>().Apply(services.GetRequiredService<DeviceConfigService>().Theme);
            services.GetRequiredService<WinUiDensityService>()
                    .Apply(services.GetRequiredService<DeviceConfigService>().Density);
            WindowIcon.Configure(services.GetRequiredService<Valdarex.Ui.Core.Services.Branding.IAppIconProvider>());
            WindowTitles.Configure(services.GetRequiredService<Valdarex.Ui.Core.Infrastructure.Instances.IInstanceService>());
            await MaterializeBusinessIconAsync(services);
            if (StartupCheck.IsRequested(Environment.GetCommandLineArgs()))
            {
                _selfTestSandbox?.Dispose();
                StartupCheck.Succeed();
                return;
            }
            // The self-test, the print test and the gallery begin behind the licence like every start.
            var switches = Environment.GetCommandLineArgs();
            if ((ShellSelfTest.IsRequested(switches) || PrintSmokeTest.IsRequested(switches) || ControlGallery.IsRequested(switches))
                && StartupGate.RequiresActivation(services.GetRequiredService<ILicenseStateService>().Current))
            {
                _selfTestSandbox?.Dispose();
                Exit();
                return;
            }
            if (ShellSelfTest.IsRequested(switches))
            {
                try { await ShellSelfTest.RunAsync(services); }
                finally { _selfTestSandbox?.Dispose(); }
                Exit();
                return;
            }
            if (PrintSmokeTest.IsRequested(switches))
            {
                PrintSmokeTest.Run();
                return;
            }
            if (ControlGallery.IsRequested(switches))
            {
                ControlGallery.Run(services);
                return;
            }
            KeepShortcutIconsInSync(services);
            CheckForUpdatesInBackground(services);
            ShowInitialWindow(services);
        }
        catch (Exception ex)
        {
            _selfTestSandbox?.Dispose();
            FileLogWriter.Default.Write(DateTimeOffset.Now, Microsoft.Extensions.Logging.LogLevel.Critical, "Valdarex.WinUI", "Startup failed", ex);
            // The check writes its verdict the same way a crash does.
            if (StartupCheck.IsRequested(Environment.GetCommandLineArgs()))
                StartupCheck.Fail(ex);
            throw;
        }
    }

    /// <summary>Validate the service graph when the self-test asks for it.</summary>
    private static bool ValidateContainer() =>
        ShellSelfTest.IsRequested(Environment.GetCommandLineArgs());

    private IHost BuildHost()
    {
        // Scope validation stays off for the host itself: the WinUI shell resolves singleton
        // services from the root provider directly. Container validation is enabled for
        // the self-test.
        return Host.CreateDefaultBuilder()
            .UseDefaultServiceProvider(options =>
            {
                var validate = ValidateContainer();
                options.ValidateOnBuild = validate;
                options.ValidateScopes = false;
            })
            .ConfigureAppConfiguration(cfg =>
            {
                cfg.AddJsonFile("appsettings.json", optional: true);
                cfg.AddEnvironmentVariables();
            })
            // File logger, so an unhandled exception outside the presenters leaves a trace.
            // Warning and above only.
            .ConfigureLogging(log =>
            {
                log.AddProvider(new FileLoggerProvider(FileLogWriter.Default));
                log.AddFilter<FileLoggerProvider>(null, Microsoft.Extensions.Logging.LogLevel.Warning);
            })
            .ConfigureServices((ctx, svc) =>
            {
                // The shared composition of every host.
                CoreServices.AddValdarexCore(svc, ctx.Configuration, ValdarexHostProfile.Desktop);

                // The WinUI 3 shell host - platform-specific services only, on top of the
                // core registered above.
                svc.AddWinUiHost(_uiQueue);
            })
            .Build();
    }

    /// <summary>
    /// Create the first shell surface after startup decisions are resolved: stop at License
    /// when the local activation policy demands it, restore the persisted session, or ask
    /// the shell to bootstrap first use or show Sign-in. StartupFlow owns that order.
    /// </summary>
    private static void ShowInitialWindow(IServiceProvider services)
    {
        var tokenStore = services.GetRequiredService<LocalTokenStore>();
        var deviceConfig = services.GetRequiredService<DeviceConfigService>();
        var coreServerConnection = services.GetRequiredService<Valdarex.Ui.Core.Infrastructure.Sync.ServerConnection>();
        coreServerConnection.NormalizeMode();
        StartupFlow.Run(
            services.GetRequiredService<ILicenseStateService>(),
            () => TryRestoreSession(deviceConfig, tokenStore, services),
            () => IsFirstUse(services),
            new WinUiStartupScreens(services));
    }

    // Restore the stored session only when it has a user and, outside local auth mode,
    // has not expired.
    private static bool TryRestoreSession(
        DeviceConfigService deviceConfig, LocalTokenStore tokenStore, IServiceProvider services)
    {
        var stored = tokenStore.Load();
        if (stored is null || !stored.HasUser)
            return false;

        if (deviceConfig.AuthMode != "local" && stored.ExpiresAt <= DateTime.UtcNow)
            return false;

        services.GetRequiredService<SessionService>()
                .SetSession(stored.UserId, stored.OrganizationId, stored.DeviceId,
                    stored.UserName, stored.UserEmail, StoredSessionPermissions.Current(services, stored),
                    stored.AccessToken, stored.RefreshToken);
        return true;
    }

    // Whether no user exists at all: the install is brand new and StartupFlow bootstraps
    // first use instead of showing Sign-in. No session is signed in yet, so this reads
    // through IgnoreQueryFilters.
    private static bool IsFirstUse(IServiceProvider services)
    {
        using var scope = services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ValdarexDbContext>();
        return !db.Users.IgnoreQueryFilters().Any();
    }

    /// <summary>
    /// The business icon the administrator has accepted, written out where the shell and
    /// every shortcut reads it. Best effort: a missing icon is never worth delaying the
    /// window for.
    /// </summary>
    private static async Task MaterializeBusinessIconAsync(IServiceProvider services)
    {
        try
        {
            // The organisation comes from the persisted session.
            var store = services.GetRequiredService<LocalTokenStore>();
            var stored = store.Load();
            if (stored is null)
                return;
            var scope = services.CreateAsyncScope();
            try
            {
                await scope.ServiceProvider.GetRequiredService<Valdarex.Ui.Core.Services.Branding.BusinessIconService>()
                    .MaterializeAsync(stored.OrganizationId);
            }
            finally { await scope.DisposeAsync(); }
        }
        catch (Exception ex)
        {
            var logger = services.GetRequiredService<Microsoft.Extensions.Logging.ILogger<App>>();
            logger.LogError(ex, "Materialising the business icon failed");
        }
    }

    /// <summary>
    /// Check for a newer release in the background. Best effort: a found update only
    /// refreshes the notification center.
    /// </summary>
    private static void CheckForUpdatesInBackground(IServiceProvider services)
    {
        var coordinator = services.GetRequiredService<Valdarex.Ui.Core.Services.Updates.UpdateCoordinator>();
        var center = services.GetRequiredService<Valdarex.Ui.Core.Services.Notifications.INotificationCenter>();

        coordinator.UpdateFound += (_, _) => _ = center.RefreshAsync();
        _ = Task.Run(() => coordinator.CheckInBackgroundAsync());
    }

    /// <summary>
    /// Keep the shortcut icons equal to the accepted icon. They are rewritten when the icon
    /// changes and once at every start, so a pin cannot go stale.
    /// </summary>
    private static void KeepShortcutIconsInSync(IServiceProvider services)
    {
        var updater = services.GetRequiredService<Valdarex.WinUI.Services.Branding.ShortcutIconUpdater>();
        services.GetRequiredService<Valdarex.Ui.Core.Services.Branding.IAppIconProvider>()
            .IconChanged += (_, _) => _ = Task.Run(updater.Update);
        _ = Task.Run(updater.Update);
    }

    /// <summary>
    /// One snapshot per calendar day, best effort: a failure there never costs the user
    /// their session.
    /// </summary>
    private static async Task BackupDailyAsync(IServiceProvider services)
    {
        try
        {
            var scope = services.CreateAsyncScope();
            try { await scope.ServiceProvider.GetRequiredService<IBackupService>().CreateAutomaticIfDueAsync(); }
            finally { await scope.DisposeAsync(); }
        }
        catch (Exception ex)
        {
            var logger = services.GetRequiredService<Microsoft.Extensions.Logging.ILogger<App>>();
            logger.LogError(ex, "Automatic backup failed");
        }
    }

    // Mirror any exception that escapes a UI thread handler into the same file log, so a
    // crash outside the presenters still leaves a trace.
    private static void OnUnhandledException(object sender, Microsoft.UI.Xaml.UnhandledExceptionEventArgs e)
    {
        FileLogWriter.Default.Write(DateTimeOffset.Now, Microsoft.Extensions.Logging.LogLevel.Error,
            "Valdarex.WinUI", "Unhandled exception", e.Exception);
        if (StartupCheck.IsRequested(Environment.GetCommandLineArgs()))
            StartupCheck.Fail(e.Exception);
        // The self-test records it so its report names the cause.
        if (ShellSelfTest.IsRequested(Environment.GetCommandLineArgs()))
            ShellSelfTest.RecordUnhandledException(e.Exception);
    }
}
