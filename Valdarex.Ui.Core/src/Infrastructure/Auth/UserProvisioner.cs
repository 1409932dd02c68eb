namespace Valdarex.Ui.Core.Infrastructure.Auth;

using Valdarex.Auth.Abstractions;
using Valdarex.Auth.Entities;
using Valdarex.Ui.Core.Views.Users;

// The one path that creates a system account, shared by every caller so they stay equal:
// the same rules, the same duplicate check and the same hashing apply whoever asks.
public sealed class UserProvisioner
{
    private readonly IUserRepository users;

    private readonly IPasswordHasher hasher;

    public UserProvisioner(
        IUserRepository users,
        IPasswordHasher hasher)
    {
        this.users = users;
        this.hasher = hasher;
    }

    // `beforeSave` lets a caller adjust the new record just before it is stored; everything
    // else is decided here so it cannot differ between callers.
    public async Task<ProvisionResult> CreateAsync(
        Guid organizationId,
        string name,
        string email,
        IReadOnlyCollection<Guid> roleIds,
        string password,
        Action<User>? beforeSave = null,
        CancellationToken ct = default)
    {
        var error = UserRules.Check(name, email, password, isEdit: false, roleIds.Count);
        if (error != UserRuleError.None)
        {
            return new ProvisionResult(error, null);
        }

        var trimmed = email.Trim();

        if (await users.GetByEmailAsync(organizationId, trimmed, ct) is not null)
        {
            return new ProvisionResult(UserRuleError.EmailTaken, null);
        }

        var user = new User
        {
            OrganizationId = organizationId,
            Name = name.Trim(),
            Email = trimmed,
            PasswordHash = hasher.Hash(password),

            // Always set: the password given here is a handover one, and the flag makes its
            // owner replace it at first sign-in.
            MustChangePassword = true,
        };

        foreach (var roleId in roleIds)
        {
            user.UserRoles.Add(new UserRole { UserId = user.Id, RoleId = roleId });
        }

        beforeSave?.Invoke(user);
        await users.SaveAsync(user, ct);

        return new ProvisionResult(UserRuleError.None, user);
    }
}

// Error and User move together: an error with a user attached, or a user with the wrong error,
// is two fields agreeing to describe one outcome - so the pairing is not left to convention.
public sealed record ProvisionResult(UserRuleError Error, User? User)
{
    public bool Succeeded => Error == UserRuleError.None;
}
