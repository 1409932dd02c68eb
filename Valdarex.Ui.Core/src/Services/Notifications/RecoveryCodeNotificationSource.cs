/*
 * Shows one warning row when the organization has no password recovery code. The check goes
 * through the recovery service, resolved from a scope that carries the session, and is gated by
 * the users.manage permission.
 */
using Valdarex.Ui.Core.Infrastructure.Auth;
using Microsoft.Extensions.DependencyInjection;

namespace Valdarex.Ui.Core.Services.Notifications;

/// <summary>
/// Shows "no recovery code" to users who are able to generate one, when the
/// organization has no password recovery code.
/// </summary>
public sealed class RecoveryCodeNotificationSource : INotificationSource
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ISessionService _session;
    private readonly Localization.ILocalizationService _loc;

    public const string Key = "recovery-code";

    public RecoveryCodeNotificationSource(IServiceScopeFactory scopeFactory,
                                          ISessionService session,
                                          Localization.ILocalizationService loc)
    {
        _scopeFactory = scopeFactory;
        _session = session;
        _loc = loc;
    }

    public string RequiredPermission => "users.manage";

    public async Task<IReadOnlyList<NotificationItem>> GetAsync(CancellationToken ct = default)
    {
        using var scope = _scopeFactory.CreateScopeWithSession(_session);
        // The service is resolved from the scope so that it shares the session the scope was
        // created with.
        var recovery = scope.ServiceProvider.GetRequiredService<PasswordRecoveryService>();

        // The organization id comes from the session, so the result is per organization and not
        // per user.
        if (!await recovery.HasCodeAsync(_session.OrganizationId, ct))
        {
            return
            [
                new NotificationItem(
                    Key,
                    _loc.Get("Str_Notifications_NoRecoveryCode"),
                    _loc.Get("Str_Notifications_NoRecoveryCodeDetail"),
                    NotificationSeverity.Warning, "\uE192")
            ];
        }
        return [];
    }
}
