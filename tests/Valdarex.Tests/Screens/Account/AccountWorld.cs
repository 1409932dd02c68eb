using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Valdarex.Audit.Abstractions;
using Valdarex.Auth.Abstractions;
using Valdarex.Catalog.Abstractions;
using Valdarex.HeadlessShell;
using Valdarex.Licensing;
using Valdarex.Licensing.Abstractions;
using Valdarex.Ui.Core.Infrastructure.Auth;
using Valdarex.Ui.Core.Infrastructure.Data;
using Valdarex.Ui.Core.Infrastructure.Data.Repositories;
using Valdarex.Ui.Core.Infrastructure.Instances;
using Valdarex.Ui.Core.Infrastructure.Licensing;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Views.Account;
using Valdarex.Ui.Core.Views.Instances;
using Valdarex.Ui.Core.Views.License;
using Valdarex.Ui.Core.Views.Users;
using Valdarex.Ui.Core.Views.Install;
using Valdarex.Ui.Core.Infrastructure.Sync;
using Valdarex.Ui.Core.Services.Branding;
using Valdarex.WinUI.Navigation;
using Valdarex.Auth.Entities;

namespace Valdarex.Tests.Screens.Account;

/// <summary>
/// The program's services for the start-up and account screens, over one instance under a scratch
/// root, and a business created the way the install wizard creates it.
/// </summary>
/// <remarks>
/// CoreServices (and so the stand-in shell's HeadlessHost.Build) is not in the build yet: until it
/// is, the container is registered here line for line as CoreServices.AddValdarexCore registers
/// these services on the Desktop profile, with the stand-in shell's services where the WinUI host
/// registers its own.
/// </remarks>
internal sealed class AccountWorld : IDisposable
{
    public const string Password = "secreto1";

    private static readonly string Root = Path.Combine(Path.GetTempPath(), $"valdarex-tests-{Environment.ProcessId}");
    private static readonly SemaphoreSlim Once = new(1, 1);
    private static Business? _business;

    private AccountWorld(ServiceProvider services, Business business)
    {
        Services = services;
        OrganizationId = business.OrganizationId;
        DeviceId = business.DeviceId;
        OwnerId = business.OwnerId;
        OwnerEmail = business.OwnerEmail;
        RecoveryCode = business.RecoveryCode;
    }

    public ServiceProvider Services { get; }

    public ISessionService Session => Services.GetRequiredService<ISessionService>();

    public Guid OrganizationId { get; }

    public Guid DeviceId { get; }

    public Guid OwnerId { get; }

    public string OwnerEmail { get; }

    /// <summary>The code the install wizard showed its owner.</summary>
    public string? RecoveryCode { get; }

    /// <summary>
    /// The program started again over the instance's business, nobody signed in. An instance holds
    /// one business: the first start migrates its database and creates the business the way the
    /// install wizard does (InstallWizardViewModel.ProvisionAsync, then the recovery code it issues).
    /// </summary>
    public static async Task<AccountWorld> StartAsync()
    {
        var services = Build();
        await Once.WaitAsync();
        try
        {
            _business ??= await CreateBusinessAsync(services);
        }
        finally
        {
            Once.Release();
        }

        services.GetRequiredService<ISessionService>().ClearSession();
        return new AccountWorld(services, _business);
    }

    public T Get<T>() where T : notnull => Services.CreateScope().ServiceProvider.GetRequiredService<T>();

    /// <summary>A user added on the users screen (UsersViewModel.AddUser through UserDialogViewModel), then signed in.</summary>
    public async Task<User> SignInNewUserAsync(string roleName)
    {
        using var scope = Services.CreateScope();
        var sp = scope.ServiceProvider;
        var users = sp.GetRequiredService<IUserRepository>();
        var roles = await sp.GetRequiredService<IRoleRepository>().GetAllAsync(OrganizationId);

        var dialog = new UserDialogViewModel(sp.GetRequiredService<ILocalizationService>());
        dialog.Initialize(OrganizationId, null, roles, async e => await users.GetByEmailAsync(OrganizationId, e) is null);
        dialog.Name = $"{roleName} {Guid.NewGuid():N}"[..20];
        dialog.Email = $"{Guid.NewGuid():N}@shop.example";
        dialog.Password = Password;
        dialog.Roles.Single(r => r.Role.Name == roleName).IsChecked = true;
        await dialog.ConfirmCommand.ExecuteAsync(null);

        var user = dialog.Result!;
        user.PasswordHash = sp.GetRequiredService<IPasswordHasher>().Hash(dialog.NewPassword!);
        await users.SaveAsync(user);

        var signedIn = await sp.GetRequiredService<LocalAuthService>()
            .AuthenticateAsync(OrganizationId, DeviceId, user.Email, Password);
        Session.SetSession(signedIn!.UserId, signedIn.OrganizationId, signedIn.DeviceId, signedIn.UserName,
            signedIn.UserEmail, signedIn.PermissionKeys, string.Empty, string.Empty);
        return user;
    }

    public void Dispose() => Services.Dispose();

    /// <summary>The windows the stand-in shell would open; these tests stop before any opens.</summary>
    private sealed class NoWindows : IShellPresenter
    {
        public void ShowShell() => throw new InvalidOperationException("No shell in these tests.");

        public void ShowLogin() => throw new InvalidOperationException("No login window in these tests.");
    }

    private sealed record Business(Guid OrganizationId, Guid DeviceId, Guid OwnerId, string OwnerEmail, string? RecoveryCode);

