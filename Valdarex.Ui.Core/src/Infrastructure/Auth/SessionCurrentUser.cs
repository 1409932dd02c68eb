/*
 * Exposes the live session as the current user for permission checks. Every member reads straight
 * from the session service on each access, so nothing is cached and values follow sign-in and
 * sign-out.
 */
using System;
using System.Collections.Generic;
using Valdarex.Auth.Abstractions;
using Valdarex.Ui.Core.Services;

namespace Valdarex.Ui.Core.Infrastructure.Auth;

/// <summary>
/// Adapta ISessionService a Valdarex.Auth.Abstractions.ICurrentUser, para resolver
/// IPermissionPolicy durante las validaciones de operación y durante la
/// autorización de los botones del shell.
/// La capa Application solo conoce la abstracción de Valdarex.Auth.
/// </summary>
public class SessionCurrentUser : ICurrentUser
{
    private readonly ISessionService _session;

    public SessionCurrentUser(ISessionService session)
    {
        _session = session;
    }

    public Guid Id => _session.UserId;

    public Guid OrganizationId => _session.OrganizationId;
    public Guid DeviceId => _session.DeviceId;

    // Sesión de trabajo: nombre, correo y claves de permiso del usuario.
    public string Name => _session.UserName;
    public string Email => _session.UserEmail;
    public bool IsAuthenticated => _session.IsAuthenticated;
    /// <summary>
    /// Permission decisions are delegated entirely to the session; no check against IsAuthenticated
    /// is made here.
    /// </summary>
    public bool Can(string permissionKey) => _session.Can(permissionKey);
    public IReadOnlyList<string> GetPermissionKeys() => _session.PermissionKeys;
}
