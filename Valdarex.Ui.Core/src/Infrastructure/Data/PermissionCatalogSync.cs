using Valdarex.Auth.Constants;
using Valdarex.Auth.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Valdarex.Ui.Core.Infrastructure.Data;

/// <summary>
/// What the catalog sync changed. A database that is already up to date
/// yields zeros everywhere.
/// </summary>
public sealed record PermissionSyncResult(
    int PermissionsAdded,
    int GrantsAdded,
    int GrantsRemoved,
    int PermissionsDeleted)
{
    public bool Changed =>
        PermissionsAdded + GrantsAdded + GrantsRemoved + PermissionsDeleted > 0;
}

/// <summary>
/// Keeps the permission catalog and the roles of every tenant in step with
/// the permission keys this build knows.
///
/// System roles converge to their baseline; custom roles keep the keys that
/// are still in the catalog, with replaced keys translated to their successors.
/// </summary>
public static class PermissionCatalogSync
{
    /// <summary>
    /// Keys that were replaced or retired, and what holding one converges to.
    /// An empty list means the key is dropped without a successor.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string[]> Translation =
        new Dictionary<string, string[]>
        {
            ["products.view"] = ["catalog.view"],

            ["products.manage"] =
            [
                "catalog.manage",
                "costsheets.manage",
                "customers.view",
                "customers.manage"
            ],

            ["inventory.manage"] = ["inventory.view"],

            ["purchasing.manage"] =
            [
                "purchasing.view",
                "purchasing.create",
                "purchasing.confirm",
                "costs.view"
            ],

            ["reports.view"] =
            [
                "reports.view",
                "sales.view_all",
                "reports.export"
            ],

            ["settings.manage"] =
            [
                "settings.manage",
                "backup.manage",
                "finance.manage",
                "users.view",
                "users.manage"
            ],

            ["expenses.delete"] = ["expenses.manage"],

            ["reports.advanced"] = ["reports.export"],

            // Gone with no successor.
            ["sales.view"]      = [],
            ["settings.view"]   = [],
            ["devices.install"] = [],

            ["sales.create"] =
            [
                "sales.create",
                "orders.view",
                "orders.manage",
                "shifts.open",
                "shifts.close",
            ],
        };

    /// <summary>
    /// Brings the catalog and every role up to date.
    /// Idempotent: a second run on a converged database changes nothing.
    /// </summary>
    public static async Task<PermissionSyncResult> RunAsync(
        IServiceProvider services,
        Guid? onlyOrganization = null,
        CancellationToken ct = default)
    {
        ILogger? log = services.GetService<ILoggerFactory>()?.CreateLogger(nameof(PermissionCatalogSync));

        // A database without roles has nothing to reconcile.
        Guid[] organizations;
        await using (var probe = services.CreateAsyncScope())
        {
            organizations = await probe.ServiceProvider.GetRequiredService<ValdarexDbContext>()
                .Database
                .SqlQueryRaw<Guid>(@"SELECT DISTINCT ""OrganizationId"" AS ""Value"" FROM roles")
                .ToArrayAsync(ct);
        }
        if (organizations.Length == 0)
            return new PermissionSyncResult(0, 0, 0, 0);

        // 1. The catalog itself: keys this build knows that the database does not.
        int added = await AddMissingPermissionsAsync(services, log, ct);

        // 2. Roles, per tenant, each in its own scope.
        int grantsAdded = 0;
        int grantsRemoved = 0;
        foreach (var organization in organizations
                     .Where(o => o != Guid.Empty && (onlyOrganization is null || o == onlyOrganization.Value)))
        {
            await using var tenant = services.CreateAsyncScope();
            var db = tenant.ServiceProvider.GetRequiredService<ValdarexDbContext>();
            db.ScopeToOrganization(organization);

            (int a, int r) = await SyncRolesAsync(db, organization, log, ct);
            grantsAdded += a;
            grantsRemoved += r;
        }

        // 3. Keys gone from the catalog that no role holds any more.
        int deleted = await DeleteRetiredPermissionsAsync(services, log, ct);

        return new PermissionSyncResult(added, grantsAdded, grantsRemoved, deleted);
    }

    /// <summary>
    /// Adds every key this build knows that no permission row carries.
    /// </summary>
    public static async Task EnsureCatalogAsync(
        IServiceProvider services,
        CancellationToken ct = default)
    {
        ILogger? log = services.GetService<ILoggerFactory>()?.CreateLogger(nameof(PermissionCatalogSync));
        await AddMissingPermissionsAsync(services, log, ct);
    }

    /// <returns>How many permission rows were absent and added.</returns>
    private static async Task<int> AddMissingPermissionsAsync(
        IServiceProvider services, ILogger? log, CancellationToken ct)
    {
        HashSet<string> existing;
        await using (var scope = services.CreateAsyncScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<ValdarexDbContext>();
            var keys = await db.Permissions.Select(p => p.Key).ToListAsync(ct);
            existing = keys.ToHashSet();
            var missing = PermissionKeys.All.Where(k => !existing.Contains(k)).ToList();
            if (missing.Count == 0)
                return 0;

            // The key doubles as the description.
            foreach (string key in missing)
            {
                db.Permissions.Add(new Permission
                {
                    Id          = Guid.NewGuid(),
                    Key         = key,
                    Description = key,
                });

                if (log?.IsEnabled(LogLevel.Information) ?? false)
                    log.LogInformation("Permission catalog: added {Key}", key);
            }

            await db.SaveChangesAsync(ct);
            return missing.Count;
        }
    }

