/*
 * Reads and writes sales together with their item lines and payments through one EF Core context.
 * Most reads are no-tracking queries scoped to an organization, and they load items and payments
 * only where a view needs them. Payment queries resolve identities, so a sale shared by several
 * payments comes back as a single object. Paging builds a filtered and sorted query, counts it,
 * then loads only the requested slice. Saving adds new sales; on a duplicate sale number it
 * detaches the failed aggregate and its pending change-log rows, then throws
 * SaleNumberCollisionException so the caller can renumber and retry.
 */
using Valdarex.Catalog.Entities;
using Valdarex.Inventory.Entities;
using Valdarex.Inventory.Enums;
using Valdarex.POS;
using Valdarex.POS.Abstractions;
using Valdarex.POS.Entities;
using Valdarex.POS.Enums;
using Valdarex.Sync;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;

namespace Valdarex.Ui.Core.Infrastructure.Data.Repositories;

// Repositorio de Sale sobre ValdarexDbContext: la Sale se guarda con sus SaleItems y
// SalePayments en cascada.
public partial class SaleRepository : ISaleRepository
{
    /// <summary>
    /// Every query and SaveAsync share this context, so entities tracked by one call stay in its
    /// change tracker for the next. That is why the collision path in SaveAsync has to detach
    /// entries by hand.
    /// </summary>
    ValdarexDbContext _db;

    public SaleRepository(ValdarexDbContext db)
    {
        _db = db;
    }

    public async Task<Sale?> GetByIdAsync(Guid id, CancellationToken ct = default)
    {
        // This query is tracked, so the returned sale can be edited and passed to SaveAsync, which
        // then saves it as an update rather than an insert. It returns null when no sale has the
        // id.
        return await _db.Set<Sale>().Include(s => s.Items).Include(s => s.Payments).FirstOrDefaultAsync(s => s.Id == id, ct);
    }

    public async Task<Sale?> GetByIdempotencyKeyAsync(Guid organizationId, string key, CancellationToken ct = default)
    {
        // Tracked, without items or payments. The key only has to be unique within the
        // organization, so both values are matched.
        return await _db.Set<Sale>().FirstOrDefaultAsync(s => s.OrganizationId == organizationId && s.IdempotencyKey == key, ct);
    }

    public async Task<IReadOnlyList<Sale>> GetByShiftAsync(Guid shiftId, CancellationToken ct = default)
    {
        // The filter is only the registering shift, with no organization condition, and newest
        // sales come first.
        return await _db.Set<Sale>().AsNoTracking().Where(s => s.RegisteredInShiftId == shiftId).Include(s => s.Items).Include(s => s.Payments).OrderByDescending(s => s.CreatedAt).ToListAsync(ct);
    }

    public async Task<IReadOnlyList<Sale>> GetTouchingShiftAsync(Guid organizationId, Guid shiftId, CancellationToken ct = default)
    {
        // Alcance de caja basado en REGISTRO ∪ ENTREGA: ventas registradas en la caja
        // o entregadas en ella, con sus pagos.
        return await _db.Set<Sale>().AsNoTracking()
            .Where(s => s.OrganizationId == organizationId && (s.RegisteredInShiftId == shiftId || s.DeliveredInShiftId == shiftId))
            .Include(s => s.Payments).OrderByDescending(s => s.CreatedAt).ToListAsync(ct);
    }

    public Task<PagedResult<Sale>> GetPageAsync(Guid organizationId, int skip, int take,
        IReadOnlyList<SaleFulfilment>? fulfilments = null, string? search = null,
        string? sortBy = null, bool sortDescending = false, CancellationToken ct = default)
        => PageAsync(organizationId, null, skip, take, fulfilments, search, sortBy, sortDescending, ct);

    public Task<PagedResult<Sale>> GetPageForCustomerAsync(Guid organizationId, Guid customerId,
        int skip, int take, IReadOnlyList<SaleFulfilment>? fulfilments = null,
        string? search = null, string? sortBy = null, bool sortDescending = false,
        CancellationToken ct = default)
        => PageAsync(organizationId, customerId, skip, take, fulfilments, search, sortBy, sortDescending, ct);

