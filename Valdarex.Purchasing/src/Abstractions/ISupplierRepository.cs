using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Valdarex.Purchasing.Entities;

namespace Valdarex.Purchasing.Abstractions;

/// <summary>
/// Acceso a <see cref="Supplier"/>, catálogo del flujo de compra, estrictamente
/// distinto del cliente de ventas.
/// </summary>
public interface ISupplierRepository
{
    Task<Supplier?> GetByIdAsync(System.Guid id, CancellationToken ct = default);
    Task<IReadOnlyList<Supplier>> GetAllAsync(System.Guid organizationId, bool includeInactive = false, CancellationToken ct = default);
    Task SaveAsync(Supplier supplier, CancellationToken ct = default);
    Task DeleteAsync(System.Guid id, CancellationToken ct = default);
    Task<bool> IsInUseAsync(System.Guid supplierId, CancellationToken ct = default);
}
