/*
 * Persistence contract for roles and their permission links: roles are read by id or per
 * organization, while the permission catalog is read without any organization.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Valdarex.Auth.Entities;

namespace Valdarex.Auth.Abstractions
{
    public interface IRoleRepository
    {
        Task<Role> GetByIdAsync(Guid id, CancellationToken ct = default);
        Task<IReadOnlyList<Role>> GetAllAsync(Guid organizationId, CancellationToken ct = default);
        Task SaveAsync(Role role, CancellationToken ct = default);
        Task DeleteAsync(Guid id, CancellationToken ct = default);
        Task<IReadOnlyList<Permission>> GetAllPermissionsAsync(CancellationToken ct = default);
        /// <summary>
        /// Takes the whole list of permission ids for one role in a single call.
        /// </summary>
        Task SetPermissionsAsync(Guid roleId, IReadOnlyList<Guid> permissionIds, CancellationToken ct = default);
    }
}