    // Página de ventas para una vista (administración o ficha de cliente):
    // ordenamiento por columna y búsqueda por número (sequence) o texto en notas.
    // Los ítems y pagos se cargan solo de la página.
    async Task<PagedResult<Sale>> PageAsync(Guid organizationId, Guid? customerId, int skip, int take,
        IReadOnlyList<SaleFulfilment>? fulfilments, string? search, string? sortBy, bool sortDescending,
        CancellationToken ct)
    {
        // The organization filter comes first; every optional filter below narrows this query
        // further.
        IQueryable<Sale> q = _db.Set<Sale>().AsNoTracking().Where(s => s.OrganizationId == organizationId);
        if (customerId is { } cid) q = q.Where(s => s.CustomerId == cid);
        // A null or empty list means every fulfilment state; otherwise Contains becomes an IN over
        // the given states.
        if (fulfilments != null && fulfilments.Count > 0)
            q = q.Where(s => fulfilments.Contains(s.Fulfilment));

        if (!string.IsNullOrWhiteSpace(search))
        {
            string term = search.Trim();
            // A numeric term matches the sale number or a note substring; for example "42" finds
            // sale 42 and any note containing "42", while "abc" searches notes only. Both sides
            // are lowercased, so the note match ignores case.
            q = int.TryParse(term, out int n)
                ? q.Where(s => s.Sequence == n || (s.Notes != null && EF.Functions.Like(s.Notes.ToLower(), $"%{term}%".ToLowerInvariant())))
                : q.Where(s => s.Notes != null && EF.Functions.Like(s.Notes.ToLower(), $"%{term}%".ToLowerInvariant()));
        }

        // sortBy is matched exactly, so "Total" or null falls to the due-date order. Sorting by
        // HasValue descending puts sales with a due date first in both directions; only the order
        // among the dates flips.
        q = (sortBy, sortDescending) switch
        {
            ("createdAt", false) => q.OrderBy(s => s.CreatedAt),
            ("createdAt", true) => q.OrderByDescending(s => s.CreatedAt),
            ("total", false) => q.OrderBy(s => s.Total),
            ("total", true) => q.OrderByDescending(s => s.Total),
            (_, true) => q.OrderByDescending(s => s.DueDate.HasValue).ThenByDescending(s => s.DueDate),
            _ => q.OrderByDescending(s => s.DueDate.HasValue).ThenBy(s => s.DueDate),
        };

        // The count runs before Skip/Take, so total counts every match and not just the page.
        int total = await q.CountAsync(ct);
        // The Includes come after Skip/Take, so items and payments load only for the rows on this
        // page.
        var items = await q.Skip(skip).Take(take).Include(s => s.Items).Include(s => s.Payments).ToListAsync(ct);
        return new PagedResult<Sale>(items, total, skip, take);
    }

    public async Task<IReadOnlyList<Sale>> GetOpenAsync(Guid organizationId, CancellationToken ct = default)
    {
        // Una Sale está abierta mientras no está entregada ni anulada.
        return await _db.Set<Sale>().AsNoTracking()
            .Where(s => s.OrganizationId == organizationId
                        && s.Fulfilment != SaleFulfilment.Delivered
                        && s.Fulfilment != SaleFulfilment.Cancelled)
            .Include(s => s.Items).Include(s => s.Payments)
            .OrderBy(s => s.DueDate.HasValue ? 0 : 1).ThenBy(s => s.DueDate)
            .ToListAsync(ct);
    }

    public async Task<IReadOnlyList<SalePayment>> GetPaymentsByShiftAsync(Guid organizationId, Guid shiftId, CancellationToken ct = default)
    {
        // Identity resolution makes payments of the same sale share one Sale instance. That sale's
        // Payments holds all of its payments, including ones from other shifts.
        return await _db.Set<SalePayment>().AsNoTrackingWithIdentityResolution().Where(p => p.OrganizationId == organizationId && p.ShiftId == shiftId).Include(p => p.Sale).ThenInclude(s => s.Payments).OrderBy(p => p.CreatedAt).ToListAsync(ct);
    }

