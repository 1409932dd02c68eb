// Two devices of one business against the sync server replacement (stubs/SyncServer), hosted in
// process. The business is made through the program's own provisioning, then each device goes
// through the program's connection and sync classes: behind the licence check, as the background
// service calls them once the licence grants multi_device.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.TestHost;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Valdarex.Auth.Entities;
using Valdarex.Catalog.Entities;
using Valdarex.POS.Entities;
using Valdarex.Sync;
using Valdarex.Sync.Protocol;
using Valdarex.Ui.Core.Infrastructure.Auth;
using Valdarex.Ui.Core.Infrastructure.Data;
using Valdarex.Ui.Core.Infrastructure.Sync;
using Valdarex.Ui.Core.Views.Devices;
using Xunit;
using SyncServerProgram = Valdarex.Stubs.SyncServer.Program;

namespace Valdarex.Tests.Sync.Server;

/// <summary>
/// xUnit builds a new instance for each test, so each test starts its own in-process server and its
/// own list of devices.
/// </summary>
public sealed class ServerSyncTests : IAsyncLifetime
{
    private const string OwnerEmail = "ana@tiendasur.test";
    private const string OwnerPassword = "Clave-Segura-1";

    private WebApplication _server = null!;
    private readonly List<SyncDevice> _devices = [];

    /// <summary>
    /// UseTestServer makes the registered server a TestServer. Devices are built against it, so
    /// their requests stay in process.
    /// </summary>
    private TestServer Host => (TestServer)_server.Services.GetRequiredService<IServer>();

    public async Task InitializeAsync()
    {
        _server = SyncServerProgram.Build([], b => b.WebHost.UseTestServer());
        await _server.StartAsync();
    }

    public async Task DisposeAsync()
    {
        // Devices are disposed before the server they talk to.
        foreach (var device in _devices) await device.DisposeAsync();
        await _server.DisposeAsync();
    }

    [Fact]
    public async Task A_joining_device_downloads_the_business_from_the_snapshot()
    {
        var (_, owner, code) = await FirstDeviceAsync();

        var b = await NewDeviceAsync();
        b.BringLicenceFile();
        // The joining device uses the organization code returned by the first device's
        // registration, the owner's credentials and a fresh device id.
        var joined = await b.Connection.JoinAsync(SyncDevice.ServerUrl, code, OwnerEmail, OwnerPassword, Guid.NewGuid());
        Assert.Equal(ServerError.None, joined.Error);
        Assert.Equal(owner.OrganizationId, joined.OrganizationId);

        var download = await b.Connection.DownloadAsync();

        Assert.True(download.Completed);
        // The snapshot carries one user, the owner provisioned on the first device.
        Assert.Equal(1, download.Users);
        var (user, currencies, registers) = await b.InScopeAsync(async db => (
            await db.Set<User>().IgnoreQueryFilters().SingleAsync(),
            await db.Set<Currency>().IgnoreQueryFilters().Select(c => c.Code).OrderBy(c => c).ToListAsync(),
            await db.Set<CashRegister>().IgnoreQueryFilters().CountAsync()));
        Assert.Equal(owner.UserId, user.Id);
        Assert.Equal(OwnerEmail, user.Email);
        Assert.Equal(["CUP", "USD"], currencies);
        Assert.Equal(1, registers);
        // It came as the snapshot, not replayed from the event feed.
        var sources = await b.InScopeAsync(db => db.ChangeLogs.Select(c => c.FieldChanges).Distinct().ToListAsync());
        // Every change-log row on the joined device carries the snapshot marker, so none came from
        // replaying the event feed.
        Assert.Equal([SnapshotJson.SnapshotMarker], sources);
    }

    [Fact]
    public async Task A_product_created_on_one_device_appears_on_the_other_after_a_sync()
    {
        var (a, owner, code) = await FirstDeviceAsync();
        var b = await JoinedDeviceAsync(owner, code);

        var product = new Product { OrganizationId = owner.OrganizationId, Name = "Café molido 250 g" };
        // The product is written straight through the device's database context, with no screen or
        // service involved.
        await a.InScopeAsync(db =>
        {
            db.Set<Product>().Add(product);
            return db.SaveChangesAsync();
        });

        // Device a pushes first, then b pulls. AppliedEntityTypes names what b applied from the
        // pull.
        Assert.True((await a.SyncAsync()).Completed);
        var pulled = await b.SyncAsync();

        Assert.True(pulled.Completed);
        Assert.Contains(nameof(Product), pulled.AppliedEntityTypes!);
        var arrived = await b.InScopeAsync(db => db.Set<Product>().IgnoreQueryFilters().SingleAsync(p => p.Id == product.Id));
        Assert.Equal("Café molido 250 g", arrived.Name);
    }

