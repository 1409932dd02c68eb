/*
 * Turns the current license result into at most one row: nothing for a valid license with no
 * expiry or one far from expiring, and a danger or warning row otherwise. It reads state that is
 * already in memory and returns a completed task. When sync is connected and the token came from
 * the server, the expiry from the sync handshake replaces the token's own.
 */
using Valdarex.Licensing;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Infrastructure.Sync;

namespace Valdarex.Ui.Core.Services.Notifications;

/// <summary>
/// License made notification, over the already-validated result of
/// <see cref="ILicenseStateService"/> (no I/O here):
/// <list type="bullet">
/// <item>invalid license (other than one not activated yet): danger.</item>
/// <item>valid but expiring within 15 days: warning, danger at 3 days or less.</item>
/// </list>
/// When the token was issued by the server and the device is connected, the
/// expiry of the organization license from <see cref="DeviceSyncAuth"/> is used.
/// </summary>
public sealed class LicenseNotificationSource : INotificationSource
{
    private readonly ILicenseStateService _licenseState;
    private readonly Localization.ILocalizationService _loc;
    /// <summary>
    /// Optional, and when it is null only the token's expiry is used.
    /// </summary>
    private readonly DeviceSyncAuth? _sync;

    public const string Key = "license";
    /// <summary>
    /// The bound is inclusive, so an expiry exactly 15 days away still shows a row.
    /// </summary>
    private const int WarnWithinDays = 15;

    public LicenseNotificationSource(ILicenseStateService licenseState,
                                     Localization.ILocalizationService loc,
                                     DeviceSyncAuth? sync = null)
    {
        _licenseState = licenseState;
        _loc = loc;
        _sync = sync;
    }

    public string RequiredPermission => "settings.manage";

    public Task<IReadOnlyList<NotificationItem>> GetAsync(CancellationToken ct = default)
    {
        var result = _licenseState.Current;

        if (!result.IsValid)
        {
            // A licence not activated yet gives no row, and every other non-valid status gives one
            // danger row with a fixed text.
            IReadOnlyList<NotificationItem> items = result.Status == LicenseStatus.NotActivated
                ? []
                :
                [
                    new NotificationItem(
                        Key,
                        _loc.Get("Str_Notifications_LicenseInvalid"),
                        _loc.Get("Str_Notifications_LicenseInvalidDetail"),
                        NotificationSeverity.Danger, "\uE72E")
                ];
            return Task.FromResult(items);
        }

        // For a server-issued token the organization license from the last
        // sync handshake, if known, gives the expiry.
        DateOnly? expiresAt = result.Token?.ExpiresAt;
        if (result.Token?.IssuedBy == "server" && _sync is { IsConnected: true })
            expiresAt = _sync.OrganizationLicenseKnown ? _sync.OrganizationLicenseExpiresAt : null;

        // With no expiry date the license is treated as having nothing to report.
        if (expiresAt is not { } expiry)
            return Task.FromResult<IReadOnlyList<NotificationItem>>(Array.Empty<NotificationItem>());

        // Whole days from the local today: with an expiry on the 20th and today the 10th, days is
        // 10 and gives a warning, and at 2 it gives danger. A past expiry gives a negative number
        // that is still within the bound, so it shows as danger.
        var days = expiry.DayNumber - DateOnly.FromDateTime(LocalDay.Today).DayNumber;
        IReadOnlyList<NotificationItem> expiring = days <= WarnWithinDays
            ?
            [
                new NotificationItem(
                    Key,
                    _loc.Get("Str_Notifications_LicenseExpiring"),
                    string.Format(System.Globalization.CultureInfo.CurrentCulture,
                        _loc.Get("Str_Notifications_LicenseExpiringDetail"),
                        expiry.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.CurrentCulture)),
                    days <= 3 ? NotificationSeverity.Danger : NotificationSeverity.Warning,
                    "\uE72E")
            ]
            : [];
        return Task.FromResult(expiring);
    }
}