    public async Task<IReadOnlyList<SalePayment>> GetPaymentsByDateRangeAsync(Guid organizationId, DateTime fromDate, DateTime toDate, CancellationToken ct = default)
    {
        // Both ends are inclusive and compared against the payment's CreatedAt; results run oldest
        // first.
        return await _db.Set<SalePayment>().AsNoTrackingWithIdentityResolution().Where(p => p.OrganizationId == organizationId && p.CreatedAt >= fromDate && p.CreatedAt <= toDate).Include(p => p.Sale).ThenInclude(s => s.Payments).OrderBy(p => p.CreatedAt).ToListAsync(ct);
    }

    // Búsqueda de ventas anteriores: cualquier estado, basta 1 campo dado.
    public async Task<IReadOnlyList<Sale>> SearchAsync(Guid organizationId, SaleSearchQuery query, int take, CancellationToken ct = default)
    {
        int? sequence = query.Sequence;
        string? shortKey = string.IsNullOrWhiteSpace(query.ShortKey) ? null : query.ShortKey.Trim();
        decimal? amount = query.Amount;
        // The reference is lowercased once here, because the LIKE below compares it with
        // lowercased columns.
        string? reference = string.IsNullOrWhiteSpace(query.Reference) ? null : query.Reference.Trim().ToLowerInvariant();
        // With no criterion there is nothing to OR together, so it returns empty without querying.
        if (sequence is null && shortKey is null && amount is null && reference is null)
            return Array.Empty<Sale>();

        IQueryable<Sale> q = _db.Set<Sale>().AsNoTracking().Where(s => s.OrganizationId == organizationId);
        if (query.OnlyCreatedBy is { } own)
            q = q.Where(s => s.CreatedByUserId == own);

        // OR encadenado: basta con que coincida alguno de los datos.
        q = q.Where(s =>
            (sequence != null && s.Sequence == sequence)
            || (shortKey != null && s.Sequence == 0 && s.IdempotencyKey != null && s.IdempotencyKey.StartsWith(shortKey))
            || (amount != null && s.Total == amount)
            || (reference != null && s.Payments.Any(p =>
                (p.Reference != null && EF.Functions.Like(p.Reference.ToLower(), $"%{reference}%"))
                || (p.QrReference != null && EF.Functions.Like(p.QrReference.ToLower(), $"%{reference}%"))))
        );

        // Newest first, capped at take; items and payments are not loaded.
        return await q.OrderByDescending(s => s.CreatedAt).Take(take).ToListAsync(ct);
    }

    public async Task<PagedResult<Sale>> GetByCustomerAsync(Guid organizationId, Guid customerId, int skip, int take, CancellationToken ct = default)
    {
        // The order is fixed before counting and paging, so skip and take walk a stable
        // newest-first list.
        var q = _db.Set<Sale>().AsNoTracking().Where(s => s.OrganizationId == organizationId && s.CustomerId == customerId).OrderByDescending(s => s.CreatedAt);
        int total = await q.CountAsync(ct);
        var items = await q.Skip(skip).Take(take).Include(s => s.Items).Include(s => s.Payments).ToListAsync(ct);
        return new PagedResult<Sale>(items, total, skip, take);
    }

    public async Task<IReadOnlyList<Sale>> GetDeliveredInRangeAsync(Guid organizationId, DateTime fromDate, DateTime toDate, CancellationToken ct = default)
    {
        // Both bounds are inclusive on DeliveredAt, and the Delivered state is required as well.
        return await _db.Set<Sale>().AsNoTracking().Where(s => s.OrganizationId == organizationId && s.Fulfilment == SaleFulfilment.Delivered && s.DeliveredAt >= fromDate && s.DeliveredAt <= toDate).Include(s => s.Items).Include(s => s.Payments).OrderByDescending(s => s.DeliveredAt).ToListAsync(ct);
    }

    // Entregadas en el conjunto dado de cajas.
    public async Task<IReadOnlyList<Sale>> GetDeliveredInShiftsAsync(
        Guid organizationId, IReadOnlyCollection<Guid> shiftIds, CancellationToken ct = default)
    {
        // DeliveredInShiftId is checked for null before .Value. The result has no defined order,
        // and an empty shiftIds returns nothing.
        return await _db.Set<Sale>().AsNoTracking()
            .Where(s => s.OrganizationId == organizationId && s.Fulfilment == SaleFulfilment.Delivered
                        && s.DeliveredInShiftId != null && shiftIds.Contains(s.DeliveredInShiftId.Value))
            .Include(s => s.Items).Include(s => s.Payments)
            .ToListAsync(ct);
    }

