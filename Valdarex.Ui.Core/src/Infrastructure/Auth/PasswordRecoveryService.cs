using Valdarex.Audit;
using Valdarex.Audit.Abstractions;
using Valdarex.Auth;
using Valdarex.Auth.Abstractions;
using Valdarex.Auth.Entities;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Catalog.Enums;
using Valdarex.Ui.Core.Infrastructure.Data;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Microsoft.EntityFrameworkCore;

namespace Valdarex.Ui.Core.Infrastructure.Auth;

/// <summary>
/// Resets a forgotten password from the lock screen.
///
/// <para>
/// A password here is only ever compared against its hash, so someone who has <b>forgotten</b>
/// theirs has to prove they are entitled to set a new one. There are three ways to prove it:
/// </para>
/// <list type="bullet">
/// <item><description>a recovery code, held by the organization and kept by an administrator
/// (<see cref="RecoverWithCodeAsync"/>)</description></item>
/// <item><description>a token issued by the vendor for a request code read off this install
/// (<see cref="ResetWithVendorTokenAsync"/>)</description></item>
/// <item><description>an email link (<see cref="ResetWithEmailLinkAsync"/>)</description></item>
/// </list>
/// <para>
/// The code and token routes only reset an account that holds the user-management permission.
/// </para>
/// </summary>
public sealed class PasswordRecoveryService
{
    /// <summary>Group and name of the setting that holds the code.</summary>
    public const string SettingGroup = "auth";
    public const string SettingName = "recovery_code";

    private readonly ValdarexDbContext _db;
    private readonly IUserRepository _users;
    private readonly LocalAuthService _localAuth;
    private readonly ISettingsRepository _settings;
    private readonly IPasswordHasher _hasher;
    private readonly RecoveryAttemptLimiter _limiter;
    private readonly IAuditLogger _audit;
    private readonly ILocalizationService _loc;
    private readonly ISessionService _session;
    private readonly PasswordResetRequestStore _requests;
    private readonly Valdarex.Licensing.PasswordResetTokenVerifier _tokens;

    public PasswordRecoveryService(
        ValdarexDbContext db,
        IUserRepository users,
        LocalAuthService localAuth,
        ISettingsRepository settings,
        IPasswordHasher hasher,
        RecoveryAttemptLimiter limiter,
        IAuditLogger audit,
        ILocalizationService loc,
        ISessionService session,
        PasswordResetRequestStore? requests = null,
        Valdarex.Licensing.PasswordResetTokenVerifier? tokens = null)
    {
        _db = db;
        _users = users;
        _localAuth = localAuth;
        _settings = settings;
        _hasher = hasher;
        _limiter = limiter;
        _audit = audit;
        _loc = loc;
        _session = session;
        _requests = requests!;
        _tokens = tokens!;
    }

    /// <summary>When the current code was last stored, or <c>null</c> when none exists.</summary>
    /// <remarks>
    /// A spent code keeps its row with an empty payload, which counts as no code.
    /// </remarks>
    public async Task<DateTime?> CodeIssuedAtAsync(Guid organizationId, CancellationToken ct = default)
    {
        Setting? setting = await _settings.GetAsync(organizationId, SettingGroup, SettingName, ct: ct);

        return string.IsNullOrEmpty(setting?.Payload) ? null : setting.UpdatedAt;
    }

    public async Task<bool> HasCodeAsync(Guid organizationId, CancellationToken ct = default)
        => (await CodeIssuedAtAsync(organizationId, ct)) is not null;

    /// <summary>Creates and stores a new code, replacing any earlier one.</summary>
    public async Task<string?> IssueCodeAsync(Guid organizationId, CancellationToken ct = default)
    {
        // Gated at the service rather than only on the page that calls it, so nothing else can
        // mint or overwrite a recovery code.
        if (!_session.IsAuthenticated || _session.OrganizationId != organizationId || !_session.Can("users.manage"))
            return null;

        string code = await StoreNewCodeAsync(organizationId, ct);

        await _audit.LogAsync(
            "auth.recovery_code_issued",
            AuditCategory.Security,
            _loc.Get("Str_Audit_RecoveryCodeIssued"),
            ct: ct);

        return code;
    }

