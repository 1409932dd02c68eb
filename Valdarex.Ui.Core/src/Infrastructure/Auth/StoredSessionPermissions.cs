namespace Valdarex.Ui.Core.Infrastructure.Auth;

// The stored session snapshots the user's permission keys at sign-in time. A role edit from the
// users screen must reach the people holding that role without waiting for them to sign in again,
// so the authorization path resolves the keys from the database. The snapshot is used only when
// the database cannot answer: the account is not found in this organization, or the query fails.
// A user with no role at all is found, so he gets zero permissions rather than the snapshot.

using Valdarex.Ui.Core.Infrastructure.Data;

using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

public static class StoredSessionPermissions
{
    public static IReadOnlyList<string> Current(IServiceProvider services, StoredSession stored)
    {
        try
        {
            using var scope = services.CreateScope();

            var user = scope.ServiceProvider.GetRequiredService<ValdarexDbContext>().Users
                .Include(u => u.UserRoles).ThenInclude(ur => ur.Role)
                    .ThenInclude(r => r.RolePermissions).ThenInclude(rp => rp.Permission)
                .FirstOrDefault(u => u.Id == stored.UserId && u.OrganizationId == stored.OrganizationId);

            if (user is null)
            {
                return stored.PermissionKeys;
            }

            return [.. user.UserRoles
                .SelectMany(ur => ur.Role?.RolePermissions ?? [])
                .Select(rp => rp.Permission?.Key)
                .Where(k => k is not null)
                .Distinct()
                .Cast<string>()];
        }
        catch (Exception ex) when (ex is InvalidOperationException or DbUpdateException or SqliteException)
        {
            return stored.PermissionKeys;
        }
    }
}
