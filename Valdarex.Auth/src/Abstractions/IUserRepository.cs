using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Valdarex.Auth.Entities;

namespace Valdarex.Auth.Abstractions
{
    public interface IUserRepository
    {
        Task<User> GetByIdAsync(Guid id, CancellationToken ct = default);
        Task<User> GetByEmailAsync(Guid organizationId, String email, CancellationToken ct = default);

        // Usuarios de la organización, parametrizados para la pantalla Finder de Usuarios del
        // desktop (nombre, email, rol, estado). includeInactive false = solo los activos;
        // sortBy/sortDescending ordenan por las columnas visibles del Finder (el mismo patrón que
        // customers — el Finder elige la columna y la dirección de orden).
        Task<IReadOnlyList<User>> GetAllAsync(Guid organizationId, Boolean includeInactive = false,
            String sortBy = null, Boolean sortDescending = false, CancellationToken ct = default);
        Task SaveAsync(User user, CancellationToken ct = default);
        Task DeleteAsync(Guid id, CancellationToken ct = default);
    }
}