    [Fact]
    public async Task An_expense_recorded_on_one_device_is_stored_on_the_other_after_a_sync()
    {
        var (a, owner, code) = await FirstDeviceAsync();
        var b = await JoinedDeviceAsync(owner, code);

        // The category is still tracked when the expense is saved, as on the expense screen.
        var expense = await a.InScopeAsync(async db =>
        {
            var category = new ExpenseCategory { OrganizationId = owner.OrganizationId, Name = "Local" };
            db.Set<ExpenseCategory>().Add(category);
            await db.SaveChangesAsync();
            var row = new Expense
            {
                OrganizationId = owner.OrganizationId, CategoryId = category.Id, Description = "Alquiler",
                Amount = 120.50m, AppliedRate = 1m, Date = DateOnly.FromDateTime(DateTime.Today),
                CurrencyId = await db.Set<Currency>().Where(c => c.Code == "CUP").Select(c => c.Id).SingleAsync(),
            };
            db.Set<Expense>().Add(row);
            await db.SaveChangesAsync();
            return row;
        });

        Assert.True((await a.SyncAsync()).Completed);
        Assert.True((await b.SyncAsync()).Completed);

        var arrived = await b.InScopeAsync(db => db.Set<Expense>().IgnoreQueryFilters().SingleOrDefaultAsync(e => e.Id == expense.Id));
        Assert.NotNull(arrived);
        // Category and amount are compared as one tuple, so the expense arrived with its link and
        // its exact decimal.
        Assert.Equal((expense.CategoryId, 120.50m), (arrived.CategoryId, arrived.Amount));
    }

    [Fact]
    public async Task A_revoked_device_is_refused_and_what_it_records_stays_with_it()
    {
        var (a, owner, code) = await FirstDeviceAsync();
        var b = await JoinedDeviceAsync(owner, code);

        // Device a revokes b through the roster API using b's device id.
        var revoked = await a.Services.GetRequiredService<IDeviceRosterApi>().RevokeAsync(b.Session.DeviceId);
        Assert.Equal(ServerError.None, revoked);

        var product = new Product { OrganizationId = owner.OrganizationId, Name = "Azúcar 1 kg" };
        await b.InScopeAsync(db =>
        {
            db.Set<Product>().Add(product);
            return db.SaveChangesAsync();
        });
        var refused = await b.SyncAsync();

        Assert.False(refused.Completed);
        Assert.Equal(ServerError.DeviceRevoked, b.Auth.BlockedReason);
        // The refused sync plus the DeviceRevoked reason map to the DeviceBlocked status.
        Assert.Equal(SyncStatus.DeviceBlocked, SyncBackgroundService.StatusFor(refused.Completed, b.Auth.BlockedReason));
        Assert.True((await a.SyncAsync()).Completed);
        // Device a syncs normally and never receives the product recorded on the revoked device.
        Assert.False(await a.InScopeAsync(db => db.Set<Product>().IgnoreQueryFilters().AnyAsync(p => p.Id == product.Id)));
    }

    [Fact]
    public async Task A_server_that_asks_for_a_newer_protocol_stops_the_push_and_says_the_app_is_behind()
    {
        var (a, owner, _) = await FirstDeviceAsync();
        // The server's required protocol is raised at run time, after the first sync has already
        // succeeded.
        _server.Configuration["ProtocolVersion"] = "5.0";

        await a.InScopeAsync(db =>
        {
            db.Set<Product>().Add(new Product { OrganizationId = owner.OrganizationId, Name = "Arroz 1 kg" });
            return db.SaveChangesAsync();
        });
        var result = await a.SyncAsync();

        Assert.False(result.Completed);
        Assert.Equal("5.0", a.Auth.ProtocolMismatch?.Required);
        Assert.Null(a.Auth.BlockedReason);
        // With 4.8 as the local version, comparing against the required 5.0 gives AppTooOld.
        Assert.Equal(ProtocolGap.AppTooOld, ProtocolCompatibility.Compare("4.8", a.Auth.ProtocolMismatch!.Required));
        Assert.Equal(SyncStatus.ProtocolMismatch, SyncBackgroundService.StatusFor(result.Completed, null, protocolMismatch: true));
        // The product's change log is still unsynced, so the push was stopped rather than partly
        // sent.
        Assert.True(await a.InScopeAsync(db => db.ChangeLogs.AnyAsync(c => c.EntityType == nameof(Product) && c.SyncedAt == null)));
    }

    [Fact]
    public async Task Events_behind_a_page_the_server_refuses_entirely_are_still_pushed()
    {
        var (a, owner, _) = await FirstDeviceAsync();

        // A damaged event that ranks first and fills a page alone; the server refuses it on every push.
        var refused = new ChangeLog
        {
            OrganizationId = owner.OrganizationId, DeviceId = owner.DeviceId, EntityType = "Role",
            EntityId = Guid.Empty, Operation = SyncOperation.Update, Payload = new string('x', 4_000_001),
        };
        var product = new Product { OrganizationId = owner.OrganizationId, Name = "Aceite 1 l" };
        await a.InScopeAsync(db =>
        {
            db.ChangeLogs.Add(refused);
            db.Set<Product>().Add(product);
            return db.SaveChangesAsync();
        });

        var result = await a.SyncAsync();

        // The result names exactly one rejected event, by its entity type and reason.
        Assert.Equal(["Role: invalid_event"], result.Rejections!);
        // The product's change log is marked synced even though the page ahead of it was refused.
        Assert.False(await a.InScopeAsync(db => db.ChangeLogs.AnyAsync(c => c.EntityId == product.Id && c.SyncedAt == null)));
    }

