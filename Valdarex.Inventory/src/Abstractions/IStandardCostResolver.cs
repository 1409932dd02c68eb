namespace Valdarex.Inventory.Abstractions;

using System;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Resolves the current standard unit cost of a product for an entry.
/// </summary>
public interface IStandardCostResolver
{
  /// <summary>
  /// The product's standard unit cost, or <c>null</c> when none is configured.
  /// </summary>
  Task<decimal?> ResolveUnitCostAsync(Guid organizationId, Guid productId, CancellationToken ct = default);
}
