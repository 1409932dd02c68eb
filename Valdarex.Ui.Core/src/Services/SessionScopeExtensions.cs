/*
 * Creates a DI scope and copies the caller's authenticated session into the scope's own
 * ISessionService, so services resolved from that scope see the same user, organisation, device
 * and permissions. The caller owns the returned scope and must dispose it.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Valdarex.Ui.Core.Services;

/// <summary>
/// Da a un scope recién creado la sesión del llamador, para los ViewModels de una
/// <b>ventana que vive lo que vive la sesión</b> y que resuelven sus repositorios desde
/// un scope en lugar de desde la raíz.
/// </summary>
/// <remarks>
/// <para>
/// Existe por <c>TerminalScanViewModel</c> y por la apertura desde el pie del listado —
/// un scope nacido de la raíz se queda sin organización y ve un catálogo vacío.
/// </para>
/// <para>
/// Si no hay sesión que pasar se queda el scope como estaba.
/// </para>
/// </remarks>
public static class SessionScopeExtensions
{
    public static IServiceScope CreateScopeWithSession(
        this IServiceScopeFactory factory, ISessionService session)
    {
        IServiceScope scope = factory.CreateScope();
        // Nothing is copied when the scope resolves the very same instance, as with a singleton
        // registration, or when the caller is not signed in.
        if (scope.ServiceProvider.GetService<ISessionService>() is { } own
            && !ReferenceEquals(own, session) && session.IsAuthenticated)
        {
            // Los tokens solo los expone la implementación concreta; sin ella van vacíos.
            var s = session as SessionService;
            own.SetSession(session.UserId, session.OrganizationId, session.DeviceId,
                session.UserName, session.UserEmail, session.PermissionKeys,
                s?.AccessToken ?? "", s?.RefreshToken ?? "");
        }
        return scope;
    }
}