    // Pagos de N cajas, con su Sale y los pagos de ésta cargados.
    public async Task<IReadOnlyList<SalePayment>> GetPaymentsByShiftsAsync(
        Guid organizationId, IReadOnlyCollection<Guid> shiftIds, CancellationToken ct = default)
    {
        // Same identity resolution as the single-shift version, but the result has no ordering.
        return await _db.Set<SalePayment>().AsNoTrackingWithIdentityResolution()
            .Where(p => p.OrganizationId == organizationId && shiftIds.Contains(p.ShiftId))
            .Include(p => p.Sale).ThenInclude(s => s.Payments)
            .ToListAsync(ct);
    }

    public async Task<IReadOnlyList<Sale>> GetByDateRangeAsync(Guid organizationId, DateTime fromDate, DateTime toDate, CancellationToken ct = default)
    {
        // Both bounds are inclusive on CreatedAt, newest first.
        return await _db.Set<Sale>().AsNoTracking().Where(s => s.OrganizationId == organizationId && s.CreatedAt >= fromDate && s.CreatedAt <= toDate).Include(s => s.Items).Include(s => s.Payments).OrderByDescending(s => s.CreatedAt).ToListAsync(ct);
    }

    public async Task<IReadOnlyList<Guid>> GetSoldProductIdsAsync(Guid organizationId, CancellationToken ct = default)
    {
        // Lines with no product are skipped; Distinct runs in SQL, so each product id appears
        // once.
        return await _db.Set<Sale>().AsNoTracking().Where(s => s.OrganizationId == organizationId).SelectMany(s => s.Items).Where(i => i.ProductId != null).Select(i => i.ProductId!.Value).Distinct().ToListAsync(ct);
    }

    // Ventas con al menos un pago QR/transferencia sin confirmar (para reconciliación);
    // el estado de pago se filtra en memoria.
    public async Task<IReadOnlyList<Sale>> GetPendingPaymentAsync(Guid organizationId, CancellationToken ct = default)
    {
        // SQL narrows the list to sales that have an unconfirmed QR or transfer payment.
        var all = await _db.Set<Sale>().AsNoTracking()
            .Where(s => s.OrganizationId == organizationId
                        && s.Payments.Any(p => p.ConfirmedAt == null
                                               && (p.Method == PaymentMethod.Online || p.Method == PaymentMethod.Transfer)))
            .Include(s => s.Items).Include(s => s.Payments)
            .OrderByDescending(s => s.CreatedAt)
            .ToListAsync(ct);

        // PaymentState is evaluated on the loaded objects rather than in the query; only sales in
        // PendingConfirmation are kept.
        return all.Where(s => s.PaymentState == PaymentState.PendingConfirmation).ToList();
    }

    // Siguiente número de venta del dispositivo, incluyendo las ventas con borrado lógico.
    public async Task<int> GetNextSequenceAsync(Guid organizationId, Guid deviceId, CancellationToken ct = default)
    {
        // The named SoftDelete filter is lifted so soft-deleted sales still hold their numbers and
        // those numbers are not handed out again.
        int? max = await _db.Set<Sale>().IgnoreQueryFilters(["SoftDelete"])
            .Where(s => s.OrganizationId == organizationId && s.DeviceId == deviceId)
            .MaxAsync(s => (int?)s.Sequence, ct);
        // Casting to int? makes an empty set give null, so the first sale of a device gets 1; a
        // maximum of 17 gives 18.
        return max.GetValueOrDefault() + 1;
    }

