namespace Valdarex.Inventory.Abstractions;

using Valdarex.Inventory.Entities;

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Access to stock counts.
/// </summary>
public interface IStockCountRepository
{
  /// <summary>
  /// Persist the count together with its adjustment movements.
  /// </summary>
  Task AddAsync(StockCount count, IReadOnlyList<LotMovement> movements, CancellationToken ct = default);

  /// <summary>A count by id.</summary>
  Task<StockCount> GetByIdAsync(Guid id, CancellationToken ct = default);

  /// <summary>Most recent counts.</summary>
  Task<IReadOnlyList<StockCount>> GetRecentAsync(Guid organizationId, int take, CancellationToken ct = default);
}
