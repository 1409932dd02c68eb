namespace Valdarex.Inventory.Abstractions;

using Valdarex.Inventory.Entities;

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Access to stock productions.
/// </summary>
public interface IStockProductionRepository
{
  /// <summary>
  /// Persist the production together with its new lots and its movements.
  /// <paramref name="lots"/> may be empty.
  /// </summary>
  Task AddAsync(StockProduction production, IReadOnlyList<Lot> lots, IReadOnlyList<LotMovement> movements, CancellationToken ct = default);

  /// <summary>
  /// Cancel a production: persist the header and the reverting movements.
  /// </summary>
  Task CancelAsync(StockProduction production, IReadOnlyList<LotMovement> movements, CancellationToken ct = default);

  /// <summary>A production by id.</summary>
  Task<StockProduction> GetByIdAsync(Guid id, CancellationToken ct = default);

  /// <summary>Most recent productions.</summary>
  Task<IReadOnlyList<StockProduction>> GetRecentAsync(Guid organizationId, int take, CancellationToken ct = default);
}
