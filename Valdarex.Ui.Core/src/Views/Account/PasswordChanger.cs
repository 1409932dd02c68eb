using System;
using System.Threading.Tasks;
using Valdarex.Auth.Abstractions;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;

namespace Valdarex.Ui.Core.Views.Account;

/// <summary>Outcome of changing a user's password — the errors shown let the admin say why.</summary>
public enum PasswordChangeOutcome
{
    Changed,
    CurrentIncorrect,
    TooShort,
    Mismatch,
}

/// <summary>
/// Changes a login password, either on the user's own authority (they re-type the current one in the
/// Account dialog) or right after a reset, when the signed-in user must choose a new one. Two
/// callers, one set of rules.
/// </summary>
/// <remarks>
/// Called "PasswordChanger" rather than sharing their dialog's name on purpose: this is not a
/// screen — it does the work, and the two callers wear it.
/// </remarks>
public sealed class PasswordChanger
{
    private readonly IUserRepository _users;
    private readonly IPasswordHasher _hasher;
    private readonly ISessionService _session;
    private readonly IUserSessionRevoker? _sessionRevoker;

    public PasswordChanger(
        IUserRepository users,
        IPasswordHasher hasher,
        ISessionService session,
        IUserSessionRevoker? sessionRevoker = null)
    {
        _users = users;
        _hasher = hasher;
        _session = session;
        _sessionRevoker = sessionRevoker;
    }

    /// <summary>Minimum length for a new login password.</summary>
    public const int MinimumLength = 6;

    /// <summary>
    /// Verifies the current password, then sets the new one and revokes the user's other sessions.
    /// </summary>
    public async Task<PasswordChangeOutcome> ChangeAsync(string current, string next, string confirmation)
    {
        var user = await _users.GetByIdAsync(_session.UserId);
        if (user is null || !_hasher.Verify(current, user.PasswordHash))
            return PasswordChangeOutcome.CurrentIncorrect;

        if (next.Length < MinimumLength)
            return PasswordChangeOutcome.TooShort;

        if (next != confirmation)
            return PasswordChangeOutcome.Mismatch;

        user.PasswordHash = _hasher.Hash(next);
        user.MustChangePassword = false;
        user.UpdatedAt = DateTime.UtcNow;
        await _users.SaveAsync(user);
        _sessionRevoker?.RevokeOthers(user.Id);
        return PasswordChangeOutcome.Changed;
    }

    /// <summary>
    /// The bootstrap case: the signed-in administrator must choose a new password before they can do
    /// anything. No current password is asked — they've just signed in with the temporary one — and
    /// the user is the one the session was built for, so there is nothing to authorize.
    /// </summary>
    public async Task<PasswordChangeOutcome> ChangeAfterResetAsync(Guid userId, string next, string confirmation)
    {
        var user = await _users.GetByIdAsync(userId);
        if (user is null)
            return PasswordChangeOutcome.CurrentIncorrect;

        if (next.Length < MinimumLength)
            return PasswordChangeOutcome.TooShort;

        if (next != confirmation)
            return PasswordChangeOutcome.Mismatch;

        user.PasswordHash = _hasher.Hash(next);
        user.MustChangePassword = false;
        user.UpdatedAt = DateTime.UtcNow;
        await _users.SaveAsync(user);
        _sessionRevoker?.RevokeOthers(user.Id);
        return PasswordChangeOutcome.Changed;
    }

    /// <summary>The localization key for an outcome's error message; empty for "changed".</summary>
    public static string ErrorKey(PasswordChangeOutcome outcome) => outcome switch
    {
        PasswordChangeOutcome.CurrentIncorrect => "Str_Settings_CurrentPasswordIncorrect",
        PasswordChangeOutcome.TooShort => "Str_Users_PasswordTooShort",
        PasswordChangeOutcome.Mismatch => "Str_Settings_PasswordsDontMatch",
        _ => string.Empty,
    };
}
