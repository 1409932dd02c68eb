/*
 * Turns the organization's users into signing entries and reads or edits the signed-in user's own
 * profile, keyed by the session's organization and user ids. Saving reloads the user, trims the
 * fields and writes the whole entity back.
 */
using Valdarex.Auth.Abstractions;
using Valdarex.Auth.Entities;

namespace Valdarex.Ui.Core.Services;

/// <summary>
/// The signing staff of this organization, and the profile of the user signed in.
/// </summary>
public sealed class UserProfileService(IUserRepository users, ISessionService session) : ISigningUsers
{
    /// <inheritdoc />
    public async Task<IReadOnlyList<SigningUser>> GetActiveAsync(CancellationToken ct = default)
    {
        List<SigningUser> entries = [];
        IReadOnlyList<User> all = await users.GetAllAsync(session.OrganizationId, includeInactive: true, sortBy: "name", ct: ct);

        entries.AddRange(all.Select(u => new SigningUser(u.Id, u.Name, u.JobTitle)));
        return entries.AsReadOnly();
    }

    /// <inheritdoc />
    public async Task<SigningUser?> GetOwnAsync(CancellationToken ct = default)
    {
        User? user = await users.GetByIdAsync(session.UserId, ct);
        // A session user id with no matching record yields null rather than a profile.
        return user is null ? null : new SigningUser(user.Id, user.Name, user.JobTitle);
    }

    /// <inheritdoc />
    public async Task<bool> SaveOwnAsync(string name, string? jobTitle, CancellationToken ct = default)
    {
        // A blank name is refused before any read, so the caller just gets false.
        if (string.IsNullOrWhiteSpace(name))
            return false;

        User? user = await users.GetByIdAsync(session.UserId, ct);
        if (user is null)
            return false;

        user.Name = name.Trim();
        // A blank job title is stored as null, e.g. "  " becomes null and " Chef " becomes "Chef".
        user.JobTitle = string.IsNullOrWhiteSpace(jobTitle) ? null : jobTitle.Trim();
        await users.SaveAsync(user, ct);
        return true;
    }
}
