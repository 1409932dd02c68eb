using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Valdarex.HeadlessShell;
using Valdarex.Tests.Screens.Account;
using Valdarex.Tests.Startup;
using Valdarex.Ui.Core.Infrastructure.Auth;
using Valdarex.Ui.Core.Services;

namespace Valdarex.Tests.Screens.Account2;

/// <summary>
/// The program's own container (HeadlessHost.Build) over the test run's instance, whose business
/// the install wizard made (AccountWorld), with its owner signed in as the login screen signs them
/// in. The licence stays as it is: none. The console reads the lines a test types.
/// </summary>
internal sealed class OwnerShell : IDisposable
{
    private readonly AccountWorld _world;
    private readonly IHost _host;
    private readonly IServiceScope _scope;
    private readonly Queue<Func<string>> _typed = new();

    private OwnerShell(AccountWorld world)
    {
        _world = world;
        _host = HeadlessHost.Build(TestInstance.Root, new HeadlessTerminal(new TypedLines(_typed), Shown));
        _scope = _host.Services.CreateScope();
    }

    public StringWriter Shown { get; } = new();

    public IServiceProvider Services => _host.Services;

    public Guid OrganizationId => _world.OrganizationId;

    public ISessionService Session => Services.GetRequiredService<ISessionService>();

    public static async Task<OwnerShell> StartAsync()
    {
        var shell = new OwnerShell(await AccountWorld.StartAsync());
        var owner = await shell.Get<LocalAuthService>().AuthenticateAsync(
            shell._world.OrganizationId, shell._world.DeviceId, shell._world.OwnerEmail, AccountWorld.Password);
        shell.Session.SetSession(owner!.UserId, owner.OrganizationId, owner.DeviceId, owner.UserName,
            owner.UserEmail, owner.PermissionKeys, string.Empty, string.Empty);
        return shell;
    }

    /// <summary>A user added on the users screen with <paramref name="roleName"/>, signed in here in the owner's place.</summary>
    public async Task SignInNewUserAsync(string roleName)
    {
        await _world.SignInNewUserAsync(roleName);
        var user = _world.Session;
        Session.SetSession(user.UserId, user.OrganizationId, user.DeviceId, user.UserName, user.UserEmail,
            user.PermissionKeys, string.Empty, string.Empty);
    }

    /// <summary>A service or screen from the scope the shell window's screens share.</summary>
    public T Get<T>() where T : notnull => _scope.ServiceProvider.GetRequiredService<T>();

    /// <summary>The lines the user types next.</summary>
    public void Types(params string[] lines)
    {
        _typed.Clear();
        foreach (var line in lines) _typed.Enqueue(() => line);
    }

    /// <summary>What the user does on the dialog then open, of type <typeparamref name="T"/>, before typing <paramref name="line"/>.</summary>
    public void OnDialog<T>(Action<T> act, string line) => _typed.Enqueue(() =>
    {
        act((T)Get<ConsoleScreens>().CurrentViewModel!);
        return line;
    });

    public void Dispose()
    {
        _scope.Dispose();
        _host.Dispose();
        _world.Dispose();
    }

    private sealed class TypedLines(Queue<Func<string>> typed) : TextReader
    {
        public override string? ReadLine() => typed.TryDequeue(out var next) ? next() : null;
    }
}
