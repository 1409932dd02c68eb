
namespace Valdarex.Ui.Core.Infrastructure.Auth;

/// <summary>
/// Decides which organization and register a session belongs to.
/// </summary>
public sealed class LoginTargetResolver
{
    private readonly LocalTokenStore _tokenStore;
    private readonly DeviceConfigService _deviceConfig;
    private readonly LocalAuthService _localAuth;

    public LoginTargetResolver(LocalTokenStore tokenStore, DeviceConfigService deviceConfig, LocalAuthService localAuth)
    {
        _tokenStore = tokenStore;
        _deviceConfig = deviceConfig;
        _localAuth = localAuth;
    }

    /// <summary>
    /// The business this register is registered with, or <c>null</c> when there is no
    /// way to know it: no prior session on this machine, nothing remembered between
    /// its runs, and more than one business in its database.
    /// </summary>
    public async Task<LoginTarget?> ResolveAsync(CancellationToken ct = default)
    {
        var stored = _tokenStore.Load();
        if (stored is not null && stored.OrganizationId != Guid.Empty)
        {
            return new LoginTarget(stored.OrganizationId, stored.DeviceId);
        }

        var deviceId = _deviceConfig.RememberedDeviceId;

        // The chosen business outlives the session that chose it: a till whose last PIN
        // expired asks for that PIN again rather than asking what business it belongs
        // to, so the choice has to survive outside the session.
        if (_deviceConfig.RememberedOrganizationId is { } organizationId)
        {
            return new LoginTarget(organizationId, deviceId ?? NewDeviceId());
        }

        if (await _localAuth.SingleOrganizationWithUsersAsync(ct) is { } single)
        {
            return new LoginTarget(single, deviceId ?? NewDeviceId());
        }

        return null;
    }

    /// <summary>
    /// Remembers a chosen business and register for the next run.
    /// </summary>
    public void Remember(LoginTarget target)
    {
        _deviceConfig.RememberLoginTarget(target.OrganizationId, target.DeviceId);
    }

    /// <summary>
    /// A fresh id for a register that has none yet, minted on this machine so a
    /// register can sign someone in the moment it is first turned on, offline included.
    /// </summary>
    private static Guid NewDeviceId() => Guid.NewGuid();
}

public sealed record LoginTarget(Guid OrganizationId, Guid DeviceId);
