/*
 * Records lot movements and answers quantity questions about them through an EF Core context. Most
 * reads join each movement to its lot and filter on the lot's organization, so organization
 * scoping comes from the lot and not from the movement. Quantities are signed and summed per lot,
 * per product, or per product and location; the sale report flips negative totals to positive
 * amounts. GetPageAsync applies its filters, counts, and only then orders and pages, so the total
 * covers every match rather than one page.
 */
using Valdarex.Inventory;
using Valdarex.Inventory.Abstractions;
using Valdarex.Inventory.Entities;
using Valdarex.Inventory.Enums;
using Valdarex.Sync;
using Microsoft.EntityFrameworkCore;

namespace Valdarex.Ui.Core.Infrastructure.Data.Repositories;

public class LotMovementRepository : ILotMovementRepository
{
    /// <summary>
    /// Shared by every method; because AddAsync calls SaveChangesAsync, any other pending changes
    /// tracked on this same context are saved along with the new movement.
    /// </summary>
    private readonly ValdarexDbContext _db;

    public LotMovementRepository(ValdarexDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// Adds the movement and saves in the same call, so each movement is committed on its own.
    /// </summary>
    public async Task AddAsync(LotMovement movement, CancellationToken ct = default)
    {
        // Fallback defensivo: si el llamador no fijó una ubicación, se usa la del lote,
        // derivada deterministamente de su organización (Guid.Empty = sin ubicación).
        if (movement.LocationId == Guid.Empty)
        {
            // If no lot matches LotId, FirstOrDefaultAsync yields Guid.Empty, and that value is
            // what reaches DefaultLocation.IdFor.
            var lotOrg = await _db.Set<Lot>()
                .Where(l => l.Id == movement.LotId)
                .Select(l => l.OrganizationId)
                .FirstOrDefaultAsync(ct);
            // Set before Add, so the chosen location is part of the inserted row.
            movement.LocationId = DefaultLocation.IdFor(lotOrg);
        }

        _db.Set<LotMovement>().Add(movement);
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Ids of lots that belong to another organization are dropped silently, and an empty lotIds
    /// gives an empty list. No ordering is applied, so rows come back in whatever order the
    /// database returns them.
    /// </summary>
    public async Task<IReadOnlyList<LotMovement>> GetByLotsAsync(Guid organizationId, IReadOnlyCollection<Guid> lotIds, CancellationToken ct = default)
        => await _db.Set<LotMovement>()
            .Join(_db.Set<Lot>(),
                m => m.LotId,
                l => l.Id,
                (m, l) => new { m, l })
            .Where(x => x.l.OrganizationId == organizationId && lotIds.Contains(x.m.LotId))
            .Select(x => x.m)
            .ToListAsync(ct);

    /// <summary>
    /// Filters on lot id alone and returns the newest movements first. The entities are tracked,
    /// unlike those from GetSaleMovementsAsync and GetPageAsync.
    /// </summary>
    public async Task<IReadOnlyList<LotMovement>> GetByLotAsync(Guid lotId, CancellationToken ct = default)
        => await _db.Set<LotMovement>()
            .Where(m => m.LotId == lotId)
            .OrderByDescending(m => m.CreatedAt)
            .ToListAsync(ct);

    public async Task<IReadOnlyList<LotMovement>> GetByProductAsync(Guid organizationId, Guid productId, CancellationToken ct = default)
        => await _db.Set<LotMovement>()
            .Join(_db.Set<Lot>(),
                m => m.LotId,
                l => l.Id,
                (m, l) => new { m, l })
            .Where(x => x.l.OrganizationId == organizationId && x.l.ProductId == productId)
            .Select(x => x.m)
            .OrderByDescending(m => m.CreatedAt)
            .ToListAsync(ct);

    /// <summary>
    /// Movimientos de venta (<see cref="LotMovementType.Sale"/>) ligados a ventas cuyos
    /// Id están en <paramref name="saleIds"/>, sin seguimiento y con su lote incluido.
    /// El filtro por inquilino (multi-org) se evalúa recorriendo la relación Lot.OrganizationId.
    /// </summary>
    public async Task<IReadOnlyList<LotMovement>> GetSaleMovementsAsync(Guid organizationId, IReadOnlyCollection<Guid> saleIds, CancellationToken ct = default)
        => await _db.Set<LotMovement>()
            .AsNoTracking()
            .Include(m => m.Lot)
            .Where(m => m.Type == LotMovementType.Sale
                    && m.ReferenceId != null
                    && saleIds.Contains(m.ReferenceId.Value)
                    && m.Lot.OrganizationId == organizationId)
            .ToListAsync(ct);

    /// <summary>
    /// The cast to decimal? makes the sum over zero rows come back as null instead of failing, and
    /// ?? 0 turns that into zero, so a lot with no movements reports 0.
    /// </summary>
    public async Task<decimal> SumQuantityAsync(Guid lotId, CancellationToken ct = default)
        => await _db.Set<LotMovement>()
            .Where(m => m.LotId == lotId)
            .SumAsync(m => (decimal?)m.Quantity, ct) ?? 0;

    /// <summary>
    /// Sums across every lot of the product within the organization, using the same null-to-zero
    /// rule as SumQuantityAsync.
    /// </summary>
    public async Task<decimal> SumQuantityByProductAsync(Guid organizationId, Guid productId, CancellationToken ct = default)
        => await _db.Set<LotMovement>()
            .Join(_db.Set<Lot>(),
                m => m.LotId,
                l => l.Id,
                (m, l) => new { m, l })
            .Where(x => x.l.OrganizationId == organizationId && x.l.ProductId == productId)
            .SumAsync(x => (decimal?)x.m.Quantity, ct) ?? 0;

    /// <summary>
    /// Products with no movements are absent from the dictionary rather than mapped to zero.
    /// Grouping by ProductId also keeps repeated ids in productIds from producing duplicate keys.
    /// </summary>
    public async Task<IReadOnlyDictionary<Guid, decimal>> SumQuantityByProductsAsync(Guid organizationId, IReadOnlyList<Guid> productIds, CancellationToken ct = default)
        => await _db.Set<LotMovement>()
            .Join(_db.Set<Lot>(),
                m => m.LotId,
                l => l.Id,
                (m, l) => new { m, l })
            .Where(x => x.l.OrganizationId == organizationId && productIds.Contains(x.l.ProductId))
            .GroupBy(x => x.l.ProductId)
            .Select(g => new { ProductId = g.Key, Sum = g.Sum(x => x.m.Quantity) })
            .ToDictionaryAsync(x => x.ProductId, x => x.Sum, ct);

    /// <summary>
    /// The location filter uses the movement's LocationId, not the lot's, so a lot's quantity can
    /// be split across locations.
    /// </summary>
    public async Task<decimal> SumQuantityByProductInLocationAsync(Guid organizationId, Guid productId, Guid locationId, CancellationToken ct = default)
        => await _db.Set<LotMovement>()
            .Join(_db.Set<Lot>(),
                m => m.LotId,
                l => l.Id,
                (m, l) => new { m, l })
            .Where(x => x.l.OrganizationId == organizationId
                     && x.l.ProductId == productId
                     && x.m.LocationId == locationId)
            .SumAsync(x => (decimal?)x.m.Quantity, ct) ?? 0;

    /// <summary>
    /// Works like SumQuantityByProductsAsync restricted to one movement location; products missing
    /// from the result have no movements there.
    /// </summary>
    public async Task<IReadOnlyDictionary<Guid, decimal>> SumQuantityByProductsInLocationAsync(
        Guid organizationId, IReadOnlyList<Guid> productIds, Guid locationId, CancellationToken ct = default)
        => await _db.Set<LotMovement>()
            .Join(_db.Set<Lot>(),
                m => m.LotId,
                l => l.Id,
                (m, l) => new { m, l })
            .Where(x => x.l.OrganizationId == organizationId
                     && productIds.Contains(x.l.ProductId)
                     && x.m.LocationId == locationId)
            .GroupBy(x => x.l.ProductId)
            .Select(g => new { ProductId = g.Key, Sum = g.Sum(x => x.m.Quantity) })
            .ToDictionaryAsync(x => x.ProductId, x => x.Sum, ct);

    /// <summary>
    /// Nets Sale and Loss movements since sinceUtc for each product. The database returns grouped
    /// sums, and the final filter and negation run in memory after ToListAsync. Example: movements
    /// of -5 and -3 sum to -8 and are stored as 8. A product whose sum is 0 or positive is left
    /// out.
    /// </summary>
    public async Task<IReadOnlyDictionary<Guid, decimal>> SumSoldByProductsInLocationAsync(
        Guid organizationId, IReadOnlyList<Guid> productIds, Guid locationId, DateTime sinceUtc, CancellationToken ct = default)
        => (await _db.Set<LotMovement>()
            .Join(_db.Set<Lot>(),
                m => m.LotId,
                l => l.Id,
                (m, l) => new { m, l })
            .Where(x => x.l.OrganizationId == organizationId
                     && productIds.Contains(x.l.ProductId)
                     && x.m.LocationId == locationId
                     && x.m.CreatedAt >= sinceUtc
                     && (x.m.Type == LotMovementType.Sale || x.m.Type == LotMovementType.Loss))
            .GroupBy(x => x.l.ProductId)
            .Select(g => new { ProductId = g.Key, Sum = g.Sum(x => x.m.Quantity) })
            .ToListAsync(ct))
            .Where(x => x.Sum < 0)
            .ToDictionary(x => x.ProductId, x => -x.Sum);
    /// <summary>
    /// The inner from with Where(l =&gt; l.Id == m.LotId) acts as an inner join, so movements
    /// without a matching lot are excluded from both the count and the page.
    /// </summary>
    public async Task<PagedResult<LotMovement>> GetPageAsync(
        Guid organizationId, int skip, int take,
        LotMovementType? type = null,
        DateTime? fromDate = null,
        DateTime? toDate = null,
        string? sortBy = null, bool sortDescending = false,
        CancellationToken ct = default)
    {
        // Proyección escalar: basta el filtro por la organización del lote para derivar
        // el total y la página; no se cargan los Lot completos.
        var q = from m in _db.Set<LotMovement>().AsNoTracking()
                from l in _db.Set<Lot>()
                .Where(l => l.Id == m.LotId)
                select new { m, l };

        // Scope por organización: todas las filas, incluidas las de totalCount.
        q = q.Where(x => x.l.OrganizationId == organizationId);

        // Filtros por tipo y rango de fechas: van antes del conteo.
        if (type.HasValue) q = q.Where(x => x.m.Type == type.Value);
        // Both date bounds are inclusive, so a movement at exactly fromDate or toDate is kept.
        if (fromDate.HasValue) q = q.Where(x => x.m.CreatedAt >= fromDate.Value);
        if (toDate.HasValue) q = q.Where(x => x.m.CreatedAt <= toDate.Value);

        // Total calculado sobre el mismo predicado, antes de Skip/Take.
        var total = await q.CountAsync(ct);

        // sortBy must match "createdAt", "quantity" or "type" exactly. Any other value, including
        // null, falls back to newest first, and sortDescending is ignored in that case.
        q = sortBy switch
        {
            "createdAt" => sortDescending
                ? q.OrderByDescending(x => x.m.CreatedAt)
                : q.OrderBy(x => x.m.CreatedAt),
            "quantity" => sortDescending
                ? q.OrderByDescending(x => (double)x.m.Quantity)
                : q.OrderBy(x => (double)x.m.Quantity),
            "type" => sortDescending
                ? q.OrderByDescending(x => x.m.Type)
                : q.OrderBy(x => x.m.Type),
            _ => q.OrderByDescending(x => x.m.CreatedAt)
        };

        // The projection to the movement happens after paging, so only movement rows are
        // materialized and their Lot navigation is not loaded.
        var items = await q.Skip(skip).Take(take).Select(x => x.m).ToListAsync(ct);

        // The total reflects the filtered count before Skip and Take, while skip and take are
        // passed through unchanged.
        return new PagedResult<LotMovement>(items, total, skip, take);
    }
}
