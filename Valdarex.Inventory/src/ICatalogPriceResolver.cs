namespace Valdarex.Inventory;

using Valdarex.Catalog.Entities;

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Resolves the current sell price of products in the organization's base currency.
/// </summary>
public interface ICatalogPriceResolver
{
  /// <summary>The product's current sell price in the org's base currency.</summary>
  Task<decimal> ResolveAsync(Guid organizationId, Guid productId, Currency baseCurrency, CancellationToken ct = default);

  /// <summary>Bulk variant for list screens.</summary>
  Task<IReadOnlyDictionary<Guid, decimal>> ResolveManyAsync(Guid organizationId, IReadOnlyList<Guid> productIds, Currency baseCurrency, CancellationToken ct = default);
}