    [Fact]
    public async Task Verify_names_the_row_a_device_has_not_pulled_and_agrees_once_it_has()
    {
        var (a, owner, code) = await FirstDeviceAsync();
        var b = await JoinedDeviceAsync(owner, code);
        var product = new Product { OrganizationId = owner.OrganizationId, Name = "Frijoles 500 g" };
        await a.InScopeAsync(db =>
        {
            db.Set<Product>().Add(product);
            return db.SaveChangesAsync();
        });
        Assert.True((await a.SyncAsync()).Completed);

        using (var scope = b.Services.CreateScope())
        {
            var client = scope.ServiceProvider.GetRequiredService<ApiSyncClient>();
            var fingerprint = scope.ServiceProvider.GetRequiredService<SyncFingerprint>();
            // The verification runs on device b before it pulls the product that a pushed.
            var server = await client.VerifyAsync();
            Assert.NotNull(server);

            var behind = Assert.Single(SyncVerifier.Compare(await fingerprint.ComputeAsync(), server.Tables),
                d => d.EntityType == nameof(Product));
            // Only the Product table differs: 0 rows on the device against 1 on the server.
            Assert.Equal((0, 1), (behind.LocalCount, behind.ServerCount));
            var row = Assert.Single(SyncVerifier.CompareRows(
                (await fingerprint.ComputeRowsAsync(nameof(Product)))!, (await client.VerifyRowsAsync(nameof(Product)))!));
            // The row comparison names the missing product by its id in D format and marks it
            // OnlyServer.
            Assert.Equal((product.Id.ToString("D"), SyncRowDifferenceKind.OnlyServer), (row.Key, row.Kind));
        }

        Assert.True((await b.SyncAsync()).Completed);
        using (var scope = b.Services.CreateScope())
        {
            var server = await scope.ServiceProvider.GetRequiredService<ApiSyncClient>().VerifyAsync();
            var local = await scope.ServiceProvider.GetRequiredService<SyncFingerprint>().ComputeAsync();
            // Every table the server holds, the device now holds the same: count and content.
            Assert.All(server!.Tables, table => Assert.Contains(table, local));
        }
    }

    /// <summary>A business made on a first device, connected to the server and synced once.</summary>
    private async Task<(SyncDevice Device, StoredSession Owner, string Code)> FirstDeviceAsync()
    {
        var a = await NewDeviceAsync();
        StoredSession owner;
        // The business is provisioned locally on the device before any server call.
        using (var scope = a.Services.CreateScope())
            owner = await scope.ServiceProvider.GetRequiredService<LocalInstallService>()
                .ProvisionLocalAsync("Tienda Sur", "Ana", OwnerEmail, OwnerPassword);
        // The owner is signed in with empty access and refresh tokens.
        a.Session.SetSession(owner.UserId, owner.OrganizationId, owner.DeviceId, owner.UserName, owner.UserEmail,
            owner.PermissionKeys, string.Empty, string.Empty);

        // Registering returns the organization code that joining devices need.
        var registered = await a.Connection.RegisterAsync(SyncDevice.ServerUrl, owner.OrganizationId, "Tienda Sur", owner.DeviceId);
        Assert.Equal(ServerError.None, registered.Error);
        Assert.True((await a.SyncAsync()).Completed);
        return (a, owner, registered.OrganizationCode!);
    }

    /// <summary>A second device joined and downloaded, with the owner signed in on it.</summary>
    private async Task<SyncDevice> JoinedDeviceAsync(StoredSession owner, string code)
    {
        var b = await NewDeviceAsync();
        b.BringLicenceFile();
        // The device id is made here, so the join and the session both use the same one.
        var deviceId = Guid.NewGuid();
        Assert.Equal(ServerError.None,
            (await b.Connection.JoinAsync(SyncDevice.ServerUrl, code, OwnerEmail, OwnerPassword, deviceId)).Error);
        Assert.True((await b.Connection.DownloadAsync()).Completed);
        b.Session.SetSession(owner.UserId, owner.OrganizationId, deviceId, owner.UserName, owner.UserEmail,
            owner.PermissionKeys, string.Empty, string.Empty);
        return b;
    }

    private async Task<SyncDevice> NewDeviceAsync()
    {
        var device = await SyncDevice.CreateAsync(Host);
        // Each device is tracked so DisposeAsync can release it.
        _devices.Add(device);
        return device;
    }
}
