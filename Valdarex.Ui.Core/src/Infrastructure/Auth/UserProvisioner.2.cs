using Valdarex.Auth.Abstractions;
using Valdarex.Auth.Entities;
using Valdarex.Ui.Core.Views.Users;
using User = Valdarex.Auth.Entities.User;

namespace Valdarex.Ui.Core.Infrastructure.Auth;

public sealed record ProvisionResult(UserRuleError Error, User? User)
{
    public bool Succeeded => Error == UserRuleError.None;
}

/// <summary>
/// Creates a user: checks the input rules, refuses an e-mail already taken in the organisation, hashes
/// the password, assigns the roles and saves through the user repository.
/// </summary>
public sealed class UserProvisioner
{
    private readonly IUserRepository _users;
    private readonly IPasswordHasher _hasher;

    public UserProvisioner(IUserRepository users, IPasswordHasher hasher)
    {
        _users = users;
        _hasher = hasher;
    }

    /// <summary>
    /// A freshly created user must change the password they were handed, so every account created here
    /// is flagged with <c>MustChangePassword</c>.
    /// </summary>
    public async Task<ProvisionResult> CreateAsync(
        Guid organizationId,
        string name,
        string email,
        IReadOnlyCollection<Guid> roleIds,
        string password,
        Action<User>? beforeSave = null,
        CancellationToken ct = default)
    {
        var error = UserRules.Check(name, email, password, passwordRequired: true, roleCount: roleIds.Count);
        if (error != UserRuleError.None)
        {
            return new ProvisionResult(error, null);
        }

        var trimmed = email.Trim();
        if (await _users.GetByEmailAsync(organizationId, trimmed, ct) is not null)
        {
            return new ProvisionResult(UserRuleError.EmailTaken, null);
        }

        var user = new User
        {
            OrganizationId = organizationId,
            Name = name.Trim(),
            Email = trimmed,
            PasswordHash = _hasher.Hash(password),
            MustChangePassword = true,
        };

        foreach (var roleId in roleIds)
        {
            user.UserRoles.Add(new UserRole { UserId = user.Id, RoleId = roleId });
        }

        // Let a caller put in whatever else the user needs before the one save, so creating the user
        // takes a single write.
        beforeSave?.Invoke(user);

        await _users.SaveAsync(user, ct);
        return new ProvisionResult(UserRuleError.None, user);
    }
}
