using System;
using System.Collections.Generic;

namespace Valdarex.Auth.Abstractions
{
    // Usuario autenticado en la sesión actual.
    public interface ICurrentUser
    {
        Guid Id { get; }
        Guid OrganizationId { get; }
        Guid DeviceId { get; }

        string Name { get; }
        string Email { get; }
        bool IsAuthenticated { get; }

        // Comprueba una clave de permiso contra las de la sesión. Síncrona.
        bool Can(string permissionKey);
        IReadOnlyList<string> GetPermissionKeys();
    }
}
