/*
 * Repository for sales and their payments, built on the EF Core context. Most queries are scoped
 * to one organization, read without tracking and eager-load items and payments; the paged queries
 * count the filtered rows before applying Skip/Take. The product report methods both start from
 * the sales that DeliveredUnder(filter) yields, so their numbers agree. GetNextSequenceAsync
 * proposes the next number per organization and device, and SaveAsync turns a unique-constraint
 * clash on Sequence into SaleNumberCollisionException, after detaching its pending inserts so that
 * a retry can run.
 */
using Microsoft.EntityFrameworkCore;
using Valdarex.Inventory.Entities;
using Valdarex.POS;
using Valdarex.POS.Abstractions;
using Valdarex.POS.Entities;
using Valdarex.POS.Enums;
using Valdarex.Sync;

namespace Valdarex.Ui.Core.Infrastructure.Data.Repositories;

public partial class SaleRepository(ValdarexDbContext db) : ISaleRepository
{
    /// <summary>
    /// This read is tracked, so the returned sale can be changed and passed to SaveAsync, which
    /// sees it as attached and does not add it a second time.
    /// </summary>
    public async Task<Sale?> GetByIdAsync(Guid id, CancellationToken ct = default)
    {
        return await db.Set<Sale>()
            .Include(s => s.Items)
            .Include(s => s.Payments)
            .FirstOrDefaultAsync(s => s.Id == id, ct);
    }

    /// <summary>
    /// Tracked and loaded without Items or Payments; returns null when no sale in the organization
    /// has this key.
    /// </summary>
    public async Task<Sale?> GetByIdempotencyKeyAsync(Guid organizationId, string key, CancellationToken ct = default)
    {
        return await db.Set<Sale>()
            .FirstOrDefaultAsync(s => s.OrganizationId == organizationId && s.IdempotencyKey == key, ct);
    }

    public async Task<IReadOnlyList<Sale>> GetByShiftAsync(Guid shiftId, CancellationToken ct = default)
    {
        return await db.Set<Sale>()
            .AsNoTracking()
            .Include(s => s.Items)
            .Include(s => s.Payments)
            .Where(s => s.RegisteredInShiftId == shiftId)
            .OrderByDescending(s => s.CreatedAt)
            .ToListAsync(ct);
    }

    /// <summary>
    /// Matches a sale whose registration shift or delivery shift is this one, so an order taken in
    /// one shift and delivered in another appears in both. Only Payments are loaded.
    /// </summary>
    public async Task<IReadOnlyList<Sale>> GetTouchingShiftAsync(Guid organizationId, Guid shiftId, CancellationToken ct = default)
    {
        return await db.Set<Sale>()
            .AsNoTracking()
            .Include(s => s.Payments)
            .Where(s => s.OrganizationId == organizationId
                        && (s.RegisteredInShiftId == shiftId || s.DeliveredInShiftId == shiftId))
            .OrderByDescending(s => s.CreatedAt)
            .ToListAsync(ct);
    }

