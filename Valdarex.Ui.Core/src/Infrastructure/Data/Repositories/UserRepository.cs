/*
 * Reads and writes an organization's users with their role links and roles. SaveAsync and
 * DeleteAsync enter a per-organization gate and read the active administrators from the database.
 * They pass those administrators, the user's id and whether the user stays an administrator to
 * LastAdministratorRule before committing. An administrator is a user who is not soft-deleted and
 * who links to a system role named "Administrator" in the organization.
 */
using Valdarex.Auth;
using Valdarex.Auth.Abstractions;
using Valdarex.Auth.Entities;
using Valdarex.Sync;
using Microsoft.EntityFrameworkCore;

namespace Valdarex.Ui.Core.Infrastructure.Data.Repositories;

public class UserRepository : IUserRepository
{
    private readonly ValdarexDbContext _db;

    public UserRepository(ValdarexDbContext db)
    {
        _db = db;
    }

    public async Task<User?> GetByIdAsync(Guid id, CancellationToken ct = default)
        => await _db.Set<User>()
            .Include(u => u.UserRoles)
                .ThenInclude(ur => ur.Role)
            .FirstOrDefaultAsync(u => u.Id == id, ct);

    public async Task<User?> GetByEmailAsync(Guid organizationId, string email, CancellationToken ct = default)
        => await _db.Set<User>()
            .Include(u => u.UserRoles)
                .ThenInclude(ur => ur.Role)
            .FirstOrDefaultAsync(u => u.OrganizationId == organizationId && u.Email == email, ct);

    public async Task<IReadOnlyList<User>> GetAllAsync(
        Guid organizationId,
        bool includeInactive = false,
        string? sortBy = null,
        bool sortDescending = false,
        CancellationToken ct = default)
    {
        IQueryable<User> query = _db.Set<User>().AsQueryable();
        // Only the filter named "SoftDelete" is lifted, and any other query filters on User still
        // apply.
        if (includeInactive) query = query.IgnoreQueryFilters(["SoftDelete"]);

        var base_ = query.Where(u => u.OrganizationId == organizationId);

        // A null or unknown sortBy sorts ascending by name and ignores sortDescending.
        IOrderedQueryable<User> ordered = sortBy switch
        {
            "name"      => sortDescending ? base_.OrderByDescending(u => u.Name)      : base_.OrderBy(u => u.Name),
            "email"     => sortDescending ? base_.OrderByDescending(u => u.Email)     : base_.OrderBy(u => u.Email),
            "updatedAt" => sortDescending ? base_.OrderByDescending(u => u.UpdatedAt) : base_.OrderBy(u => u.UpdatedAt),
            _           => base_.OrderBy(u => u.Name),
        };

        return await ordered
            .Include(u => u.UserRoles)
                .ThenInclude(ur => ur.Role)
            .ToListAsync(ct);
    }

    // Gates on the organization, so the administrator count and the write
    // cannot be interleaved with another save in the same organization.
    public async Task SaveAsync(User user, CancellationToken ct = default)
    {
        using var _ = await KeyedGate.EnterAsync(user.OrganizationId, ct);

        // This is a no-tracking query against the database, so it reflects the saved state and not
        // the pending edit.
        var before = await ActiveAdministratorIdsAsync(user.OrganizationId, ct);

        var adminRoleIds = await AdministratorRoleIdsAsync(user.OrganizationId, ct);

        // An account being archived leaves with its roles, exactly as it would
        // through DeleteAsync.
        var remaining = !user.DeletedAt.HasValue
                        && user.UserRoles.Any(ur => adminRoleIds.Contains(ur.RoleId));

        // A refusal throws before anything is written. remaining is true only for a user who is
        // not archived and still links to an administrator role.
        if (LastAdministratorRule.Refuses(before, user.Id, remaining))
        {
            // Discard the edit; otherwise it is still tracked and commits later.
            Discard(user);
            throw new LastAdministratorException();
        }

        // A user unknown to this context is inserted. An already tracked user is written by
        // SaveChangesAsync as an update.
        if (_db.Entry(user).State == EntityState.Detached)
        {
            _db.Set<User>().Add(user);
        }

        await _db.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        var user = await _db.Set<User>().FindAsync([id], ct);
        // Deleting an id that does not exist does nothing.
        if (user == null) return;

        using var _ = await KeyedGate.EnterAsync(user.OrganizationId, ct);

        // Passing false states that the user holds no administrator role after deletion.
        if (LastAdministratorRule.Refuses(
                await ActiveAdministratorIdsAsync(user.OrganizationId, ct), user.Id, false))
        {
            throw new LastAdministratorException();
        }

        // The row stays in the table. ActiveAdministratorIdsAsync excludes it through its
        // DeletedAt == null check.
        user.DeletedAt = DateTime.UtcNow;
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Several matching roles or none are possible. With none, no user counts as an administrator.
    /// </summary>
    private async Task<List<Guid>> AdministratorRoleIdsAsync(Guid organizationId, CancellationToken ct)
        => await _db.Set<Role>().AsNoTracking()
            .Where(r => r.OrganizationId == organizationId && r.IsSystem && r.Name == "Administrator")
            .Select(r => r.Id)
            .ToListAsync(ct);

    private async Task<IReadOnlyCollection<Guid>> ActiveAdministratorIdsAsync(Guid organizationId, CancellationToken ct)
    {
        var roleIds = await AdministratorRoleIdsAsync(organizationId, ct);

        return await _db.Set<User>().AsNoTracking()
            .Where(u => u.OrganizationId == organizationId
                        && u.DeletedAt == null
                        && u.UserRoles.Any(ur => roleIds.Contains(ur.RoleId)))
            .Select(u => u.Id)
            .ToListAsync(ct);
    }

    // A rejected edit can already be tracked, together with its role links,
    // so SaveChangesAsync would still commit it.
    private void Discard(User user)
    {
        // The entries are copied first, so detaching them does not change the sequence being
        // enumerated.
        foreach (var entry in _db.ChangeTracker.Entries<UserRole>()
                     .Where(e => e.Entity.UserId == user.Id).ToList())
        {
            entry.State = EntityState.Detached;
        }

        _db.Entry(user).State = EntityState.Detached;
    }
}
