/*
 * Loads and saves an organization's stores and warehouses. SaveAsync covers both insert and
 * update.
 */
namespace Valdarex.Inventory.Abstractions;

using Valdarex.Inventory.Entities;

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

/// <summary>Access to an organization's warehouses and stores.</summary>
public interface ILocationRepository
{
  /// <summary>
  /// Looks up a single location by id alone, without an organization id.
  /// </summary>
  Task<Location> GetByIdAsync(Guid id, CancellationToken ct = default);

  Task<IReadOnlyList<Location>> GetAllAsync(Guid organizationId, CancellationToken ct = default);

  /// <summary>Insert or update a warehouse/store.</summary>
  Task SaveAsync(Location location, CancellationToken ct = default);
}
