namespace Valdarex.Inventory.Abstractions;

using Valdarex.Inventory.Entities;

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Access to stock transfers.
/// </summary>
public interface IStockTransferRepository
{
  /// <summary>
  /// Persist the transfer together with its out/in movement pairs.
  /// </summary>
  Task AddAsync(StockTransfer transfer, IReadOnlyList<LotMovement> movements, CancellationToken ct = default);

  /// <summary>A transfer by id.</summary>
  Task<StockTransfer> GetByIdAsync(Guid id, CancellationToken ct = default);

  /// <summary>Most recent transfers.</summary>
  Task<IReadOnlyList<StockTransfer>> GetRecentAsync(Guid organizationId, int take, CancellationToken ct = default);
}
