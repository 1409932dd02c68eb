/*
 * Persistence contract for an organization's email domains: listing, a duplicate check, saving and
 * deletion, all asynchronous and cancellable.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Valdarex.Auth.Entities;

namespace Valdarex.Auth.Abstractions
{
    public interface IEmailDomainRepository
    {
        /// <summary>
        /// Lists one organization's domains; includeInactive defaults to false.
        /// </summary>
        Task<IReadOnlyList<EmailDomain>> GetAllAsync(Guid organizationId, bool includeInactive = false, CancellationToken ct = default);
        Task<bool> ExistsAsync(Guid organizationId, string domain, Guid? exceptId = null, CancellationToken ct = default);
        Task SaveAsync(EmailDomain domain, CancellationToken ct = default);
        Task DeleteAsync(Guid id, CancellationToken ct = default);
    }
}
