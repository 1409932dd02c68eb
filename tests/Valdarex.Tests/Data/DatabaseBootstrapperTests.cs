using System.Text;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Valdarex.Auth.Constants;
using Valdarex.Auth.Entities;
using Valdarex.Ui.Core.Infrastructure.Auth;
using Valdarex.Ui.Core.Infrastructure.Data;
using Xunit;

namespace Valdarex.Tests.Data;

/// <summary>
/// The start's database step over a new SQLite file: the context registered as CoreServices
/// registers it, then <see cref="DatabaseBootstrapper.MigrateAsync"/>.
/// </summary>
public sealed class DatabaseBootstrapperTests : IDisposable
{
    /// <summary>
    /// Each test gets its own file, because xUnit creates a new instance for each test and calls
    /// Dispose after it.
    /// </summary>
    private readonly NewDatabaseFile _file = new();

    public void Dispose() => _file.Dispose();

    [Fact]
    public async Task A_new_file_gets_every_table_of_the_model_and_all_migrations()
    {
        await DatabaseBootstrapper.MigrateAsync(_file.Services);

        using var scope = _file.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ValdarexDbContext>();
        // The table names the model maps are compared with those SQLite lists; extra tables in the
        // file, such as the migrations history, do not fail the check.
        var modelTables = db.Model.GetEntityTypes().Select(e => e.GetTableName()!).ToHashSet();
        var fileTables = Query("SELECT name FROM sqlite_master WHERE type = 'table'").Select(r => r[0]).ToHashSet();

        Assert.Empty(modelTables.Except(fileTables));
        // Every known migration is recorded as applied, in the same order.
        Assert.Equal(db.Database.GetMigrations(), await db.Database.GetAppliedMigrationsAsync());
        Assert.Empty(await db.Database.GetPendingMigrationsAsync());
    }

    [Fact]
    public async Task Roles_are_reconciled_with_the_catalog_and_a_second_run_changes_nothing()
    {
        await DatabaseBootstrapper.MigrateAsync(_file.Services);
        var org = Guid.NewGuid();
        var custom = Guid.NewGuid();
        using (var scope = _file.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<ValdarexDbContext>();
            // A key outside PermissionKeys.All stands for a retired permission, and the custom
            // role below is granted it.
            var retired = new Permission { Id = Guid.NewGuid(), Key = "products.view", Description = "products.view" };
            db.Permissions.Add(retired);
            // A system Administrator role with no grants, which the next run has to fill in.
            db.Roles.Add(new Role { Id = Guid.NewGuid(), OrganizationId = org, Name = "Administrator", IsSystem = true });
            db.Roles.Add(new Role { Id = custom, OrganizationId = org, Name = "Counter", IsSystem = false });
            db.RolePermissions.Add(new RolePermission { RoleId = custom, PermissionId = retired.Id });
            await db.SaveChangesAsync();
        }

        // This second run does the reconciling that the assertions below check.
        await DatabaseBootstrapper.MigrateAsync(_file.Services);

        using (var scope = _file.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<ValdarexDbContext>();
            var held = await db.RolePermissions
                .Join(db.Roles, rp => rp.RoleId, r => r.Id, (rp, r) => new { r.Name, rp.PermissionId })
                .Join(db.Permissions, x => x.PermissionId, p => p.Id, (x, p) => new { x.Name, p.Key })
                .ToListAsync();
            // The administrator ends up with exactly its catalogue grants, compared as sorted
            // keys.
            Assert.Equal(SystemRoles.PermissionsOf("Administrator").Order(),
                held.Where(h => h.Name == "Administrator").Select(h => h.Key).Order());
            // The custom role's grant on the retired key is expected to become catalog.view, with
            // nothing else added.
            Assert.Equal(["catalog.view"], held.Where(h => h.Name == "Counter").Select(h => h.Key));
            // A built-in role missing from the file is created.
            Assert.True(await db.Roles.AnyAsync(r => r.IsSystem && r.Name == "WarehouseKeeper"));
            // The permission table ends up holding exactly the catalogue keys, so the retired key
            // is gone.
            Assert.Equal(PermissionKeys.All.Order(), (await db.Permissions.Select(p => p.Key).ToListAsync()).Order());
        }

        // A further run must leave every row and the stamp exactly as they were.
        var before = Dump();
        await DatabaseBootstrapper.MigrateAsync(_file.Services);
        Assert.Equal(before, Dump());
    }

    [Fact]
    public async Task The_start_after_a_local_install_leaves_the_new_business_as_provisioned()
    {
        await DatabaseBootstrapper.MigrateAsync(_file.Services);
        using (var scope = _file.Services.CreateScope())
        {
            var install = new LocalInstallService(
                scope.ServiceProvider.GetRequiredService<ValdarexDbContext>(),
                new BcryptPasswordHasher(),
                new DeviceConfigService(_file.Path + ".device.json"),
                new LocalTokenStore(_file.Path + ".session.json"));
            // Provisioning writes its device and session files next to the database file, where
            // NewDatabaseFile deletes them.
            await install.ProvisionLocalAsync("Mi negocio", "Admin", "admin@example.com", "Secret-123");
        }

        var before = Dump();
        // The bootstrapper must not alter anything the install has just written.
        await DatabaseBootstrapper.MigrateAsync(_file.Services);
        Assert.Equal(before, Dump());
    }

    /// <summary>Every row of every table, and the backfill stamp.</summary>
    private string Dump()
    {
        // The dump holds user_version first, then each table by name with its rows as pipe-joined
        // text. The rows are sorted, so the order SQLite returns them in cannot make two equal
        // dumps differ.
        var text = new StringBuilder();
        text.AppendLine(Query("PRAGMA user_version")[0][0]);
        foreach (var table in Query("SELECT name FROM sqlite_master WHERE type = 'table' ORDER BY name").Select(r => r[0]))
        {
            text.AppendLine(table);
            // The table name is double-quoted so that any name is read as an identifier.
            foreach (var row in Query($"SELECT * FROM \"{table}\"").Select(r => string.Join("|", r)).Order())
                text.AppendLine(row);
        }
        return text.ToString();
    }

    private List<string[]> Query(string sql)
    {
        // Each call opens a new connection, which sees the file as saved, independent of any
        // context.
        using var connection = new SqliteConnection($"Data Source={_file.Path}");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        using var reader = command.ExecuteReader();
        var rows = new List<string[]>();
        // Each column becomes text, and a null result from Convert.ToString becomes an empty
        // string.
        while (reader.Read())
            rows.Add(Enumerable.Range(0, reader.FieldCount).Select(i => Convert.ToString(reader.GetValue(i)) ?? "").ToArray());
        return rows;
    }
}