    public async Task<PagedResult<Sale>> GetPageAsync(
        Guid organizationId,
        int skip,
        int take,
        IReadOnlyList<SaleFulfilment>? fulfilments = null,
        string? search = null,
        string? sortBy = null,
        bool sortDescending = false,
        CancellationToken ct = default)
    {
        var query = db.Set<Sale>()
            .AsNoTracking()
            .Where(s => s.OrganizationId == organizationId);

        // A null or empty fulfilment list means no fulfilment filter is applied.
        if (fulfilments is not null && fulfilments.Count > 0)
            query = query.Where(s => fulfilments.Contains(s.Fulfilment));

        if (!string.IsNullOrWhiteSpace(search))
        {
            var term = search.Trim();
            // A numeric term matches the exact sequence or a substring of the notes. For example,
            // "42" finds sale 42 and any notes containing "42". Any other term searches only the
            // notes. Both sides are lowercased, so the match ignores case.
            if (int.TryParse(term, out var sequence))
                query = query.Where(s => s.Sequence == sequence
                    || (s.Notes != null && EF.Functions.Like(s.Notes.ToLower(), $"%{term.ToLowerInvariant()}%")));
            else
                query = query.Where(s =>
                    s.Notes != null && EF.Functions.Like(s.Notes.ToLower(), $"%{term.ToLowerInvariant()}%"));
        }

        // An unknown or null sortBy falls back to due date. In both directions, sales that have a
        // due date come first, because of the descending sort on HasValue, and they are then
        // ordered by date ascending or descending.
        query = (sortBy, sortDescending) switch
        {
            ("createdAt", false) => query.OrderBy(s => s.CreatedAt),
            ("createdAt", true) => query.OrderByDescending(s => s.CreatedAt),
            ("total", false) => query.OrderBy(s => s.Total),
            ("total", true) => query.OrderByDescending(s => s.Total),
            (_, true) => query.OrderByDescending(s => s.DueDate.HasValue).ThenByDescending(s => s.DueDate),
            _ => query.OrderByDescending(s => s.DueDate.HasValue).ThenBy(s => s.DueDate)
        };

        // The count runs on the filtered query before paging, so total is the full number of
        // matches. Includes are added only to the page that is fetched.
        var total = await query.CountAsync(ct);
        var items = await query.Skip(skip).Take(take)
            .Include(s => s.Items)
            .Include(s => s.Payments)
            .ToListAsync(ct);

        return new PagedResult<Sale>(items, total, skip, take);
    }

    /// <summary>
    /// Open means neither delivered nor cancelled. The 1/0 key sends sales with no due date to the
    /// end, and the rest are ordered earliest due first.
    /// </summary>
    public async Task<IReadOnlyList<Sale>> GetOpenAsync(Guid organizationId, CancellationToken ct = default)
    {
        return await db.Set<Sale>()
            .AsNoTracking()
            .Include(s => s.Items)
            .Include(s => s.Payments)
            .Where(s => s.OrganizationId == organizationId
                        && s.Fulfilment != SaleFulfilment.Delivered
                        && s.Fulfilment != SaleFulfilment.Cancelled)
            .OrderBy(s => s.DueDate == null ? 1 : 0)
            .ThenBy(s => s.DueDate)
            .ToListAsync(ct);
    }

    /// <summary>
    /// Identity resolution makes payments of the same sale share one Sale instance, and ThenInclude
    /// gives that sale its full payment list, not only the payments made in this shift.
    /// </summary>
    public async Task<IReadOnlyList<SalePayment>> GetPaymentsByShiftAsync(Guid organizationId, Guid shiftId, CancellationToken ct = default)
    {
        return await db.Set<SalePayment>()
            .AsNoTrackingWithIdentityResolution()
            .Include(p => p.Sale).ThenInclude(s => s.Payments)
            .Where(p => p.OrganizationId == organizationId && p.ShiftId == shiftId)
            .OrderBy(p => p.CreatedAt)
            .ToListAsync(ct);
    }

    /// <summary>
    /// Both ends of the range are inclusive.
    /// </summary>
    public async Task<IReadOnlyList<SalePayment>> GetPaymentsByDateRangeAsync(Guid organizationId, DateTime fromDate, DateTime toDate, CancellationToken ct = default)
    {
        return await db.Set<SalePayment>()
            .AsNoTrackingWithIdentityResolution()
            .Include(p => p.Sale).ThenInclude(s => s.Payments)
            .Where(p => p.OrganizationId == organizationId && p.CreatedAt >= fromDate && p.CreatedAt <= toDate)
            .OrderBy(p => p.CreatedAt)
            .ToListAsync(ct);
    }

    /// <summary>
    /// Ordered newest first before counting and paging, so Skip/Take walk a fixed order.
    /// </summary>
    public async Task<PagedResult<Sale>> GetByCustomerAsync(Guid organizationId, Guid customerId, int skip, int take, CancellationToken ct = default)
    {
        var q = db.Set<Sale>()
            .AsNoTracking()
            .Where(s => s.OrganizationId == organizationId && s.CustomerId == customerId)
            .OrderByDescending(s => s.CreatedAt);
        var total = await q.CountAsync(ct);
        var items = await q.Skip(skip).Take(take)
            .Include(s => s.Items)
            .Include(s => s.Payments)
            .ToListAsync(ct);
        return new PagedResult<Sale>(items, total, skip, take);
    }

