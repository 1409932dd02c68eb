using Valdarex.Auth.Abstractions;
using Valdarex.Auth.Entities;
using Valdarex.Auth.Login;
using Valdarex.Ui.Core.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace Valdarex.Ui.Core.Infrastructure.Auth;

/// <summary>
/// Validates credentials against the local database. The POS works offline, so login
/// must never depend on the API; this reads the same seeded users/roles/permissions.
/// 
/// Scoping is applied explicitly with the organization id.
/// </summary>
public class LocalAuthService
{
    private readonly ValdarexDbContext _db;
    private readonly IPasswordHasher _hasher;
    private readonly PinAttemptLimiter _pinLimiter;

    public LocalAuthService(ValdarexDbContext db, IPasswordHasher hasher, PinAttemptLimiter pinLimiter)
    {
        _db = db;
        _hasher = hasher;
        _pinLimiter = pinLimiter;
    }

    /// <summary>
    /// The id of the organization, when there is exactly one to sign in to. A
    /// register normally serves one business, and asking for its id every time
    /// would add work without adding any safety.
    /// </summary>
    public async Task<Guid?> SingleOrganizationWithUsersAsync(CancellationToken ct = default)
    {
        var ids = await _db.Users
            .IgnoreQueryFilters(["Tenant"])
            .Select(u => u.OrganizationId)
            .Distinct()
            .Take(2)
            .ToListAsync(ct);

        return ids.Count == 1 ? ids[0] : null;
    }

    /// <summary>
    /// The users of an organization, ordered by name, with their roles.
    /// </summary>
    public async Task<IReadOnlyList<LocalUserSummary>> ListUsersAsync(Guid organizationId, CancellationToken ct = default)
    {
        var users = await _db.Users
            .Include(u => u.UserRoles).ThenInclude(ur => ur.Role)
            .Where(u => u.OrganizationId == organizationId)
            .OrderBy(u => u.Name)
            .ToListAsync(ct);

        return users.Select(u => (User: u, Role: u.UserRoles.Select(ur => ur.Role).FirstOrDefault(r => r is not null)))
            .Select(x => new LocalUserSummary(
                x.User.Id,
                x.User.Name,
                x.User.Email,
                x.Role?.Name ?? string.Empty,
                x.Role is { IsSystem: true },
                !string.IsNullOrEmpty(x.User.PinHash),
                x.User.PinLength ?? 0)).ToList();
    }

    /// <summary>
    /// Returns the local user with their permission keys, or null when credentials fail.
    /// </summary>
    /// <param name="email">
    /// The email as written, or its short form, which is resolved against the
    /// organization's active domains.
    /// </param>
    public async Task<LocalAuthResult?> AuthenticateAsync(Guid organizationId, Guid deviceId, string email, string password, CancellationToken ct = default)
    {
        if (LoginNameRule.IsShortName(email))
        {
            var resolved = await ResolveShortNameAsync(organizationId, email, ct);
            if (resolved is null)
            {
                // The same answer as a wrong password. Saying "no domain matches"
                // would confirm which usernames exist.
                return null;
            }

            email = resolved;
        }

        var user = await LoadUserWithPermissionsAsync(u => u.OrganizationId == organizationId && u.Email == email, ct);

        if (user is null || !_hasher.Verify(password, user.PasswordHash))
            return null;

        if (deviceId != Guid.Empty)
        {
            await _pinLimiter.ClearAsync(organizationId, deviceId, user.Id, ct);
        }

        return ToResult(user, deviceId);
    }

    /// <summary>
    /// The full addresses a short name could be, checked against the organization's
    /// active domains.
    /// </summary>
    /// <remarks>
    /// Two users that differ only in case, or that share a name across two domains,
    /// would make a short name mean two accounts at once. That is refused rather than
    /// guessed: which one the cashier meant cannot be known, so letting them in as
    /// either would be letting them in as the wrong person.
    /// </remarks>
    private async Task<string?> ResolveShortNameAsync(Guid organizationId, string typed, CancellationToken ct)
    {
        var domains = await _db.EmailDomains
            .AsNoTracking()
            .Where(d => d.OrganizationId == organizationId && d.Active)
            .Select(d => d.Domain)
            .ToListAsync(ct);

        var wanted = LoginNameRule.CandidateEmails(typed, domains);
        if (wanted.Count == 0)
        {
            return null;
        }

        // Two rows are enough to spot a duplicate without reading the whole table.
        var matches = await _db.Users
            .AsNoTracking()
            .Where(u => u.OrganizationId == organizationId && wanted.Contains(u.Email.Trim().ToLower()))
            .Select(u => u.Email)
            .Take(2)
            .ToListAsync(ct);

        return matches.Count == 1 ? matches[0] : null;
    }

