using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Licensing;
using Valdarex.Ui.Core.Infrastructure.Sync;

namespace Valdarex.Ui.Core.Services.Notifications;

/// <summary>
/// Surfaces license state as bell notifications: an invalid license gets
/// a warning, and one nearing its expiry gets a heads-up. While connected
/// to the control server, the server's expiry supersedes the local token's.
/// </summary>
public sealed class LicenseNotificationSource : INotificationSource
{
    private readonly ILicenseStateService _licenseState;
    private readonly ILocalizationService _loc;
    private readonly DeviceSyncAuth? _sync;

    public LicenseNotificationSource(ILicenseStateService licenseState, ILocalizationService loc,
        DeviceSyncAuth? sync = null)
    {
        _licenseState = licenseState;
        _loc = loc;
        _sync = sync;
    }

    public const string Key = "license";
    private const int WarnWithinDays = 15;

    // License state is organisation-level.
    public string RequiredPermission => "settings.manage";

    public Task<IReadOnlyList<NotificationItem>> GetAsync(CancellationToken ct = default)
    {
        var current = _licenseState.Current;
        if (!current.IsValid)
        {
            // Missing = no license, nothing to warn about; any other
            // invalid state gets a warning.
            if (current.Status != Valdarex.Licensing.LicenseStatus.Missing)
            {
                IReadOnlyList<NotificationItem> invalid = new[]
                {
                    new NotificationItem(Key, _loc.Get("Str_Notifications_LicenseInvalid"),
                        _loc.Get("Str_Notifications_LicenseInvalidDetail"),
                        NotificationSeverity.Danger, "\uE72E") // Segoe MDL2 E72E
                };
                return Task.FromResult(invalid);
            }
            return Task.FromResult((IReadOnlyList<NotificationItem>)Array.Empty<NotificationItem>());
        }

        var expires = current.Token?.ExpiresAt;
        // A server-issued license follows the control server's answer while
        // connected — including "no expiry" superseding a local one.
        var sync = _sync;
        if (current.Token?.IssuedBy == "server" && sync is { IsConnected: true })
            expires = sync.OrganizationLicenseKnown ? sync.OrganizationLicenseExpiresAt : null;
        if (expires is not { } expiryDate)
            return Task.FromResult((IReadOnlyList<NotificationItem>)Array.Empty<NotificationItem>());

        int daysLeft = expiryDate.DayNumber - DateOnly.FromDateTime(LocalDay.Today).DayNumber;
        if (daysLeft > WarnWithinDays)
            return Task.FromResult((IReadOnlyList<NotificationItem>)Array.Empty<NotificationItem>());

        IReadOnlyList<NotificationItem> items = new[]
        {
            new NotificationItem(Key, _loc.Get("Str_Notifications_LicenseExpiring"),
                string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    _loc.Get("Str_Notifications_LicenseExpiringDetail"),
                    expiryDate.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.CurrentCulture)),
                daysLeft <= 3 ? NotificationSeverity.Warning : NotificationSeverity.Info,
                "\uE72E") // Segoe MDL2 E72E
        };
        return Task.FromResult(items);
    }
}
