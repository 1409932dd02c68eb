namespace Valdarex.Inventory.Abstractions;

using Valdarex.Inventory.Entities;

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Access to stock write-offs.
/// </summary>
public interface IStockWriteOffRepository
{
  /// <summary>
  /// Persist the write-off together with its negative movements.
  /// </summary>
  Task AddAsync(StockWriteOff writeOff, IReadOnlyList<LotMovement> movements, CancellationToken ct = default);

  /// <summary>
  /// Cancel the write-off: persist its cancelled header and the reverting movements.
  /// </summary>
  Task CancelAsync(StockWriteOff writeOff, IReadOnlyList<LotMovement> movements, CancellationToken ct = default);

  /// <summary>A write-off by id.</summary>
  Task<StockWriteOff> GetByIdAsync(Guid id, CancellationToken ct = default);

  /// <summary>Most recent write-offs.</summary>
  Task<IReadOnlyList<StockWriteOff>> GetRecentAsync(Guid organizationId, int take, CancellationToken ct = default);

  /// <summary>
  /// Write-offs within the given UTC range.
  /// </summary>
  Task<IReadOnlyList<StockWriteOff>> GetRangeAsync(Guid organizationId, DateTime fromUtc, DateTime toUtc, CancellationToken ct = default);
}