    public async Task<IReadOnlyList<Sale>> GetDeliveredInRangeAsync(Guid organizationId, DateTime fromDate, DateTime toDate, CancellationToken ct = default)
    {
        // Pedidos: entrega dentro del rango (no dentro del turno de cobro).
        return await db.Set<Sale>()
            .AsNoTracking()
            .Include(s => s.Items)
            .Include(s => s.Payments)
            .Where(s => s.OrganizationId == organizationId
                        && s.Fulfilment == SaleFulfilment.Delivered
                        && s.DeliveredAt >= fromDate && s.DeliveredAt <= toDate)
            .OrderByDescending(s => s.DeliveredAt)
            .ToListAsync(ct);
    }

    /// <summary>
    /// Sales with no delivery shift are excluded before .Value is read. An empty shiftIds
    /// collection returns an empty list.
    /// </summary>
    public async Task<IReadOnlyList<Sale>> GetDeliveredInShiftsAsync(Guid organizationId, IReadOnlyCollection<Guid> shiftIds, CancellationToken ct = default)
    {
        return await db.Set<Sale>()
            .AsNoTracking()
            .Include(s => s.Items)
            .Include(s => s.Payments)
            .Where(s => s.OrganizationId == organizationId
                        && s.Fulfilment == SaleFulfilment.Delivered
                        && s.DeliveredInShiftId != null
                        && shiftIds.Contains(s.DeliveredInShiftId.Value))
            .ToListAsync(ct);
    }

    /// <summary>
    /// Unordered; this is the multi-shift counterpart of GetPaymentsByShiftAsync.
    /// </summary>
    public async Task<IReadOnlyList<SalePayment>> GetPaymentsByShiftsAsync(Guid organizationId, IReadOnlyCollection<Guid> shiftIds, CancellationToken ct = default)
    {
        return await db.Set<SalePayment>()
            .AsNoTrackingWithIdentityResolution()
            .Include(p => p.Sale).ThenInclude(s => s.Payments)
            .Where(p => p.OrganizationId == organizationId && shiftIds.Contains(p.ShiftId))
            .ToListAsync(ct);
    }

    public async Task<IReadOnlyList<Sale>> GetByDateRangeAsync(Guid organizationId, DateTime fromDate, DateTime toDate, CancellationToken ct = default)
    {
        return await db.Set<Sale>()
            .AsNoTracking()
            .Include(s => s.Items)
            .Include(s => s.Payments)
            .Where(s => s.OrganizationId == organizationId && s.CreatedAt >= fromDate && s.CreatedAt <= toDate)
            .OrderByDescending(s => s.CreatedAt)
            .ToListAsync(ct);
    }

    /// <summary>
    /// The database narrows the rows to sales with at least one unconfirmed Transfer or Zelle
    /// payment. The final PaymentState check runs in memory on the loaded sales, and only those
    /// still PendingConfirmation are returned.
    /// </summary>
    public async Task<IReadOnlyList<Sale>> GetPendingPaymentAsync(Guid organizationId, CancellationToken ct = default)
    {
        var all = await db.Set<Sale>()
            .AsNoTracking()
            .Include(s => s.Items)
            .Include(s => s.Payments)
            .Where(s => s.OrganizationId == organizationId
                        && s.Payments.Any(p => p.ConfirmedAt == null
                            && (p.Method == PaymentMethod.Transfer || p.Method == PaymentMethod.Zelle)))
            .OrderByDescending(s => s.CreatedAt)
            .ToListAsync(ct);

        return all.Where(s => s.PaymentState == PaymentState.PendingConfirmation).ToList();
    }