    private static async Task<Business> CreateBusinessAsync(ServiceProvider services)
    {
        await DatabaseBootstrapper.MigrateAsync(services);

        var email = "owner@shop.example";
        using var scope = services.CreateScope();
        var stored = await scope.ServiceProvider.GetRequiredService<LocalInstallService>()
            .ProvisionLocalAsync("Cafetería Sol", "Ana Owner", email, Password, organizationId: Guid.NewGuid());
        services.GetRequiredService<ISessionService>().SetSession(stored.UserId, stored.OrganizationId,
            stored.DeviceId, stored.UserName, stored.UserEmail, stored.PermissionKeys, stored.AccessToken,
            stored.RefreshToken);
        var code = await scope.ServiceProvider.GetRequiredService<PasswordRecoveryService>()
            .IssueCodeAsync(stored.OrganizationId);

        return new Business(stored.OrganizationId, stored.DeviceId, stored.UserId, email, code);
    }

    private static ServiceProvider Build()
    {
        if (InstanceLocation.Current is null)
        {
            var registry = new InstanceRegistry(Root, InstanceBusinessName.Read);
            var (instance, _) = InstanceSelection.Choose(registry.Load(), requested: null);
            InstanceLocation.Select(instance, Root);
            registry.Touch(instance.Id);
        }

        var svc = new ServiceCollection();
        svc.AddLogging();

        // CoreServices.AddInfrastructure
        svc.AddScoped<IAuditLogger, AuditLogger>();
        svc.AddScoped<IAuditLogRepository, AuditLogRepository>();
        InstanceLocation.EnsureDirectories();
        svc.AddDbContext<ValdarexDbContext>(
            opts => SqliteOptions.UseValdarexSqlite(opts, $"Data Source={InstanceLocation.DatabasePath}"),
            ServiceLifetime.Scoped,
            ServiceLifetime.Scoped);
        svc.AddHttpClient("api");
        svc.AddSingleton<IInstanceService, InstanceService>();

        // CoreServices.AddAuth (Desktop)
        svc.AddSingleton<SessionService>();
        svc.AddSingleton<ISessionService>(sp => sp.GetRequiredService<SessionService>());
        svc.AddScoped<ICurrentUser, SessionCurrentUser>();
        svc.AddSingleton<LocalTokenStore>();
        svc.AddSingleton<IUserSessionRevoker, StoredSessionRevoker>();
        svc.AddSingleton<DeviceConfigService>();
        svc.AddSingleton<DeviceCredentialStore>();
        svc.AddTransient<ServerEnrollmentClient>();
        svc.AddScoped<PinAttemptLimiter>();
        svc.AddSingleton<RecoveryAttemptLimiter>();
        svc.AddScoped<PasswordRecoveryService>();
        svc.AddScoped<PasswordResetRequestStore>();
        svc.AddSingleton<PasswordResetTokenVerifier>();
        svc.AddScoped<LocalAuthService>();
        svc.AddScoped<LoginTargetResolver>();
        svc.AddScoped<IPasswordHasher, BcryptPasswordHasher>();
        svc.AddScoped<IUserRepository, UserRepository>();
        svc.AddScoped<IRoleRepository, RoleRepository>();

        // CoreServices.AddRepositories
        svc.AddScoped<ISettingsRepository, SettingsRepository>();
        svc.AddScoped<LocalInstallService>();
        svc.AddScoped<BusinessIconService>();
        svc.AddScoped<AppIconProvider>(_ => new AppIconProvider(""));
        svc.AddSingleton<IBusinessIconRenderer, NullBusinessIconRenderer>();

        // CoreServices.AddSyncAndLicensing (licensing)
        svc.AddSingleton<LocalLicenseStore>();
        svc.AddSingleton<ITrustedTimeClock, LocalTrustedTimeClock>();
        svc.AddSingleton<ILicenseValidator, LicenseVerifier>();
        svc.AddSingleton<ILicenseStateService, LicenseStateService>();
        svc.AddSingleton<DeviceSyncAuth>();
        svc.AddSingleton<ServerConnection>();

        // CoreServices.AddValdarexViewModels
        svc.AddTransient<UserLanguagePreference>();
        svc.AddTransient<UserProfileService>();
        svc.AddTransient<PasswordChanger>();
        svc.AddTransient<PinManager>();
        svc.AddTransient<AccountViewModel>();
        svc.AddTransient<LicenseViewModel>();
        svc.AddTransient<InstallWizardViewModel>();

        // The stand-in shell's services (HeadlessHost.AddHeadlessHost)
        svc.AddSingleton(new HeadlessTerminal(TextReader.Null, TextWriter.Null));
        svc.AddSingleton<IApplicationHost, ConsoleApplicationHost>();
        svc.AddSingleton<ILocalizationService, KeyLocalizationService>();
        svc.AddSingleton<IMachineFingerprint, LinuxMachineFingerprint>();
        svc.AddSingleton<ISecretProtector>(new KeyFileSecretProtector(Path.Combine(Root, "secret.key")));
        svc.AddSingleton<IFilePicker, ConsoleFilePicker>();
        svc.AddSingleton<IProductImageEncoder, SkiaProductImageEncoder>();
        svc.AddSingleton<ConsoleScreens>();
        svc.AddSingleton<IShellPresenter, NoWindows>();
        svc.AddSingleton<INavigationService, ConsoleNavigation>();
        svc.AddSingleton<IInstanceLauncher, ConsoleInstanceLauncher>();
        svc.AddSingleton<BusinessSwitcherViewModel>();

        return svc.BuildServiceProvider();
    }
}