    // Ventas entregadas bajo el filtro por producto, tasa y venta al costo; con costo, los lotes
    // que cada venta consumió (o el costo de ficha a la fecha de entrega). Un grupo sin costo
    // conocido va como lote a costo 0, que deja el producto sin costo.
    public async Task<ProductSalesData> GetProductSalesAsync(ProductSalesFilter filter, bool withCost,
        CancellationToken ct = default, ISheetUnitCosts? sheetCosts = null)
    {
        IQueryable<SaleItem> items = _db.Set<SaleItem>().AsNoTracking().Where(i => i.ProductId != null);
        if (filter.CategoryId is { } categoryId)
            items = items.Where(i => _db.Set<Product>().Any(p => p.Id == i.ProductId && p.CategoryId == categoryId));
        var lines = await items
            .Join(DeliveredUnder(filter), i => i.SaleId, s => s.Id,
                (i, s) => new { i.ProductId, i.SaleId, Quantity = i.Quantity * i.UnitsPerItem, i.Subtotal, Rate = s.AppliedExchangeRate, s.AtCost, s.DeliveredAt })
            .ToListAsync(ct);
        var sales = lines.GroupBy(x => (x.ProductId, x.Rate, x.AtCost))
            .Select(g => new ProductSalesRaw(g.Key.ProductId, g.Key.Rate, g.Sum(x => x.Quantity), g.Sum(x => x.Subtotal),
                g.Select(x => x.SaleId).Distinct().Count(), g.Key.AtCost))
            .ToList();
        if (!withCost) return new ProductSalesData(sales, []);

        var saleIds = lines.Select(x => x.SaleId).Distinct().ToList();
        var movements = (await _db.Set<LotMovement>().AsNoTracking().Include(m => m.Lot)
                .Where(m => m.Type == LotMovementType.Sale && m.ReferenceId != null && saleIds.Contains(m.ReferenceId.Value))
                .ToListAsync(ct))
            .ToLookup(m => (m.ReferenceId!.Value, m.Lot.ProductId));
        var costs = new List<ProductCostRaw>();
        foreach (var g in lines.GroupBy(x => (x.SaleId, ProductId: x.ProductId!.Value, x.DeliveredAt)))
        {
            var units = g.Sum(x => x.Quantity);
            if (g.Key.DeliveredAt is { } at && sheetCosts?.UnitCostAt(g.Key.ProductId, at) is { } sheetCost && sheetCost > 0m)
                costs.Add(new ProductCostRaw(g.Key.ProductId, sheetCost, 1m, units));
            else if (movements[(g.Key.SaleId, g.Key.ProductId)].ToList() is { Count: > 0 } used)
                costs.AddRange(used.Select(m => new ProductCostRaw(g.Key.ProductId, m.Lot.FinalUnitCost, m.Lot.AppliedRate, -m.Quantity)));
            else
                costs.Add(new ProductCostRaw(g.Key.ProductId, 0m, 1m, units));
        }
        return new ProductSalesData(sales, costs);
    }

    // Tickets entregados de un producto bajo el filtro: una fila por venta, con la
    // cantidad en unidades y el importe (subtotal × tasa aplicada), las más recientes primero.
    public async Task<IReadOnlyList<ProductTicket>> GetProductTicketsAsync(ProductSalesFilter filter, Guid productId, int take, CancellationToken ct = default)
    {
        IQueryable<SaleItem> items = _db.Set<SaleItem>().AsNoTracking().Where(i => i.ProductId == productId);
        // Joining with this queryable keeps only lines whose sale passes the filter.
        IQueryable<Sale> delivered = DeliveredUnder(filter);

        // Units are Quantity × UnitsPerItem, grouped per sale because a sale can hold several
        // lines of the product. For example, lines of 2×6 and 1×6 give 18 units and the sum of
        // their subtotals. Rate and DeliveredAt are per sale, so including them in the key does
        // not split groups.
        var rows = await items
            .Join(delivered, i => i.SaleId, s => s.Id,
                (i, s) => new { i.SaleId, Quantity = i.Quantity * i.UnitsPerItem, i.Subtotal, Rate = s.AppliedExchangeRate, s.DeliveredAt })
            .GroupBy(x => new { x.SaleId, x.Rate, x.DeliveredAt })
            .Select(g => new { g.Key.SaleId, g.Key.Rate, g.Key.DeliveredAt, Quantity = g.Sum(x => x.Quantity), Subtotal = g.Sum(x => x.Subtotal) })
            .OrderByDescending(x => x.DeliveredAt)
            .Take(take)
            .ToListAsync(ct);

        List<Guid> ids = rows.Select(x => x.SaleId).ToList();
        // A second query loads the sale rows for the ticket ids, without items or payments.
        List<Sale> sales = await _db.Set<Sale>().AsNoTracking().Where(s => ids.Contains(s.Id)).ToListAsync(ct);
        Dictionary<Guid, Sale> byId = sales.ToDictionary(s => s.Id);

        // Rows whose sale did not load are dropped, and the delivery-date order is kept. The
        // amount is subtotal × rate; for example, 100 at rate 7 gives 700.
        return [.. rows.Where(x => byId.ContainsKey(x.SaleId)).Select(x => new ProductTicket(byId[x.SaleId], x.Quantity, x.Subtotal * x.Rate))];
    }