    /// <summary>
    /// Replaces the code. The caller must confirm the current password once more, so a session
    /// left unattended is not enough to invalidate the code that was written down.
    /// </summary>
    public async Task<string?> RegenerateAsync(string currentPassword, CancellationToken ct = default)
    {
        if (!_session.IsAuthenticated)
            return null;

        User? me = await _users.GetByIdAsync(_session.UserId, ct);

        if (me is null || !_hasher.Verify(currentPassword, me.PasswordHash))
            return null;

        return await IssueCodeAsync(_session.OrganizationId, ct);
    }

    public async Task<RecoveryOutcome> RecoverWithCodeAsync(
        Guid organizationId,
        Guid deviceId,
        Guid? userId,
        string? email,
        string code,
        string newPassword,
        string confirmation,
        CancellationToken ct = default)
    {
        if (_limiter.LockedFor(organizationId) is { } wait)
            return RecoveryOutcome.Locked(wait);

        // Validated before the code is spent, so a mistyped password does not cost the code.
        if (Check(newPassword, confirmation) is { } problem)
            return new RecoveryOutcome(problem, null, null);

        string compact = RecoveryCode.Normalize(code);

        Setting? stored = await _settings.GetAsync(organizationId, SettingGroup, SettingName, ct: ct);

        User? user = compact is not null
            && !string.IsNullOrEmpty(stored?.Payload)
            && _hasher.Verify(compact, stored.Payload)
                ? await FindUserAsync(organizationId, userId, email, ct)
                : null;

        // The two refusals are distinguishable so the person is not left guessing why a code
        // that is the right one did nothing. The account is checked before the code is spent,
        // so the code is only used up when the reset actually happens.
        if (user is null)
            return Failed(organizationId);

        if (!await IsAdministratorAsync(user, deviceId, ct))
            return RecoveryOutcome.NotAdministrator;

        _limiter.RecordSuccess(organizationId);

        return await FinishAsync(user, deviceId, newPassword, "auth.password_recovered", "Str_Audit_PasswordRecovered", ct);
    }

    /// <summary>
    /// Resets a forgotten password with the token the vendor issued for this install's request code.
    /// </summary>
    /// <remarks>
    /// Every failure after the password checks counts as a wrong attempt, the same as a wrong
    /// recovery code.
    /// </remarks>
    public async Task<RecoveryOutcome> ResetWithVendorTokenAsync(
        Guid organizationId,
        Guid deviceId,
        Guid? userId,
        string? email,
        string token,
        string newPassword,
        string confirmation,
        CancellationToken ct = default)
    {
        if (_requests is null || _tokens is null)
            return RecoveryOutcome.Invalid;

        if (_limiter.LockedFor(organizationId) is { } wait)
            return RecoveryOutcome.Locked(wait);

        if (Check(newPassword, confirmation) is { } problem)
            return new RecoveryOutcome(problem, null, null);

        Valdarex.Licensing.PasswordResetToken? parsed = _tokens.Verify(token);

        User? user = parsed is not null && parsed.OrganizationId == organizationId
            ? await FindUserAsync(organizationId, userId, email, ct)
            : null;

        if (user is null)
            return Failed(organizationId);

        if (!await IsAdministratorAsync(user, deviceId, ct))
            return RecoveryOutcome.NotAdministrator;

        // One request, one use, checked last so a wrong guess never strands a valid request.
        if (!await _requests.TryConsumeAsync(organizationId, deviceId, parsed!.Nonce, ct))
            return Failed(organizationId);

        _limiter.RecordSuccess(organizationId);

        return await FinishAsync(
            user, deviceId, newPassword,
            "auth.password_reset_by_vendor", "Str_Audit_PasswordResetByVendor", ct);
    }

    /// <summary>
    /// Resets the password of an account reached through an email link.
    /// </summary>
    /// <remarks>
    /// No recovery code is checked here, only that the session holds the user-management
    /// permission for the organization, and the recovery code is left in place.
    /// </remarks>
    public async Task<RecoveryOutcome> ResetWithEmailLinkAsync(
        Guid organizationId,
        Guid deviceId,
        Guid userId,
        string newPassword,
        string confirmation,
        CancellationToken ct = default)
    {
        if (!_session.IsAuthenticated || _session.OrganizationId != organizationId || !_session.Can("users.manage"))
            return RecoveryOutcome.Invalid;

        if (Check(newPassword, confirmation) is { } problem)
            return new RecoveryOutcome(problem, null, null);

        User? user = await FindUserAsync(organizationId, userId, null, ct);

        if (user is null)
            return RecoveryOutcome.Invalid;

        return await FinishAsync(
            user, deviceId, newPassword,
            "auth.password_reset_by_email", "Str_Audit_PasswordResetByEmail", ct,
            spendCode: false);
    }