    private static async Task<(int Added, int Removed)> SyncRolesAsync(
        ValdarexDbContext db, Guid organization, ILogger? log, CancellationToken ct)
    {
        var permissions = await db.Permissions.ToListAsync(ct);
        var idByKey = permissions.ToDictionary(p => p.Key, p => p.Id);
        var keyById = permissions.ToDictionary(p => p.Id, p => p.Key);

        if (!await db.Roles.IgnoreQueryFilters(["SoftDelete"])
                .AnyAsync(r => r.IsSystem && r.Name == "WarehouseKeeper", ct))
        {
            // A tenant created before this role existed gets it now, with an
            // id derived from the organization and the role name.
            var when = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            using (db.ApplyingRemoteChanges())
            {
                db.Roles.Add(new Role
                {
                    Id = SystemRoles.DerivedId(organization, "WarehouseKeeper"),
                    OrganizationId = organization,
                    Name = "WarehouseKeeper",
                    IsSystem = true,
                    CreatedAt = when,
                    UpdatedAt = when,
                });
                await db.SaveChangesAsync(ct);
            }
        }

        var roles = await db.Roles.IgnoreQueryFilters(["SoftDelete"])
            .Include(r => r.RolePermissions)
            .ToListAsync(ct);

        // Translations of keys still in the catalog apply only while the
        // Administrator role exists and does not yet hold sales.view_all.
        var admin = roles.FirstOrDefault(r => r.IsSystem && r.Name == "Administrator");
        bool mayViewAll = admin is not null
            && !admin.RolePermissions.Any(rp => keyById.TryGetValue(rp.PermissionId, out var k)
                                             && k == "sales.view_all");

        int added = 0;
        int removed = 0;

        foreach (var role in roles)
        {
            var held = role.RolePermissions
                .Select(rp => keyById.TryGetValue(rp.PermissionId, out var k) ? k : null)
                .Where(k => k is not null)
                .Select(k => k!)
                .ToHashSet();

            HashSet<string> target;
            if (role.IsSystem && SystemRoles.All.Contains(role.Name))
            {
                // A known system role converges to its baseline.
                target = new HashSet<string>(SystemRoles.PermissionsOf(role.Name));
            }
            else
            {
                // A custom role keeps its own set, with replaced keys translated.
                target = new HashSet<string>();
                foreach (string key in held)
                {
                    if (Translation.TryGetValue(key, out string[]? successors)
                        && (mayViewAll || !PermissionKeys.All.Contains(key)))
                    {
                        target.UnionWith(successors);
                    }
                    else if (PermissionKeys.All.Contains(key))
                    {
                        // Still in the catalog: kept as granted.
                        target.Add(key);
                    }
                    // Otherwise: retired with no successor, dropped.
                }
            }

            foreach (var rp in role.RolePermissions.ToList())
            {
                if (!keyById.TryGetValue(rp.PermissionId, out string? key) || !target.Contains(key))
                {
                    db.RolePermissions.Remove(rp);
                    removed++;

                    if (log?.IsEnabled(LogLevel.Information) ?? false)
                        log.LogInformation(
                            "Permission catalog: role {Role} ({Organization}) loses {Key}",
                            role.Name, organization, key ?? rp.PermissionId.ToString());
                }
            }

            foreach (string key in target.Except(held).Order())
            {
                db.RolePermissions.Add(new RolePermission
                {
                    RoleId = role.Id,
                    PermissionId = idByKey[key],
                });
                added++;

                if (log?.IsEnabled(LogLevel.Information) ?? false)
                    log.LogInformation(
                        "Permission catalog: role {Role} ({Organization}) gains {Key}",
                        role.Name, organization, key);
            }
        }

        if (added + removed > 0)
            await db.SaveChangesAsync(ct);

        return (added, removed);
    }

    /// <summary>
    /// Deletes catalog rows whose key this build no longer knows, as long as
    /// no role still holds them.
    /// </summary>
    private static async Task<int> DeleteRetiredPermissionsAsync(
        IServiceProvider services, ILogger? log, CancellationToken ct)
    {
        await using var scope = services.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<ValdarexDbContext>();

        // Read now, after the roles were reconciled.
        var keys = await db.Permissions.Select(p => p.Key).ToListAsync(ct);
        var retired = keys
            .Where(k => !PermissionKeys.All.Contains(k))
            .ToList();

        if (retired.Count == 0)
            return 0;

        int deleted = 0;
        foreach (string key in retired)
        {
            deleted += await db.Database.ExecuteSqlRawAsync(
                "DELETE FROM permissions WHERE \"Key\" = {0} " +
                "AND \"Id\" NOT IN (SELECT \"PermissionId\" FROM role_permissions)",
                new object[] { key },
                ct);

            if (log?.IsEnabled(LogLevel.Information) ?? false)
                log.LogInformation("Permission catalog: removed retired key {Key}", key);
        }

        return deleted;
    }
}
