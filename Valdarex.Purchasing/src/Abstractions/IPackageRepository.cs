/*
 * Declares the storage contract for purchase packages: fetch one by id, list or page an
 * organization's packages with optional status, search, date-range and sort arguments, and save or
 * delete one.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Valdarex.Purchasing.Entities;
using Valdarex.Purchasing.Enums;
using Valdarex.Sync;

namespace Valdarex.Purchasing.Abstractions;

/// <summary>Acceso a <see cref="Package"/> y sus items / gastos / totales.</summary>
public interface IPackageRepository
{
    /// <summary>
    /// The nullable result allows for an id that matches no package.
    /// </summary>
    Task<Package?> GetByIdAsync(System.Guid id, CancellationToken ct = default);
    Task<IReadOnlyList<Package>> GetAllAsync(System.Guid organizationId, PackageStatus? status = null, CancellationToken ct = default);
    /// <summary>
    /// Returns one page, selected by skip and take, as a PagedResult instead of a full list.
    /// </summary>
    Task<PagedResult<Package>> GetPageAsync(System.Guid organizationId, int skip, int take, PackageStatus? status = null, string? search = null, System.DateTime? fromDate = null, System.DateTime? toDate = null, string? sortBy = null, bool sortDescending = false, CancellationToken ct = default);
    Task SaveAsync(Package package, CancellationToken ct = default);
    Task DeleteAsync(System.Guid id, CancellationToken ct = default);
}