    /// <summary>
    /// The number sequence is kept per organization and device. With no prior sale the result is 1,
    /// and if the maximum is 17 it is 18. Concurrent callers can receive the same value, and
    /// SaveAsync handles that clash.
    /// </summary>
    public async Task<int> GetNextSequenceAsync(Guid organizationId, Guid deviceId, CancellationToken ct = default)
    {
        // IgnoreQueryFilters: el soft-delete no libera el número para la UNIQUE.
        var max = await db.Set<Sale>().IgnoreQueryFilters(["SoftDelete"])
            .Where(s => s.OrganizationId == organizationId && s.DeviceId == deviceId)
            .MaxAsync(s => (int?)s.Sequence, ct);
        return (max ?? 0) + 1;
    }

    /// <summary>
    /// Rows are grouped per product and applied rate, so a product sold at two rates yields two
    /// rows. Tickets counts the distinct sales in each group.
    /// </summary>
    public async Task<ProductSalesData> GetProductSalesAsync(ProductSalesFilter filter, bool withCost, CancellationToken ct = default)
    {
        // Por producto+tasa — no mezcla USD convertidos a distintas tasas.
        var productRate = await db.Set<SaleItem>().AsNoTracking()
            .Where(i => i.ProductId != null)
            .Join(DeliveredUnder(filter),
                i => i.SaleId,
                s => s.Id,
                (i, s) => new { i.ProductId, i.SaleId, i.Quantity, i.Subtotal, Rate = s.AppliedExchangeRate })
            .GroupBy(x => new { x.ProductId, x.Rate })
            .Select(g => new
            {
                g.Key.ProductId,
                g.Key.Rate,
                Quantity = g.Sum(x => x.Quantity),
                Subtotal = g.Sum(x => x.Subtotal),
                Tickets = g.Select(x => x.SaleId).Distinct().Count()
            })
            .ToListAsync(ct);

        // Cost is read only when withCost is true; otherwise an empty list is used and no query
        // runs. Only sale-linked AtMinimum entries are kept that fall in the range and branch, are
        // neither reversed nor a reversal, and have no reversal entry for the same sale and
        // product inside the range. They are then joined to the same delivered sales. The unit
        // cost is quantity-weighted: 2 units at 10 and 3 at 15 give (20+45)/5 = 13. The quantity
        // sign is flipped when building ProductCostRaw.
        IReadOnlyList<ProductCostRaw> costRaw = withCost
            ? (await db.Set<InventoryEntry>().AsNoTracking()
                .Where(e => e.OrganizationId == filter.OrganizationId
                            && e.AtMinimum
                            && e.ReferenceType == "sale"
                            && e.ReferenceId != null
                            && e.OccurredAt >= filter.FromDate
                            && e.OccurredAt <= filter.ToDate
                            && (filter.BranchId == null || e.BranchId == filter.BranchId)
                            && e.ReversedEntryId == null
                            && e.ReversalOfEntryId == null
                            && !db.Set<InventoryEntry>().Any(r =>
                                r.ReversalOfEntryId == e.Id
                                && r.OrganizationId == filter.OrganizationId
                                && r.ReferenceType == "sale"
                                && r.ReferenceId == e.ReferenceId
                                && r.ProductId == e.ProductId
                                && r.OccurredAt >= filter.FromDate
                                && r.OccurredAt <= filter.ToDate
                                && (filter.BranchId == null || r.BranchId == filter.BranchId)))
                .Join(
                    DeliveredUnder(filter),
                    e => e.ReferenceId!.Value,
                    s => s.Id,
                    (e, s) => new
                    {
                        e.ProductId,
                        e.Quantity,
                        e.FinalUnitCost,
                        Rate = s.AppliedExchangeRate
                    })
                .GroupBy(x => new { x.ProductId, x.Rate })
                .Select(g => new
                {
                    g.Key.ProductId,
                    FinalUnitCost = g.Sum(x => x.FinalUnitCost * x.Quantity) / g.Sum(x => x.Quantity),
                    AppliedRate = g.Key.Rate,
                    Quantity = g.Sum(x => x.Quantity)
                })
                .ToListAsync(ct))
                .Select(r => new ProductCostRaw(r.ProductId, r.FinalUnitCost, r.AppliedRate, -r.Quantity))
                .ToList()
            : [];

        // Revenue rows are copied as they are; the caller receives revenue and cost as two
        // separate lists.
        var rows = productRate
            .Select(r => new ProductSalesRaw(r.ProductId, r.Rate, r.Quantity, r.Subtotal, r.Tickets))
            .ToList();

        return new ProductSalesData(rows, costRaw);
    }

