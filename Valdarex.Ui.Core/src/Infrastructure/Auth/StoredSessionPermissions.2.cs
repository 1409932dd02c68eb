using Valdarex.Auth.Entities;
using Valdarex.Ui.Core.Infrastructure.Data;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Valdarex.Ui.Core.Infrastructure.Auth;

/// <summary>
/// The permission keys the UI acts on, read for a stored session from the database.
/// </summary>
public static class StoredSessionPermissions
{
    /// <summary>
    /// <paramref name="stored"/>'s keys as granted <em>now</em>. The grant is read from the database, so a
    /// grant changed while the app was closed changes the menu on this start as well.
    ///
    /// When the user is not found, or the read itself fails, the keys cached in the session are returned.
    /// </summary>
    public static IReadOnlyList<string> Current(IServiceProvider services, StoredSession stored)
    {
        try
        {
            using var scope = services.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<ValdarexDbContext>();

            var grants = context.Users
                .Include(u => u.UserRoles).ThenInclude(ur => ur.Role!)
                    .ThenInclude(r => r.RolePermissions).ThenInclude(rp => rp.Permission!)
                .FirstOrDefault(u => u.Id == stored.UserId && u.OrganizationId == stored.OrganizationId);

            if (grants is null) return stored.PermissionKeys;

            var current = new List<string>();
            current.AddRange(
                (from role in grants.UserRoles.SelectMany(ur => ur.Role?.RolePermissions ?? [])
                 select role.Permission?.Key
                 into key
                 where key is not null
                 select key).Distinct().Cast<string>());
            return current.AsReadOnly();
        }
        catch (Exception e) when (e is InvalidOperationException or DbUpdateException or SqliteException)
        {
            return stored.PermissionKeys;
        }
    }
}
