/*
 * Holds the signed-in user of this station as mutable properties. SetSession fills them all and
 * raises SessionStarted, SetPermissions replaces only the permission list, and ClearSession
 * empties everything and raises SessionEnded. Can answers permission checks from the current
 * state.
 */
namespace Valdarex.Ui.Core.Services;

/// <summary>
/// Sesión viva de este puesto. Implementación base de <see cref="ISessionService"/>.
/// </summary>
/// <remarks>
/// <para>
/// La sesión se abre con <see cref="SetSession"/>, se cierra con
/// <see cref="ClearSession"/> y sus permisos se renuevan con <see cref="SetPermissions"/>.
/// </para>
/// <para>
/// <b>Estado mutable</b> deliberado: una sesión es DEL PUESTO — un escritorio,
/// una caja, un scope por ventana no cambia ninguna de las dos cosas.
/// </para>
/// </remarks>
public class SessionService : ISessionService, ISessionStartedSource
{
    /// <summary>Se ha abierto sesión. Lo levanta <see cref="SetSession"/> — el ÚNICO
    /// camino hacia autenticado.</summary>
    public event Action? SessionStarted;

    /// <summary>Se ha cerrado sesión — lo levanta <see cref="ClearSession"/> después de
    /// borrar el estado de esta misma clase, para que quien guarde datos del operador
    /// anterior los suelte.</summary>
    public event Action? SessionEnded;

    public bool IsAuthenticated { get; private set; }
    public Guid UserId { get; private set; }
    public Guid OrganizationId { get; private set; }
    public Guid DeviceId { get; private set; }
    public string UserName { get; private set; } = string.Empty;
    public string UserEmail { get; private set; } = string.Empty;
    public IReadOnlyList<string> PermissionKeys { get; private set; } = Array.Empty<string>();

    /// <summary>
    /// Tokens are public only on this concrete type; SessionScopeExtensions reads them through a
    /// cast when copying a session.
    /// </summary>
    public string AccessToken { get; private set; } = string.Empty;
    public string RefreshToken { get; private set; } = string.Empty;

    public void SetSession(Guid userId, Guid organizationId, Guid deviceId,
        string name, string email, IReadOnlyList<string> permissions, string accessToken, string refreshToken)
    {
        UserId = userId;
        OrganizationId = organizationId;
        DeviceId = deviceId;
        UserName = name;
        UserEmail = email;
        PermissionKeys = permissions;
        AccessToken = accessToken;
        RefreshToken = refreshToken;
        // IsAuthenticated becomes true even for an empty user id. In that case only the event is
        // skipped, and SetPermissions will ignore such a session.
        IsAuthenticated = true;

        // Un id vacío no es una sesión: no se avisa con él.
        if (userId != Guid.Empty) SessionStarted?.Invoke();
    }

    public void SetPermissions(IReadOnlyList<string> permissions)
    {
        // Calls made while signed out, or for an empty user id, are dropped silently.
        if (IsAuthenticated && UserId != Guid.Empty)
            PermissionKeys = permissions;
    }

    public void ClearSession()
    {
        IsAuthenticated = false;
        UserId = Guid.Empty;
        OrganizationId = Guid.Empty;
        DeviceId = Guid.Empty;
        UserName = string.Empty;
        UserEmail = string.Empty;
        PermissionKeys = Array.Empty<string>();
        AccessToken = string.Empty;
        RefreshToken = string.Empty;

        // Raised after the reset, so handlers read the cleared values rather than the departing
        // user's.
        SessionEnded?.Invoke();
    }

    public bool Can(string permissionKey)
    {
        // A signed-out session grants nothing. The lookup is an exact, case-sensitive match over
        // the list.
        return IsAuthenticated && PermissionKeys.Contains(permissionKey);
    }
}
