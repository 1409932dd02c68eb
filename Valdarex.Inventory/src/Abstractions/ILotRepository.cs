/*
 * Loads and saves lots by id, by code within an organization, by product, or all at once.
 * Quantities come from lot movements, not from here.
 */
namespace Valdarex.Inventory.Abstractions;

using Valdarex.Inventory.Entities;

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

/// <summary>Access to lots. Stock is derived from movements.</summary>
public interface ILotRepository
{
  Task<Lot> GetByIdAsync(Guid id, CancellationToken ct = default);

  /// <summary>
  /// Lookup by code is scoped to the given organization, unlike GetByIdAsync.
  /// </summary>
  Task<Lot> GetByCodeAsync(Guid organizationId, string code, CancellationToken ct = default);

  /// <summary>Lots across the organization for a product.</summary>
  Task<IReadOnlyList<Lot>> GetByProductAsync(Guid organizationId, Guid productId, CancellationToken ct = default);

  /// <summary>All lots in an organization.</summary>
  Task<IReadOnlyList<Lot>> GetAllAsync(Guid organizationId, CancellationToken ct = default);

  /// <summary>Insert or update a lot.</summary>
  Task SaveAsync(Lot lot, CancellationToken ct = default);
}
