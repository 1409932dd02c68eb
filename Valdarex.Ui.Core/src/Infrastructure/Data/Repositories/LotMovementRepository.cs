/*
 * Records lot movements and answers stock questions by summing signed movement quantities, so each
 * figure for a lot, product or storehouse is the net of every movement that matched. Movements
 * carry no organization of their own, so nearly every query joins each movement to its lot and
 * filters on the lot's organization and product. All methods share one context; only AddAsync
 * writes, and it saves at once, while the rest read. Both public paging methods go through one
 * private builder that adds optional filters, picks the order, then counts and slices.
 */
using Valdarex.Inventory;
using Valdarex.Inventory.Abstractions;
using Valdarex.Inventory.Entities;
using Valdarex.Inventory.Enums;
using Microsoft.EntityFrameworkCore;
using Valdarex.Sync;

namespace Valdarex.Ui.Core.Infrastructure.Data.Repositories;

public class LotMovementRepository : ILotMovementRepository
{
    /// <summary>
    /// Every query and the one write go through this context, so the SaveChangesAsync in AddAsync
    /// also commits any other pending changes tracked on it.
    /// </summary>
    private readonly ValdarexDbContext _db;

    public LotMovementRepository(ValdarexDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// Changes the movement passed in before adding it, so a filled-in LocationId is visible to the
    /// caller afterwards; each call is its own save round trip.
    /// </summary>
    public async Task AddAsync(LotMovement movement, CancellationToken ct = default)
    {
        // Lazy migration: pre-location rows arrive with an empty LocationId; settle
        // their lot into its organization's default storehouse before persisting.
        if (movement.LocationId == Guid.Empty)
        {
            // If no lot has this LotId, FirstOrDefaultAsync yields Guid.Empty, and that empty
            // organization id is what goes to DefaultLocation.IdFor.
            var orgId = await _db.Set<Lot>()
                .Where(l => l.Id == movement.LotId)
                .Select(l => l.OrganizationId)
                .FirstOrDefaultAsync(ct);

            movement.LocationId = DefaultLocation.IdFor(orgId);
        }

        _db.Set<LotMovement>().Add(movement);
        await _db.SaveChangesAsync(ct);
    }

    public async Task<IReadOnlyList<LotMovement>> GetByLotsAsync(Guid organizationId,
        IReadOnlyCollection<Guid> lotIds, CancellationToken ct = default)
        => await _db.Set<LotMovement>()
            .Join(_db.Set<Lot>(), m => m.LotId, l => l.Id, (m, l) => new { m, l })
            .Where(x => x.l.OrganizationId == organizationId && lotIds.Contains(x.m.LotId))
            .Select(x => x.m)
            .ToListAsync(ct);

    // Net quantity in one location for a product. Travels with inter-place transfers (a negative
    // move reduces the source place, positive the target), sales and purchase/production
    // receipts — so each place's figure is its real stock.
    public async Task<decimal> SumQuantityByProductInLocationAsync(Guid organizationId,
        Guid productId, Guid locationId, CancellationToken ct = default)
        => await _db.Set<LotMovement>()
            .Join(_db.Set<Lot>(), m => m.LotId, l => l.Id, (m, l) => new { m, l })
            .Where(x => x.l.OrganizationId == organizationId && x.l.ProductId == productId
                     && x.m.LocationId == locationId)
            .SumAsync(x => (decimal?)x.m.Quantity, ct) ?? 0m;

    // Net quantity of each product in one location, in a single round trip (for multi-product
    // services to overlay real per-place stock). Absent products are 0 for the caller.
    public async Task<IReadOnlyDictionary<Guid, decimal>> SumQuantityByProductsInLocationAsync(
        Guid organizationId, IReadOnlyList<Guid> productIds, Guid locationId,
        CancellationToken ct = default)
    {
        // Contains on productIds becomes an IN list, and grouping gives one sum per product with
        // any movement here; e.g. movements +10 and -4 for P give P→6, and a product whose
        // movements cancel appears with 0 rather than missing.
        var rows = await _db.Set<LotMovement>()
            .Join(_db.Set<Lot>(), m => m.LotId, l => l.Id, (m, l) => new { m, l })
            .Where(x => x.l.OrganizationId == organizationId
                     && productIds.Contains(x.l.ProductId)
                     && x.m.LocationId == locationId)
            .GroupBy(x => x.l.ProductId)
            .Select(g => new { ProductId = g.Key, Sum = g.Sum(x => x.m.Quantity) })
            .ToDictionaryAsync(x => x.ProductId, x => x.Sum, ct);

        return rows;
    }

    // Units sold from one storehouse since `sinceUtc` (sale movements only — this sheet serves one
    // target, so the per-target reconciliation is free). Drives the target's rotation signal.
    public async Task<IReadOnlyDictionary<Guid, decimal>> SumSoldByProductsInLocationAsync(
        Guid organizationId, IReadOnlyList<Guid> productIds, Guid locationId,
        DateTime sinceUtc, CancellationToken ct = default)
    {
        // Sale movements count as sold, and the start date is inclusive; e.g. P with
        // -3 and -2 since the date sums to -5 and comes back as 5, while a product whose matched
        // rows net to zero or above is dropped from the map.
        var rows = await _db.Set<LotMovement>()
            .Join(_db.Set<Lot>(), m => m.LotId, l => l.Id, (m, l) => new { m, l })
            .Where(x => x.l.OrganizationId == organizationId
                     && productIds.Contains(x.l.ProductId)
                     && x.m.LocationId == locationId
                     && x.m.CreatedAt >= sinceUtc
                     && x.m.Type == LotMovementType.Sale)
            .GroupBy(x => x.l.ProductId)
            .Select(g => new { ProductId = g.Key, Sum = g.Sum(x => x.m.Quantity) })
            .ToListAsync(ct);

        // Movements are negative on the source place, so the sold volume is the negated sum.
        return rows.Where(x => x.Sum < 0).ToDictionary(x => x.ProductId, x => -x.Sum);
    }

    /// <summary>
    /// All movements of one lot in any storehouse, newest first.
    /// </summary>
    public async Task<IReadOnlyList<LotMovement>> GetByLotAsync(Guid lotId, CancellationToken ct = default)
        => await _db.Set<LotMovement>()
            .Where(m => m.LotId == lotId)
            .OrderByDescending(m => m.CreatedAt)
            .ToListAsync(ct);

    /// <summary>
    /// Every movement of the organization's lots for this product, across all storehouses, newest
    /// first; the join only reaches the lot's organization and product.
    /// </summary>
    public async Task<IReadOnlyList<LotMovement>> GetByProductAsync(Guid organizationId, Guid productId,
        CancellationToken ct = default)
        => await _db.Set<LotMovement>()
            .Join(_db.Set<Lot>(), m => m.LotId, l => l.Id, (m, l) => new { m, l })
            .Where(x => x.l.OrganizationId == organizationId && x.l.ProductId == productId)
            .Select(x => x.m)
            .OrderByDescending(m => m.CreatedAt)
            .ToListAsync(ct);

    /// <summary>
    /// Only Sale movements whose ReferenceId is in saleIds, with their Lot loaded; the null check comes before ReferenceId.Value is read. AsNoTracking
    /// means edits to the returned rows are not saved by this context's SaveChangesAsync.
    /// </summary>
    public async Task<IReadOnlyList<LotMovement>> GetSaleMovementsAsync(Guid organizationId,
        IReadOnlyCollection<Guid> saleIds, CancellationToken ct = default)
        => await _db.Set<LotMovement>()
            .AsNoTracking()
            .Include(m => m.Lot)
            .Where(m => m.Type == LotMovementType.Sale
                     && m.ReferenceId != null
                     && saleIds.Contains(m.ReferenceId.Value)
                     && m.Lot.OrganizationId == organizationId)
            .ToListAsync(ct);

    /// <summary>
    /// Net balance of one lot across every storehouse; the nullable cast lets a lot with no
    /// movements sum to null, which ?? turns into 0.
    /// </summary>
    public async Task<decimal> SumQuantityAsync(Guid lotId, CancellationToken ct = default)
        => await _db.Set<LotMovement>()
            .Where(m => m.LotId == lotId)
            .SumAsync(m => (decimal?)m.Quantity, ct) ?? 0m;

    /// <summary>
    /// Net stock of one product over all the organization's lots and storehouses; it is the
    /// counterpart of the per-location sum with no place filter, and no movements gives 0.
    /// </summary>
    public async Task<decimal> SumQuantityByProductAsync(Guid organizationId, Guid productId,
        CancellationToken ct = default)
        => await _db.Set<LotMovement>()
            .Join(_db.Set<Lot>(), m => m.LotId, l => l.Id, (m, l) => new { m, l })
            .Where(x => x.l.OrganizationId == organizationId && x.l.ProductId == productId)
            .SumAsync(x => (decimal?)x.m.Quantity, ct) ?? 0m;

    public async Task<IReadOnlyDictionary<Guid, decimal>> SumQuantityByProductsAsync(
        Guid organizationId, IReadOnlyList<Guid> productIds, CancellationToken ct = default)
    {
        // Same grouping as the per-location variant but over all storehouses; products with no
        // movements are missing from the result, so callers must treat an absent key as 0.
        var rows = await _db.Set<LotMovement>()
            .Join(_db.Set<Lot>(), m => m.LotId, l => l.Id, (m, l) => new { m, l })
            .Where(x => x.l.OrganizationId == organizationId && productIds.Contains(x.l.ProductId))
            .GroupBy(x => x.l.ProductId)
            .Select(g => new { ProductId = g.Key, Sum = g.Sum(x => x.m.Quantity) })
            .ToDictionaryAsync(x => x.ProductId, x => x.Sum, ct);

        return rows;
    }

    public async Task<IReadOnlyList<ProductPlaceQuantity>> SumQuantityByProductAndLocationAsync(
        Guid organizationId, DateTime? untilUtc, CancellationToken ct = default)
    {
        var query = _db.Set<LotMovement>()
            .Join(_db.Set<Lot>(), m => m.LotId, l => l.Id, (m, l) => new { m, l })
            .Where(x => x.l.OrganizationId == organizationId);
        // untilUtc is an inclusive cutoff on CreatedAt, and null keeps every movement, giving
        // current stock; e.g. +10 on day 1 and -4 on day 3 for one product and place give 10 with
        // a day-2 cutoff and 6 with none.
        if (untilUtc is { } until)
            query = query.Where(x => x.m.CreatedAt <= until);

        // One row per product/location pair with at least one movement; no ordering is applied, so
        // row order is whatever the database returns.
        var rows = await query
            .GroupBy(x => new { x.l.ProductId, x.m.LocationId })
            .Select(g => new { g.Key.ProductId, g.Key.LocationId, Sum = g.Sum(x => x.m.Quantity) })
            .ToListAsync(ct);

        var result = new List<ProductPlaceQuantity>();
        result.AddRange(rows.Select(r => new ProductPlaceQuantity(r.ProductId, r.LocationId, r.Sum)));
        return result;
    }

    /// <summary>
    /// Organization-wide page; passes a null product so PageAsync skips the product filter.
    /// </summary>
    public Task<PagedResult<LotMovement>> GetPageAsync(Guid organizationId, int skip, int take,
        LotMovementType? type = null, DateTime? fromDate = null, DateTime? toDate = null,
        string? sortBy = null, bool sortDescending = false, CancellationToken ct = default)
        => PageAsync(organizationId, null, skip, take, type, fromDate, toDate,
            sortBy, sortDescending, ct);

    public Task<PagedResult<LotMovement>> GetPageForProductAsync(Guid organizationId, Guid productId,
        int skip, int take, LotMovementType? type = null, DateTime? fromDate = null,
        DateTime? toDate = null, string? sortBy = null, bool sortDescending = false,
        CancellationToken ct = default)
        => PageAsync(organizationId, productId, skip, take, type, fromDate, toDate,
            sortBy, sortDescending, ct);

    /// <summary>
    /// Filters are combined with AND, and each is skipped when its argument is null; both date
    /// bounds are inclusive.
    /// </summary>
    private async Task<PagedResult<LotMovement>> PageAsync(
        Guid organizationId,
        Guid? productId,
        int skip,
        int take,
        LotMovementType? type,
        DateTime? fromDate,
        DateTime? toDate,
        string? sortBy,
        bool sortDescending,
        CancellationToken ct)
    {
        var baseQuery = _db.Set<LotMovement>()
            .Join(_db.Set<Lot>(), m => m.LotId, l => l.Id, (m, l) => new { m, l })
            .Where(x => x.l.OrganizationId == organizationId);

        if (productId.HasValue)
            baseQuery = baseQuery.Where(x => x.l.ProductId == productId.Value);
        if (type.HasValue)
            baseQuery = baseQuery.Where(x => x.m.Type == type.Value);
        if (fromDate.HasValue)
            baseQuery = baseQuery.Where(x => x.m.CreatedAt >= fromDate.Value);
        if (toDate.HasValue)
            baseQuery = baseQuery.Where(x => x.m.CreatedAt <= toDate.Value);

        // sortBy must exactly match one of these case-sensitive keys; any other value, null
        // included, falls back to newest first and ignores sortDescending. Quantity is ordered as
        // a double rather than as a decimal.
        var ordered = sortBy switch
        {
            "createdAt"        => sortDescending ? baseQuery.OrderByDescending(x => x.m.CreatedAt)      : baseQuery.OrderBy(x => x.m.CreatedAt),
            "quantity"         => sortDescending ? baseQuery.OrderByDescending(x => (double)x.m.Quantity) : baseQuery.OrderBy(x => (double)x.m.Quantity),
            "type"             => sortDescending ? baseQuery.OrderByDescending(x => x.m.Type)             : baseQuery.OrderBy(x => x.m.Type),
            _                  => baseQuery.OrderByDescending(x => x.m.CreatedAt),
        };

        // Counting the filtered query before Skip/Take makes total the number of all matches, not
        // the page size, and takes a separate round trip from the data fetch; e.g. 45 matches with
        // skip 40 and take 20 give total 45 and 5 rows.
        var total = await ordered.CountAsync(ct);
        var data = await ordered.Skip(skip).Take(take).Select(x => x.m).ToListAsync(ct);
        return new PagedResult<LotMovement>(data, total, skip, take);
    }
}
