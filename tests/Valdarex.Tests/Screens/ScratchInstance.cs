using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Valdarex.HeadlessShell;
using Valdarex.Licensing.Abstractions;
using Valdarex.POS.Abstractions;
using Valdarex.Ui.Core.DependencyInjection;
using Valdarex.Ui.Core.Infrastructure.Auth;
using Valdarex.Ui.Core.Infrastructure.Data;
using Valdarex.Ui.Core.Infrastructure.Instances;
using Valdarex.Ui.Core.Infrastructure.Licensing;
using Valdarex.Ui.Core.Infrastructure.Services;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Services.Backup;

namespace Valdarex.Tests.Screens;

/// <summary>
/// The program's composition as HeadlessHost.Build makes it (CoreServices.AddValdarexCore on the
/// Desktop profile, then the stand-in shell's services), for a test that wants a business of its
/// own: a process selects one instance (InstanceLocation) once, so what the composition points at
/// that instance's files is pointed at <c>dir</c> instead: the database (the context's options and
/// the licence state's reading of the organization) and the process-wide stores the screens write
/// (the stored session, the device configuration, the server credentials and their key, the
/// backups, the device's register). Nothing else is registered by hand.
/// </summary>
internal static class ScratchInstance
{
    public static IServiceCollection Compose(string dir, HeadlessTerminal terminal)
    {
        var svc = new ServiceCollection();
        svc.AddLogging();
        CoreServices.AddValdarexCore(svc, new ConfigurationBuilder().Build(), ValdarexHostProfile.Desktop);
        HeadlessHost.AddHeadlessHost(svc, terminal);

        var database = Path.Combine(dir, "valdarex.db");
        svc.RemoveAll<IDbContextOptionsConfiguration<ValdarexDbContext>>();
        svc.ConfigureDbContext<ValdarexDbContext>(opts => SqliteOptions.UseValdarexSqlite(opts, $"Data Source={database}"));
        svc.AddSingleton(new LocalTokenStore(Path.Combine(dir, "session.json")));
        svc.AddSingleton(new DeviceConfigService(Path.Combine(dir, "device.json")));
        svc.AddSingleton<ISecretProtector>(new KeyFileSecretProtector(Path.Combine(dir, "secret.key")));
        svc.AddSingleton(sp => new DeviceCredentialStore(Path.Combine(dir, "server.json"), sp.GetRequiredService<ISecretProtector>()));
        svc.AddSingleton<ILicenseStateService>(sp => new LicenseStateService(sp.GetRequiredService<ILicenseValidator>(),
            sp.GetRequiredService<IMachineFingerprint>(), sp.GetRequiredService<LocalLicenseStore>(),
            () => InstanceOrganization.Read(database)));
        svc.AddSingleton(new BackupPaths(Path.Combine(dir, "backups"), Path.Combine(dir, "restore-pending.db")));
        // FileDeviceRegisterStore keeps its file in the selected instance's folder, whatever the host.
        svc.AddSingleton<IDeviceRegisterStore, InMemoryDeviceRegisterStore>();
        return svc;
    }
}
