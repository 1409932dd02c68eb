using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Infrastructure.Auth;
using Valdarex.Ui.Core.Infrastructure.Data;
using Microsoft.Extensions.DependencyInjection;

namespace Valdarex.Ui.Core.Services.Notifications;

/// <summary>
/// Nags administrators to generate a recovery code when the organization
/// doesn't have one yet — no modal, just a bell item. Generating one
/// clears it.
/// </summary>
public sealed class RecoveryCodeNotificationSource : INotificationSource
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ISessionService _session;
    private readonly ILocalizationService _loc;

    public RecoveryCodeNotificationSource(IServiceScopeFactory scopeFactory, ISessionService session,
        ILocalizationService loc)
    {
        _scopeFactory = scopeFactory;
        _session = session;
        _loc = loc;
    }

    public const string Key = "recovery-code";

    // user administration — these nudges are for the people who can act.
    public string RequiredPermission => "users.manage";

    public async Task<IReadOnlyList<NotificationItem>> GetAsync(CancellationToken ct = default)
    {
        using var scope = _scopeFactory.CreateScopeWithSession(_session);
        var recovery = scope.ServiceProvider.GetRequiredService<PasswordRecoveryService>();
        if (await recovery.HasCodeAsync(_session.OrganizationId, ct))
            return Array.Empty<NotificationItem>();

        return new[]
        {
            new NotificationItem(Key, _loc.Get("Str_Notifications_NoRecoveryCode"),
                _loc.Get("Str_Notifications_NoRecoveryCodeDetail"),
                NotificationSeverity.Warning, "\uE192") // Segoe MDL2 E192
        };
    }
}