    /// <summary>
    /// Whether re-entering this user's password is demanded now. This is the screen's
    /// only question about the PIN, so answering it here keeps the lock logic in one
    /// place instead of being repeated wherever a list of users is drawn.
    /// </summary>
    public async Task<bool> IsPinLockedAsync(Guid organizationId, Guid deviceId, Guid userId, CancellationToken ct = default)
    {
        var state = await _pinLimiter.GetAsync(organizationId, deviceId, userId, ct);
        return state.Locked;
    }

    /// <summary>
    /// Signs a user in with their PIN on this register, or reports how many tries are left.
    /// </summary>
    /// <remarks>
    /// A locked account is refused outright, even with the right PIN, because demanding
    /// the password first is the whole point of the lock.
    /// </remarks>
    public async Task<PinAuthAttempt> AuthenticateWithPinAsync(Guid organizationId, Guid deviceId, Guid userId, string pin, CancellationToken ct = default)
    {
        var state = await _pinLimiter.GetAsync(organizationId, deviceId, userId, ct);
        if (state.Locked)
        {
            return new PinAuthAttempt(null, Locked: true);
        }

        var user = await LoadUserWithPermissionsAsync(u => u.OrganizationId == organizationId && u.Id == userId, ct);

        if (user is null || string.IsNullOrEmpty(user.PinHash) || !_hasher.Verify(pin, user.PinHash))
        {
            var failed = await _pinLimiter.RecordFailureAsync(organizationId, deviceId, userId, ct);

            return failed.Locked
                ? new PinAuthAttempt(null, Locked: true)
                : new PinAuthAttempt(null, false, failed.RemainingTries);
        }

        await _pinLimiter.ClearAsync(organizationId, deviceId, userId, ct);

        return new PinAuthAttempt(ToResult(user, deviceId));
    }

    /// <summary>
    /// The same result <see cref="AuthenticateAsync"/> builds, but for a user already
    /// known to be present.
    /// </summary>
    /// <remarks>
    /// Entering a user's password proves they are at this till, which is exactly what a
    /// PIN proves, so it clears any lock on that PIN rather than leaving it ready to
    /// fire on the next visit.
    /// </remarks>
    public async Task<LocalAuthResult?> LoadResultAsync(Guid organizationId, Guid deviceId, Guid userId, CancellationToken ct = default)
    {
        var user = await LoadUserWithPermissionsAsync(u => u.OrganizationId == organizationId && u.Id == userId, ct);

        if (user is null)
        {
            return null;
        }

        if (deviceId != Guid.Empty)
        {
            await _pinLimiter.ClearAsync(organizationId, deviceId, userId, ct);
        }

        return ToResult(user, deviceId);
    }

    /// <summary>
    /// Loads a user with their roles and permissions.
    /// </summary>
    private Task<User?> LoadUserWithPermissionsAsync(System.Linq.Expressions.Expression<Func<User, bool>> where, CancellationToken ct)
    {
        return _db.Users
            .Include(u => u.UserRoles).ThenInclude(ur => ur.Role)
            .ThenInclude(r => r.RolePermissions).ThenInclude(rp => rp.Permission)
            .FirstOrDefaultAsync(where, ct);
    }

    private static LocalAuthResult ToResult(User user, Guid deviceId)
    {
        var keys = user.UserRoles
            .SelectMany(ur => ur.Role?.RolePermissions ?? new List<RolePermission>())
            .Select(rp => rp.Permission?.Key)
            .Where(k => k is not null)
            .Distinct()
            .Cast<string>()
            .ToList();

        return new LocalAuthResult(user.Id, user.OrganizationId, deviceId, user.Name, user.Email, keys, user.MustChangePassword);
    }
}
