using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Valdarex.Purchasing.Entities;

namespace Valdarex.Purchasing.Abstractions;

/// <summary>Acceso al origen (línea de compra y compra) de cada lote de inventario.</summary>
public interface ILotOriginRepository
{
    Task<LotOrigin?> GetByLotIdAsync(System.Guid lotId, CancellationToken ct = default);
    Task<IReadOnlyList<LotOrigin>> GetByPackageItemAsync(System.Guid packageItemId, CancellationToken ct = default);
    Task AddAsync(LotOrigin origin, CancellationToken ct = default);
}
