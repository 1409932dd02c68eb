/*
 * Stands in for Valdarex.WinUI's App (App.xaml.cs) and WinUiHostServices.AddWinUiHost: builds the host as
 * App.BuildHost does - the shared composition of every host, CoreServices.AddValdarexCore on the
 * Desktop profile - with the console stand-ins where the WinUI shell registers its own services,
 * and runs the start-up steps of App.OnLaunched that need no WinUI, in the same order. The licence
 * gate is Valdarex.WinUI's own StartupFlow; nothing here decides it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Console;
using Valdarex.Licensing.Abstractions;
using Valdarex.Ui.Core.DependencyInjection;
using Valdarex.Ui.Core.Infrastructure.Auth;
using Valdarex.Ui.Core.Infrastructure.Data;
using Valdarex.Ui.Core.Infrastructure.Instances;
using Valdarex.Ui.Core.Infrastructure.Sync;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Services.Backup;
using Valdarex.Ui.Core.Services.Branding;
using Valdarex.Ui.Core.Services.Diagnostics;
using Valdarex.Ui.Core.Services.Notifications;
using Valdarex.Ui.Core.Services.Printing;
using Valdarex.Ui.Core.Services.Updates;
using Valdarex.Ui.Core.Views.Instances;
using Valdarex.Ui.Core.Views.Settings;
using Valdarex.WinUI.Navigation;
using Valdarex.WinUI.Shell;

namespace Valdarex.HeadlessShell;

public static class HeadlessHost
{
    /// <summary>
    /// The host for an instance kept under <paramref name="dataRoot"/> instead of the user's local
    /// data folder: the instance is chosen there by the rules InstanceStartup applies (the first one
    /// is created when there is none) and selected with that root, then any staged restore is
    /// applied, as at a start. For tests and tries; a process selects one instance once.
    /// </summary>
    public static IHost Build(string dataRoot, HeadlessTerminal? terminal = null)
    {
        SelectInstance(dataRoot);
        PendingRestore.Apply();
        return Build(terminal ?? new HeadlessTerminal());
    }

    /// <summary>Selects the instance to use under <paramref name="dataRoot"/>, once per process.</summary>
    public static void SelectInstance(string dataRoot)
    {
        var root = Path.GetFullPath(dataRoot);
        if (InstanceLocation.Current is not null && InstanceLocation.Root == root)
        {
            return;
        }

        var registry = new InstanceRegistry(root, InstanceBusinessName.Read);
        var (instance, _) = InstanceSelection.Choose(registry.Load(), requested: null);
        InstanceLocation.Select(instance, root);
        registry.Touch(instance.Id);
    }

    /// <summary>The host as App.BuildHost builds it, with the console stand-ins for the WinUI shell's services.</summary>
    public static IHost Build(HeadlessTerminal terminal)
    {
        ArgumentNullException.ThrowIfNull(terminal);

        return Host.CreateDefaultBuilder()
            .UseDefaultServiceProvider(options =>
            {
                options.ValidateOnBuild = false;
                options.ValidateScopes = false;
            })
            .ConfigureAppConfiguration(cfg =>
            {
                cfg.AddJsonFile("appsettings.json", optional: true);
                cfg.AddEnvironmentVariables();
            })
            .ConfigureLogging(log =>
            {
                log.AddProvider(new FileLoggerProvider(FileLogWriter.Default));
                log.AddFilter<FileLoggerProvider>(null, LogLevel.Warning);
                // The WinUI program has no console to log to; here the console is the screen.
                log.AddFilter<ConsoleLoggerProvider>(null, LogLevel.None);
            })
            .ConfigureServices((ctx, svc) =>
            {
                CoreServices.AddValdarexCore(svc, ctx.Configuration, ValdarexHostProfile.Desktop);
                AddHeadlessHost(svc, terminal);
            })
            .Build();
    }

    /// <summary>What AddWinUiHost registers, one stand-in for each WinUI service.</summary>
    public static void AddHeadlessHost(IServiceCollection svc, HeadlessTerminal terminal)
    {
        svc.AddSingleton(terminal);
        svc.AddSingleton<IUiDispatcher, InlineUiDispatcher>();
        svc.AddSingleton<IApplicationHost, ConsoleApplicationHost>();
        svc.AddSingleton<IThemeService, ConsoleThemeService>();
        svc.AddSingleton<ILocalizationService, KeyLocalizationService>();

        svc.AddSingleton<ConsoleScreens>();
        svc.AddSingleton<ConsoleStartupScreens>();
        svc.AddSingleton<IStartupScreens>(sp => sp.GetRequiredService<ConsoleStartupScreens>());
        svc.AddSingleton<IShellPresenter>(sp => sp.GetRequiredService<ConsoleStartupScreens>());
        svc.AddSingleton<ConsoleNavigation>();
        svc.AddSingleton<INavigationService>(sp => sp.GetRequiredService<ConsoleNavigation>());

        // One drawer host per application: core's own, as WinUI registers it.
        svc.AddSingleton<IDrawerHost, DrawerHostCoordinator>();
        svc.AddSingleton<DrawerWidthStore>();

        svc.AddSingleton<IDialogService, ConsoleDialogService>();
        svc.AddSingleton<IPrintService, TextPrintService>();
        // Registered after core's NoTicketPrinter, so this one is used.
        svc.AddSingleton<ITicketPrinter, TextTicketPrinter>();
        svc.AddSingleton<IFilePicker, ConsoleFilePicker>();

        svc.AddSingleton<IUpdateService, NoUpdateService>();
        svc.AddSingleton<UpdateCoordinator>();
        svc.AddTransient<UpdatesViewModel>();
        svc.AddSingleton<INotificationSource, UpdateNotificationSource>();

        svc.AddSingleton<IProductImageEncoder, SkiaProductImageEncoder>();
        svc.AddSingleton<IBusinessIconRenderer, SkiaIconRenderer>();

        svc.AddSingleton<IInstanceLauncher, ConsoleInstanceLauncher>();
        svc.AddSingleton<BusinessSwitcherViewModel>();

        svc.AddSingleton<IQrCodeService, TextQrCodeService>();

        // What core leaves to a Linux host: DPAPI and the Windows fingerprint do not run here.
        svc.AddSingleton<ISecretProtector, KeyFileSecretProtector>();
        svc.AddSingleton<IMachineFingerprint, LinuxMachineFingerprint>();
    }

    /// <summary>
    /// App.OnLaunched's steps after the host is built: start it, migrate the database, take the
    /// daily backup.
    /// </summary>
    public static async Task StartAsync(IHost host)
    {
        await host.StartAsync();
        await DatabaseBootstrapper.MigrateAsync(host.Services);
        await BackupDailyAsync(host.Services);
    }

    /// <summary>
    /// App.ShowInitialWindow: the server mode is normalised, then StartupFlow opens the install
    /// wizard, activation, the shell or login on <paramref name="screens"/>.
    /// </summary>
    public static void ShowInitialScreen(IServiceProvider services, IStartupScreens screens)
    {
        var tokenStore = services.GetRequiredService<LocalTokenStore>();
        var deviceConfig = services.GetRequiredService<DeviceConfigService>();
        services.GetRequiredService<ServerConnection>().NormalizeMode();
        StartupFlow.Run(
            services.GetRequiredService<ILicenseStateService>(),
            () => TryRestoreSession(deviceConfig, tokenStore, services),
            () => IsFirstUse(services),
            screens);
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

    // Whether no user exists at all, read through IgnoreQueryFilters: no session is signed in yet.
    private static bool IsFirstUse(IServiceProvider services)
    {
        using var scope = services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ValdarexDbContext>();
        return !db.Users.IgnoreQueryFilters().Any();
    }

    // One snapshot per calendar day, best effort.
    private static async Task BackupDailyAsync(IServiceProvider services)
    {
        try
        {
            await using var scope = services.CreateAsyncScope();
            await scope.ServiceProvider.GetRequiredService<IBackupService>().CreateAutomaticIfDueAsync();
        }
        catch (Exception ex)
        {
            services.GetRequiredService<ILogger<HeadlessTerminal>>().LogError(ex, "Automatic backup failed");
        }
    }
}
