/*
 * Reads and appends lot movements and derives stock quantities by summing them. Implementations
 * must supply the core queries. The default interface members build lot-set, per-location and
 * sold-quantity figures from GetByLotAsync and GetByProductAsync, filtering and summing in memory
 * with one call per lot or product. GetSaleMovementsAsync and SumQuantityByProductAndLocationAsync
 * throw NotSupportedException unless overridden, and the per-product page falls back to the
 * organization-wide feed.
 */
namespace Valdarex.Inventory.Abstractions;

using Valdarex.Inventory.Entities;
using Valdarex.Inventory.Enums;
using Valdarex.Sync;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Read/write access to the single source of truth: lot movements. Stock and
/// product-level stock are derived by summing these, never stored on the Lot.
/// </summary>
public interface ILotMovementRepository
{
  /// <summary>
  /// Appends one movement. The derived sums treat Quantity as signed, so stock leaving a location
  /// is a negative quantity.
  /// </summary>
  Task AddAsync(LotMovement movement, CancellationToken ct = default);

  /// <summary>
  /// GetByLotsAsync calls this once per lot id, so its cost grows with the number of lots
  /// requested.
  /// </summary>
  Task<IReadOnlyList<LotMovement>> GetByLotAsync(Guid lotId, CancellationToken ct = default);

  /// <summary>All movements for a product across its lots (e.g. product history screen).
  /// Each movement carries <c>CreatedAt</c> so the UI can show and sort by date.</summary>
  Task<IReadOnlyList<LotMovement>> GetByProductAsync(Guid organizationId, Guid productId, CancellationToken ct = default);

  /// <summary>All movements for a set of lots.</summary>
  async Task<IReadOnlyList<LotMovement>> GetByLotsAsync(Guid organizationId, IReadOnlyCollection<Guid> lotIds, CancellationToken ct = default)
  {
    // Results are concatenated in the order of lotIds. A duplicate id adds that lot's movements
    // twice, and an empty set yields an empty list.
    var all = new List<LotMovement>();
    // Each call is awaited before the next starts, so lots are fetched one after another rather
    // than in parallel.
    foreach (var id in lotIds)
      all.AddRange(await GetByLotAsync(id, ct));
    return all;
  }

  /// <summary>All movements that belong to the given sales, in one round trip.
  /// Not supported unless an implementation provides it.</summary>
  Task<IReadOnlyList<LotMovement>> GetSaleMovementsAsync(Guid organizationId, IReadOnlyCollection<Guid> saleIds, CancellationToken ct = default)
    => throw new NotSupportedException();

  /// <summary>
  /// Total quantity per product and location, up to an optional UTC cutoff.
  /// Not supported unless an implementation provides it.
  /// </summary>
  Task<IReadOnlyList<ProductPlaceQuantity>> SumQuantityByProductAndLocationAsync(Guid organizationId, DateTime? untilUtc, CancellationToken ct = default)
    => throw new NotSupportedException();

  /// <summary>Derived stock of a single lot (sum over its movements).</summary>
  Task<decimal> SumQuantityAsync(Guid lotId, CancellationToken ct = default);

  /// <summary>Derived product-level stock within an organization (sum over lot movements).</summary>
  Task<decimal> SumQuantityByProductAsync(Guid organizationId, Guid productId, CancellationToken ct = default);

  /// <summary>
  /// Derived stock for <em>every</em> product in an organization at once, in one
  /// round trip — used to populate the products list badge.
  /// </summary>
  Task<IReadOnlyDictionary<Guid, decimal>> SumQuantityByProductsAsync(Guid organizationId, IReadOnlyList<Guid> productIds, CancellationToken ct = default);

  /// <summary>Derived stock of a product inside a single location.</summary>
  async Task<decimal> SumQuantityByProductInLocationAsync(Guid organizationId, Guid productId, Guid locationId, CancellationToken ct = default)
  {
    // Loads the product's whole history across all locations, then filters to the one location in
    // memory.
    var movements = await GetByProductAsync(organizationId, productId, ct);
    // Sums signed quantities. With no movements at the location the result is 0.
    return movements.Where(m => m.LocationId == locationId).Sum(m => m.Quantity);
  }

  /// <summary>Derived stock in a location for a whole set of products.</summary>
  async Task<IReadOnlyDictionary<Guid, decimal>> SumQuantityByProductsInLocationAsync(Guid organizationId, IReadOnlyList<Guid> productIds, Guid locationId, CancellationToken ct = default)
  {
    // Only products with at least one movement at the location get an entry, so a missing key
    // means zero stock. A product whose movements net to 0 still appears, with 0.
    var result = new Dictionary<Guid, decimal>();
    foreach (var productId in productIds)
    {
      // Makes one GetByProductAsync call per product. A duplicate product id is fetched again and
      // overwrites the same key with the same value.
      var movements = (await GetByProductAsync(organizationId, productId, ct)).Where(m => m.LocationId == locationId).ToList();
      if (movements.Count > 0)
        result[productId] = movements.Sum(m => m.Quantity);
    }
    return result;
  }

  /// <summary>
  /// Units sold from a location for a whole set of products since <paramref name="sinceUtc"/>.
  /// Sold quantity is the negation of the summed sale/cancellation movements (stock leaving the
  /// location); only positive totals are returned.
  /// </summary>
  async Task<IReadOnlyDictionary<Guid, decimal>> SumSoldByProductsInLocationAsync(Guid organizationId, IReadOnlyList<Guid> productIds, Guid locationId, DateTime sinceUtc, CancellationToken ct = default)
  {
    var result = new Dictionary<Guid, decimal>();
    foreach (var productId in productIds)
    {
      // Sale and Cancellation movements since sinceUtc (inclusive) are summed together and
      // negated. For example, movements of -5 and +2 sum to -3, giving 3 sold.
      var sold = -(await GetByProductAsync(organizationId, productId, ct))
        .Where(m => m.LocationId == locationId && m.CreatedAt >= sinceUtc
                    && (m.Type == LotMovementType.Sale || m.Type == LotMovementType.Cancellation))
        .Sum(m => m.Quantity);
      // A zero or negative net leaves the product out, so a missing key means nothing sold in the
      // window.
      if (sold > 0m)
        result[productId] = sold;
    }
    return result;
  }

  /// <summary>
  /// Paged movement feed for an organization (UI history screen). Movements carry
  /// <c>CreatedAt</c>, so the UI can show and filter/sort by the stored date.
  /// </summary>
  Task<PagedResult<LotMovement>> GetPageAsync(
    Guid organizationId,
    int skip,
    int take,
    LotMovementType? type = null,
    DateTime? fromDate = null,
    DateTime? toDate = null,
    string? sortBy = null,
    bool sortDescending = false,
    CancellationToken ct = default);

  /// <summary>
  /// Paged movement feed for one product. By default this falls back to the
  /// organization-wide feed with the same filters and sorting.
  /// </summary>
  Task<PagedResult<LotMovement>> GetPageForProductAsync(
    Guid organizationId,
    Guid productId,
    int skip,
    int take,
    LotMovementType? type = null,
    DateTime? fromDate = null,
    DateTime? toDate = null,
    string? sortBy = null,
    bool sortDescending = false,
    CancellationToken ct = default) => GetPageAsync(organizationId, skip, take, type, fromDate, toDate, sortBy, sortDescending, ct);
}
