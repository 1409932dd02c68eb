using Microsoft.Extensions.DependencyInjection;

namespace Valdarex.Ui.Core.Services;

/// <summary>
/// Builds service scopes whose own <see cref="ISessionService"/> carries the
/// caller's session.
/// </summary>
public static class SessionScopeExtensions
{
    /// <summary>
    /// Creates a scope whose session service carries the given session's
    /// identity, for code that works on a caller's behalf.
    /// </summary>
    public static IServiceScope CreateScopeWithSession(
        this IServiceScopeFactory factory, ISessionService session)
    {
        var scope = factory.CreateScope();
        var target = scope.ServiceProvider.GetService<ISessionService>();
        // Same service already carrying the session: nothing to copy.
        if (target is null || ReferenceEquals(target, session) || !session.IsAuthenticated)
            return scope;

        var (access, refresh) = session is SessionService s
            ? (s.AccessToken, s.RefreshToken)
            : ("", "");
        target.SetSession(session.UserId, session.OrganizationId, session.DeviceId,
                          session.UserName, session.UserEmail, session.PermissionKeys,
                          access, refresh);
        return scope;
    }
}
