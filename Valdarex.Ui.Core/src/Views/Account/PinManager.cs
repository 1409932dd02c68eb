using System;
using System.Threading.Tasks;
using Valdarex.Auth.Abstractions;
using Valdarex.Ui.Core.Infrastructure.Auth;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;

namespace Valdarex.Ui.Core.Views.Account;

/// <summary>Outcome of changing a user's quick sign-in PIN.</summary>
public enum PinChangeOutcome
{
    Saved,
    BadShape,
    Trivial,
    CurrentIncorrect,
    NotAllowed,
}

/// <summary>
/// Sets, replaces, and removes quick sign-in PINs. Like <see cref="PasswordChanger"/>, two callers
/// with one authorization difference: a user re-proves their own password to set their own PIN
/// (Account dialog), while a director may remove one without knowing it (the forgotten-PIN recovery
/// promised in Users' help copy).
/// </summary>
public sealed class PinManager
{
    private readonly IUserRepository _users;
    private readonly IPasswordHasher _hasher;
    private readonly ISessionService _session;
    private readonly PinAttemptLimiter _pinLimiter;

    public PinManager(
        IUserRepository users,
        IPasswordHasher hasher,
        ISessionService session,
        PinAttemptLimiter pinLimiter)
    {
        _users = users;
        _hasher = hasher;
        _session = session;
        _pinLimiter = pinLimiter;
    }

    /// <summary>
    /// Sets the acting user's own PIN. The current password must verify — a PIN is a second way *in*,
    /// so anyone standing at a signed-in session needs more than that session to mint one.
    /// </summary>
    public async Task<PinChangeOutcome> SetOwnAsync(string currentPassword, string pin)
    {
        var user = await _users.GetByIdAsync(_session.UserId);
        if (user is null || !_hasher.Verify(currentPassword, user.PasswordHash))
            return PinChangeOutcome.CurrentIncorrect;

        var check = PinRules.Check(pin);
        if (check == PinCheck.BadShape)
            return PinChangeOutcome.BadShape;
        if (check == PinCheck.Trivial)
            return PinChangeOutcome.Trivial;

        user.PinHash = _hasher.Hash(pin);
        user.PinLength = pin.Length;
        user.UpdatedAt = DateTime.UtcNow;
        await _users.SaveAsync(user);

        await _pinLimiter.ClearAsync(_session.OrganizationId, _session.DeviceId, user.Id);

        return PinChangeOutcome.Saved;
    }

    /// <summary>Removes the acting user's own PIN, after re-proving their password.</summary>
    public async Task<PinChangeOutcome> RemoveOwnAsync(string currentPassword)
    {
        var user = await _users.GetByIdAsync(_session.UserId);
        if (user is null || !_hasher.Verify(currentPassword, user.PasswordHash))
            return PinChangeOutcome.CurrentIncorrect;

        Clear(user);
        await _users.SaveAsync(user);

        await _pinLimiter.ClearAsync(_session.OrganizationId, _session.DeviceId, user.Id);

        return PinChangeOutcome.Saved;
    }

    /// <summary>
    /// Removes another user's PIN — the director's recovery for someone who forgot theirs.
    /// Requires <c>users.manage</c>.
    /// </summary>
    public async Task<PinChangeOutcome> RemoveForAsync(Guid userId)
    {
        if (!_session.Can("users.manage"))
            return PinChangeOutcome.NotAllowed;

        var user = await _users.GetByIdAsync(userId);
        if (user is null)
            return PinChangeOutcome.NotAllowed;

        Clear(user);
        await _users.SaveAsync(user);

        await _pinLimiter.ClearAsync(_session.OrganizationId, _session.DeviceId, user.Id);

        return PinChangeOutcome.Saved;
    }

    /// <summary>Whether the acting user has a PIN — for the result line: "PIN: on / off".</summary>
    public async Task<bool> HasOwnPinAsync()
    {
        var user = await _users.GetByIdAsync(_session.UserId);
        return user?.PinHash is not null;
    }

    private static void Clear(Valdarex.Auth.Entities.User user)
    {
        user.PinHash = null;
        user.PinLength = null;
        user.UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>The localization key for an outcome's error message; empty for "saved".</summary>
    public static string ErrorKey(PinChangeOutcome outcome) => outcome switch
    {
        PinChangeOutcome.BadShape => "Str_Pin_BadShape",
        PinChangeOutcome.Trivial => "Str_Pin_Trivial",
        PinChangeOutcome.CurrentIncorrect => "Str_Settings_CurrentPasswordIncorrect",
        PinChangeOutcome.NotAllowed => "Str_Pin_NotAllowed",
        _ => string.Empty,
    };
}
