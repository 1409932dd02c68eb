using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Valdarex.Auth.Abstractions
{
    // Permisos efectivos de un usuario. Los permisos de sus roles y los
    // permisos directos se aplanan en un único conjunto de claves.
    public interface IPermissionService
    {
        // Necesita el id del usuario para consultar el grafo. Async porque la implementación real
        // consulta base de datos.
        Task<bool> CanAsync(Guid userId, String permissionKey, CancellationToken ct = default);

        // Conjunto completo de claves del usuario, incluyendo los aportados por los roles.
        Task<IReadOnlyList<String>> GetPermissionsAsync(Guid userId, CancellationToken ct = default);
    }
}
