namespace Valdarex.Inventory.Abstractions;

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

/// <summary>Derived stock and minimum-stock reporting.</summary>
public interface IStockService
{
  /// <summary>Stock of a lot.</summary>
  Task<decimal> GetLotStockAsync(Guid lotId, CancellationToken ct = default);

  /// <summary>
  /// Derived stock of a product within an organization.
  /// </summary>
  Task<decimal> GetProductStockAsync(Guid organizationId, Guid productId, CancellationToken ct = default);

  /// <summary>True when the product's stock is below its configured minimum.</summary>
  Task<bool> IsBelowMinStockAsync(Guid organizationId, Guid productId, CancellationToken ct = default);

  /// <summary>Ids of products whose stock is below their minimum.</summary>
  Task<IReadOnlyList<Guid>> GetLowStockProductIdsAsync(Guid organizationId, CancellationToken ct = default);
}