    /// <summary>The message to show for a refused outcome, or an empty string.</summary>
    public static string ErrorKey(RecoveryOutcome outcome) => outcome.Status switch
    {
        RecoveryStatus.InvalidCode      => "Str_Recovery_Invalid",
        RecoveryStatus.TooShort         => "Str_Users_PasswordTooShort",
        RecoveryStatus.Mismatch         => "Str_Settings_PasswordsDontMatch",
        RecoveryStatus.Locked           => "Str_Recovery_Locked",
        RecoveryStatus.NotAnAdministrator => "Str_Recovery_AdminOnly",
        _                               => string.Empty,
    };

    private async Task<bool> IsAdministratorAsync(User user, Guid deviceId, CancellationToken ct)
    {
        LocalAuthResult? result = await _localAuth.LoadResultAsync(user.OrganizationId, deviceId, user.Id, ct);

        return result is not null && result.PermissionKeys.Contains("users.manage");
    }

    /// <summary>
    /// Counts the attempt and says how the lock-out stands, in one call so each caller does
    /// not re-derive it.
    /// </summary>
    private RecoveryOutcome Failed(Guid organizationId)
    {
        _limiter.RecordFailure(organizationId);

        return _limiter.LockedFor(organizationId) is { } wait
            ? RecoveryOutcome.Locked(wait)
            : RecoveryOutcome.Invalid;
    }

    /// <summary>
    /// Password checks shared by all routes.
    /// </summary>
    public static RecoveryStatus? Check(string newPassword, string confirmation)
    {
        if (newPassword.Length < 6)
            return RecoveryStatus.TooShort;

        if (newPassword != confirmation)
            return RecoveryStatus.Mismatch;

        return null;
    }

    /// <summary>
    /// Finds the account by id, or else by email, and only when it belongs to the given
    /// organization.
    /// </summary>
    private async Task<User?> FindUserAsync(
        Guid organizationId, Guid? userId, string? email, CancellationToken ct)
    {
        User? user = userId is { } id
            ? await _users.GetByIdAsync(id, ct)
            : string.IsNullOrWhiteSpace(email)
                ? null
                : await _users.GetByEmailAsync(organizationId, email!.Trim(), ct);

        return user is not null && user.OrganizationId == organizationId ? user : null;
    }

    private async Task<RecoveryOutcome> FinishAsync(
        User user, Guid deviceId, string newPassword, string action, string summaryKey, CancellationToken ct,
        bool spendCode = true)
    {
        using (_db.ActingAs(user.OrganizationId, deviceId, user.Id))
        {
            user.PasswordHash = _hasher.Hash(newPassword);
            user.MustChangePassword = false;
            user.UpdatedAt = DateTime.UtcNow;

            await _users.SaveAsync(user, ct);

            // The email route passes false and leaves the code in place.
            if (spendCode)
                await SpendCodeAsync(user.OrganizationId, ct);
        }

        // Audited after the scope is left, with the account the reset was for.
        await _audit.LogSystemAsync(
            user.OrganizationId,
            deviceId,
            user.Id,
            action,
            AuditCategory.Security,
            string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                _loc.Get(summaryKey),
                user.Email),
            ct: ct);

        return RecoveryOutcome.Recovered(user.Id);
    }

    /// <summary>Stores the hash of a fresh code and returns the code.</summary>
    private async Task<string> StoreNewCodeAsync(Guid organizationId, CancellationToken ct)
    {
        string code = RecoveryCode.Generate();

        await _settings.SaveAsync(new Setting
        {
            OrganizationId = organizationId,
            Group = SettingGroup,
            Name = SettingName,
            Scope = SettingScope.Organization,
            Payload = _hasher.Hash(RecoveryCode.Normalize(code)),
        }, ct);

        return code;
    }

    /// <summary>
    /// Spends the code by storing an empty payload.
    /// </summary>
    private async Task SpendCodeAsync(Guid organizationId, CancellationToken ct)
    {
        await _settings.SaveAsync(new Setting
        {
            OrganizationId = organizationId,
            Group = SettingGroup,
            Name = SettingName,
            Scope = SettingScope.Organization,
            Payload = string.Empty,
        }, ct);
    }
}
