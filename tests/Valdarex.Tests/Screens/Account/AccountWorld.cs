using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Valdarex.Tests.Startup;
using Valdarex.Auth.Abstractions;
using Valdarex.HeadlessShell;
using Valdarex.Ui.Core.Infrastructure.Auth;
using Valdarex.Ui.Core.Infrastructure.Data;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Views.Users;
using Valdarex.Auth.Entities;

namespace Valdarex.Tests.Screens.Account;

/// <summary>
/// The program's services for the start-up and account screens, over one instance under a scratch
/// root, and a business created the way the install wizard creates it.
/// </summary>
internal sealed class AccountWorld : IDisposable
{
    public const string Password = "secreto1";

    private static readonly SemaphoreSlim Once = new(1, 1);
    private static Business? _business;

    private readonly IHost _host;

    private AccountWorld(IHost host, Business business)
    {
        _host = host;
        OrganizationId = business.OrganizationId;
        DeviceId = business.DeviceId;
        OwnerId = business.OwnerId;
        OwnerEmail = business.OwnerEmail;
        RecoveryCode = business.RecoveryCode;
    }

    public IServiceProvider Services => _host.Services;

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
        var host = Build();
        var services = host.Services;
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
        return new AccountWorld(host, _business);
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

    public void Dispose() => _host.Dispose();

    private sealed record Business(Guid OrganizationId, Guid DeviceId, Guid OwnerId, string OwnerEmail, string? RecoveryCode);

    private static async Task<Business> CreateBusinessAsync(IServiceProvider services)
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

    /// <summary>The host as the program builds it (HeadlessHost.Build: CoreServices on the Desktop profile and the stand-in shell's services) over the run's instance.</summary>
    private static IHost Build() => HeadlessHost.Build(TestInstance.Root, new HeadlessTerminal(TextReader.Null, TextWriter.Null));
}