    /// <summary>
    /// Sales are grouped per sale, so several lines of the product in one ticket add up. Take keeps
    /// the most recently delivered ones.
    /// </summary>
    public async Task<IReadOnlyList<ProductTicket>> GetProductTicketsAsync(ProductSalesFilter filter, Guid productId, int take, CancellationToken ct = default)
    {
        // Mismo embudo que GetProductSalesAsync: ventas entregadas según DeliveredUnder.
        var saleSummary = await db.Set<SaleItem>().AsNoTracking()
            .Where(i => i.ProductId == productId)
            .Join(DeliveredUnder(filter),
                i => i.SaleId,
                s => s.Id,
                (i, s) => new { i.SaleId, i.Quantity, i.Subtotal, Rate = s.AppliedExchangeRate, s.DeliveredAt })
            .GroupBy(x => new { x.SaleId, x.Rate, x.DeliveredAt })
            .Select(g => new
            {
                g.Key.SaleId,
                g.Key.Rate,
                Qty = g.Sum(x => x.Quantity),
                Total = g.Sum(x => x.Subtotal),
                g.Key.DeliveredAt
            })
            .OrderByDescending(x => x.DeliveredAt)
            .Take(take)
            .ToListAsync(ct);

        var ids = saleSummary.Select(x => x.SaleId).ToList();
        // Loads the full sales for the summarized ids in one query.
        var byId = (await db.Set<Sale>().AsNoTracking()
            .Where(s => ids.Contains(s.Id))
            .ToListAsync(ct))
            .ToDictionary(s => s.Id);

        // Keeps the delivery order of the summary and drops any id with no loaded sale. Total is
        // multiplied by the sale's applied rate; for example, a subtotal of 5 at rate 40 gives
        // 200.
        return saleSummary
            .Where(x => byId.ContainsKey(x.SaleId))
            .Select(x => new ProductTicket(byId[x.SaleId], x.Qty, x.Total * x.Rate))
            .ToList();
    }

    /// <summary>
    /// A detached sale is treated as new and added. A sale that is already tracked is just saved
    /// with its pending changes.
    /// </summary>
    public async Task SaveAsync(Sale sale, CancellationToken ct = default)
    {
        if (db.Entry(sale).State == EntityState.Detached)
            db.Set<Sale>().Add(sale);

        try { await db.SaveChangesAsync(ct); }
        catch (DbUpdateException ex) when (IsSaleNumberViolation(ex))
        {
            // El número ya lo usa otra venta (otra terminal). Las altas pendientes de la venta y de la
            // bitácora impedirían el reintento: se desvinculan del contexto.
            var ours = new HashSet<object>(ReferenceEqualityComparer.Instance) { sale };
            foreach (var item in sale.Items) ours.Add(item);
            foreach (var payment in sale.Payments) ours.Add(payment);

            // ToList takes a snapshot, because changing entry states while enumerating the tracker
            // is not allowed.
            foreach (var entry in db.ChangeTracker.Entries().ToList())
            {
                if (entry.State != EntityState.Added) continue;
                // Only Added entries are detached. Pending updates and deletes, and additions that
                // belong to other sales, stay tracked.
                if (ours.Contains(entry.Entity) || entry.Entity is ChangeLog)
                    entry.State = EntityState.Detached;
            }

            // The original DbUpdateException travels as the inner cause.
            throw new SaleNumberCollisionException(ex);
        }
    }

    /// <summary>
    /// Recognizes the failure only when UniqueViolation.On matches the sales table's Sequence
    /// column; any other DbUpdateException propagates unchanged.
    /// </summary>
    private static bool IsSaleNumberViolation(DbUpdateException ex) => UniqueViolation.On(ex, "sales", "Sequence");
}
