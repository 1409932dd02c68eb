using System;
using System.Collections.Generic;

namespace Valdarex.Auth.Abstractions
{
    // Usuario autenticado en la sesión actual (plan 05 §8.1).
    public interface ICurrentUser
    {
        Guid Id { get; }
        Guid OrganizationId { get; }
        Guid DeviceId { get; }

        string Name { get; }
        string Email { get; }
        bool IsAuthenticated { get; }

        // Comprueba una clave de permiso (plan 05 §7.4) contra las de la sesión. Síncrona.
        bool Can(string permissionKey);
        IReadOnlyList<string> GetPermissionKeys();
    }
}