    public async Task SaveAsync(Sale sale, CancellationToken ct = default)
    {
        // A detached sale is new. Add marks it and its reachable items and payments as Added,
        // while a sale already tracked from GetByIdAsync is saved as an update.
        if (_db.Entry(sale).State == EntityState.Detached)
        {
            _db.Set<Sale>().Add(sale);
        }
        try
        {
            // This commits every pending change in the context, not only this sale.
            await _db.SaveChangesAsync(ct);
        }
        catch (DbUpdateException ex) when (IsSaleNumberViolation(ex))
        {
            // Colisión de numeración: se desprende del tracker el agregado propio
            // (raíz, ítems y pagos) junto con los ChangeLog pendientes, para que el
            // reintento del llamador sea una inserción limpia.
            HashSet<object> ours = new HashSet<object>(ReferenceEqualityComparer.Instance) { sale };
            // Items and payments are collected by reference, so any Equals override on the
            // entities cannot merge distinct objects.
            foreach (SaleItem item in sale.Items)
            {
                ours.Add(item);
            }
            foreach (SalePayment payment in sale.Payments)
            {
                ours.Add(payment);
            }
            // Only Added entries are detached, so changes to an already tracked sale stay pending.
            // Every Added ChangeLog is detached, not just this sale's. ToList snapshots the
            // entries before their states change.
            foreach (EntityEntry e in _db.ChangeTracker.Entries().Where(
                e => e.State == EntityState.Added
                     && (ours.Contains(e.Entity) || e.Entity is Valdarex.Sync.ChangeLog)).ToList())
            {
                e.State = EntityState.Detached;
            }
            // The original exception is kept as the inner exception. Any other DbUpdateException
            // propagates unchanged, with the tracker left as it is.
            throw new SaleNumberCollisionException(ex);
        }
    }

    // Violación del índice único de Sale.Sequence (distinguida de cualquier otra
    // violación UNIQUE).
    static bool IsSaleNumberViolation(DbUpdateException ex)
    {
        // The match is by table name and column name, so renaming either one must be mirrored
        // here.
        return UniqueViolation.On(ex, "sales", "Sequence");
    }

    // Ventas entregadas bajo el filtro: rango de entrega inclusivo, y caja, cajero y lugar
    // (el de la caja de la caja entregadora) cuando se dan. La categoría es de las líneas,
    // no de la venta: la filtra quien une las líneas.
    private IQueryable<Sale> DeliveredUnder(ProductSalesFilter filter)
    {
        var q = _db.Set<Sale>().AsNoTracking()
            .Where(s => s.OrganizationId == filter.OrganizationId && s.Fulfilment == SaleFulfilment.Delivered
                        && s.DeliveredAt >= filter.FromUtc && s.DeliveredAt <= filter.ToUtc);
        if (filter.ShiftId is { } shiftId) q = q.Where(s => s.DeliveredInShiftId == shiftId);
        if (filter.CashierId is { } cashierId) q = q.Where(s => s.CreatedByUserId == cashierId);
        if (filter.LocationId is { } locationId)
            q = q.Where(s => _db.Set<Shift>().Any(sh => sh.Id == s.DeliveredInShiftId
                && _db.Set<CashRegister>().Any(r => r.Id == sh.CashRegisterId && r.LocationId == locationId)));
        return q;
    }
}
