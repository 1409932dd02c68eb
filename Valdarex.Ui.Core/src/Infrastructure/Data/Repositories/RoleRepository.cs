/*
 * Manages an organization's roles together with their permission links through the shared EF Core
 * context. Role reads eagerly load RolePermissions and each linked Permission, so callers get the
 * full permission set in one query. SetPermissionsAsync replaces a role's links with a given list
 * by comparing it against the stored rows, and bumps the role's UpdatedAt so the change travels
 * with the role. Unlike the catalog repositories, DeleteAsync removes the role row outright.
 */
using Valdarex.Auth.Abstractions;
using Valdarex.Auth.Entities;
using Microsoft.EntityFrameworkCore;

namespace Valdarex.Ui.Core.Infrastructure.Data.Repositories
{
    /// <summary>
    /// Implementación EF Core del repositorio de roles.
    /// </summary>
    public class RoleRepository : IRoleRepository
    {
        private readonly ValdarexDbContext _db;

        public RoleRepository(ValdarexDbContext db)
        {
            _db = db;
        }

        public async Task<Role?> GetByIdAsync(Guid id, CancellationToken ct = default)
        {
            return await _db.Set<Role>()
                .Include(r => r.RolePermissions)
                    .ThenInclude(rp => rp.Permission)
                .FirstOrDefaultAsync(r => r.Id == id, ct);
        }

        public async Task<IReadOnlyList<Role>> GetAllAsync(Guid organizationId, CancellationToken ct = default)
        {
            return await _db.Set<Role>()
                .Where(r => r.OrganizationId == organizationId)
                .Include(r => r.RolePermissions)
                    .ThenInclude(rp => rp.Permission)
                .OrderBy(r => r.Name)
                .ToListAsync(ct);
        }

        public async Task SaveAsync(Role role, CancellationToken ct = default)
        {
            if (_db.Entry(role).State == EntityState.Detached)
            {
                _db.Set<Role>().Add(role);
            }
            await _db.SaveChangesAsync(ct);
        }

        public async Task DeleteAsync(Guid id, CancellationToken ct = default)
        {
            var role = await _db.Set<Role>().FindAsync([id], ct);
            if (role != null)
            {
                // This is a hard delete; when the id is unknown nothing is pending, so the
                // SaveChangesAsync that follows writes nothing.
                _db.Set<Role>().Remove(role);
            }
            await _db.SaveChangesAsync(ct);
        }

        public async Task<IReadOnlyList<Permission>> GetAllPermissionsAsync(CancellationToken ct = default)
        {
            // Permissions are global here: there is no organization filter, and results are sorted
            // by Key.
            return await _db.Set<Permission>()
                .OrderBy(p => p.Key)
                .ToListAsync(ct);
        }

        public async Task SetPermissionsAsync(Guid roleId, IReadOnlyList<Guid> permissionIds, CancellationToken ct = default)
        {
            // When the role does not exist, the method returns silently without removing or adding
            // any links.
            var roleExists = await _db.Set<Role>().AnyAsync(r => r.Id == roleId, ct);
            if (!roleExists)
                return;

            var existing = await _db.Set<RolePermission>()
                .Where(rp => rp.RoleId == roleId)
                .ToListAsync(ct);

            // Two sets drive the comparison: stored links {A, B} and requested {B, C} remove A,
            // add C and leave B untouched; an empty request removes every link.
            var existingIds = existing.Select(rp => rp.PermissionId).ToHashSet();
            var keepIds = permissionIds.ToHashSet();

            // Remove permissions no longer assigned
            _db.Set<RolePermission>().RemoveRange(
                existing.Where(rp => !keepIds.Contains(rp.PermissionId)));

            // Add new permissions
            _db.Set<RolePermission>().AddRange(
                permissionIds
                    .Where(id => !existingIds.Contains(id))
                    .Select(id => new RolePermission { RoleId = roleId, PermissionId = id }));

            // Bump SyncableEntity.UpdatedAt so the next push includes the role's
            // permission changes. RolePermission has no UpdatedAt column of its own,
            // so we bump at the Role level — when the Role syncs, the server snapshot
            // will include the updated RolePermission set.
            var role = await _db.Set<Role>().FirstOrDefaultAsync(r => r.Id == roleId, ct);
            if (role is not null)
            {
                role.UpdatedAt = DateTime.UtcNow;
            }

            // Removals, additions and the UpdatedAt stamp are all committed in one
            // SaveChangesAsync call.
            await _db.SaveChangesAsync(ct);
        }
    }
}
