/*
 * Records sales, moves them through fulfilment states and keeps lot-level stock movements in step
 * with them. A sale created as delivered, or delivered later through DeliverAsync, takes stock out
 * of lots at the location resolved from its shift's cash register. Cancelling a delivered sale
 * writes cancellation movements that put the stock back. Stock per lot is the sum of signed
 * movement quantities, and each new movement stores the stock it leaves. ChangeStatusAsync refuses
 * Delivered and Cancelled, so those states are reached only through DeliverAsync and CancelAsync.
 */
using Valdarex.POS.Abstractions;
using Valdarex.POS.Entities;
using Valdarex.POS.Enums;
using Valdarex.Inventory.Abstractions;
using Valdarex.Inventory;
using Valdarex.Inventory.Entities;
using Valdarex.Inventory.Enums;
using Valdarex.Sync;

namespace Valdarex.POS;

public class SaleService : ISaleService
{
    private ISaleRepository _sales;
    private IShiftRepository _shifts;
    private ILotRepository _lots;
    private ILotMovementRepository _movements;
    private ICancellationRepository _cancellations;
    private IDeviceContext _device;
    /// <summary>
    /// Optional: when it is null, every sale resolves to the organization's default location.
    /// </summary>
    private ICashRegisterRepository? _registers;
    /// <summary>
    /// Optional: when it is null, the resolved location is not bound as a selling place.
    /// </summary>
    private ILocationRepository? _places;

    public SaleService(ISaleRepository sales, IShiftRepository shifts, ILotRepository lots, ILotMovementRepository movements, ICancellationRepository cancellations, IDeviceContext device, ICashRegisterRepository? registers = null, ILocationRepository? places = null)
    {
        _sales = sales;
        _shifts = shifts;
        _lots = lots;
        _movements = movements;
        _cancellations = cancellations;
        _device = device;
        _registers = registers;
        _places = places;
    }

    /// <summary>
    /// Delivered and Cancelled have no exits. Pending may jump straight to Delivered. Ready can
    /// step back to InProgress but not to Pending. No state lists itself, so callers handle a
    /// same-state request before checking.
    /// </summary>
    private static readonly Dictionary<SaleFulfilment, SaleFulfilment[]> Transitions = new()
    {
        [SaleFulfilment.Pending]    = [SaleFulfilment.InProgress, SaleFulfilment.Ready, SaleFulfilment.Delivered, SaleFulfilment.Cancelled],
        [SaleFulfilment.InProgress] = [SaleFulfilment.Pending, SaleFulfilment.Ready, SaleFulfilment.Delivered, SaleFulfilment.Cancelled],
        [SaleFulfilment.Ready]      = [SaleFulfilment.InProgress, SaleFulfilment.Delivered, SaleFulfilment.Cancelled],
        [SaleFulfilment.Delivered]  = [],
        [SaleFulfilment.Cancelled]  = []
    };

    /// <summary>
    /// Returns false for a source state with no entry, and for same-state moves such as Pending to
    /// Pending.
    /// </summary>
    public static bool CanTransition(SaleFulfilment from, SaleFulfilment to) =>
        Transitions.TryGetValue(from, out var targets) && targets.Contains(to);

    /// <summary>
    /// Returns the shared array from the table, exposed only through the read-only list type.
    /// </summary>
    public static IReadOnlyList<SaleFulfilment> NextStates(SaleFulfilment from) =>
        Transitions.TryGetValue(from, out var targets) ? targets : [];

    private const int MaxNumberingAttempts = 5;

    /// <summary>
    /// Only a sequence drawn here is replaced on collision; a collision on a caller-supplied number
    /// propagates at once. With a limit of 5, collisions on attempts 1 to 4 draw a fresh sequence
    /// and retry. The filter is false on the fifth collision, so that exception propagates.
    /// </summary>
    private async Task SaveNumberedAsync(Sale sale, bool numberedHere, CancellationToken ct)
    {
        var attempt = 1;
        while (true)
        {
            try
            {
                await _sales.SaveAsync(sale, ct);
                return;
            }
            catch (SaleNumberCollisionException) when (numberedHere && attempt < MaxNumberingAttempts)
            {
                sale.Sequence = await _sales.GetNextSequenceAsync(sale.OrganizationId, sale.DeviceId, ct);
                attempt++;
            }
        }
    }

    public async Task<Sale> CreateAsync(Sale sale, CancellationToken ct = default)
    {
        // All payments are checked before anything is numbered or saved.
        if (sale.Payments.Any(p => p.ShiftId == Guid.Empty))
            throw new InvalidOperationException("A payment has to say which shift received it.");

        // The device context's id wins when it has one; otherwise the sale keeps the id it came
        // with.
        sale.DeviceId = _device.DeviceId ?? sale.DeviceId;

        // A sale handed over at the counter is delivered where and when it is registered, as
        // DeliverAsync records it for an order.
        if (sale.Fulfilment == SaleFulfilment.Delivered)
        {
            sale.DeliveredAt ??= sale.CreatedAt;
            sale.DeliveredInShiftId ??= sale.RegisteredInShiftId;
        }

        // A sequence of zero marks an unnumbered sale.
        var numberedHere = sale.Sequence == 0;
        if (numberedHere)
            sale.Sequence = await _sales.GetNextSequenceAsync(sale.OrganizationId, sale.DeviceId, ct);

        await SaveNumberedAsync(sale, numberedHere, ct);

        // A sale delivered at once takes its stock now; an order takes it on delivery.
        if (sale.Fulfilment == SaleFulfilment.Delivered)
        {
            // Stock moves only after the sale has been saved. Items without a product take no
            // stock, and each remaining line is taken separately using its StockQuantity.
            var locationId = await ResolveSellingLocationAsync(sale, ct);
            foreach (var item in sale.Items.Where(i => i.ProductId.HasValue))
            {
                await TakeStockOutAsync(sale.OrganizationId, item.ProductId!.Value, item.StockQuantity, LotMovementType.Sale, sale.Id, nameof(Sale), sale.CreatedByUserId, locationId, ct);
            }
        }

        return sale;
    }

    public async Task<Sale> ChangeStatusAsync(Guid saleId, SaleFulfilment newStatus, CancellationToken ct = default)
    {
        var sale = await _sales.GetByIdAsync(saleId, ct) ?? throw new InvalidOperationException($"Sale {saleId} not found.");

        // This check comes before the same-state check, so asking for Delivered on an already
        // delivered sale still throws.
        if (newStatus == SaleFulfilment.Delivered)
            throw new InvalidOperationException("Delivering a sale goes through the delivery path, which moves the stock.");
        if (newStatus == SaleFulfilment.Cancelled)
            throw new InvalidOperationException("Cancelling a sale goes through CancelAsync, which records who and why.");

        // A same-state request returns without saving or touching UpdatedAt.
        if (sale.Fulfilment == newStatus) return sale;
        if (!CanTransition(sale.Fulfilment, newStatus))
            throw new InvalidOperationException($"A sale cannot go from {sale.Fulfilment} to {newStatus}.");

        sale.Fulfilment = newStatus;
        sale.UpdatedAt = DateTime.UtcNow;
        await _sales.SaveAsync(sale, ct);
        return sale;
    }

    public async Task<Sale> DeliverAsync(Guid saleId, Guid? deliveredInShiftId, CancellationToken ct = default, Guid? deliveredByUserId = null)
    {
        var sale = await _sales.GetByIdAsync(saleId, ct) ?? throw new InvalidOperationException($"Sale {saleId} not found.");

        // Repeat deliveries return early, so stock is never taken twice.
        if (sale.Fulfilment == SaleFulfilment.Delivered) return sale;
        if (!CanTransition(sale.Fulfilment, SaleFulfilment.Delivered))
            throw new InvalidOperationException($"A sale cannot be delivered from {sale.Fulfilment}.");

        // Only a positive balance blocks delivery; zero or negative passes.
        if (sale.Balance > 0)
            throw new InvalidOperationException($"Sale {saleId} still owes {sale.Balance}. Take the balance before handing the job over.");

        sale.Fulfilment = SaleFulfilment.Delivered;
        sale.DeliveredAt = DateTime.UtcNow;
        sale.DeliveredInShiftId = deliveredInShiftId;
        sale.UpdatedAt = sale.DeliveredAt.Value;
        await _sales.SaveAsync(sale, ct);

        // Falls back to the sale's creator when no user is given or the given id is empty.
        var actorId = deliveredByUserId is Guid d && d != Guid.Empty ? d : sale.CreatedByUserId;

        // DeliveredInShiftId has just been set, so the delivering shift's register decides the
        // location before the registering shift does.
        var locationId = await ResolveSellingLocationAsync(sale, ct);

        foreach (var item in sale.Items.Where(i => i.ProductId.HasValue))
        {
            await TakeStockOutAsync(sale.OrganizationId, item.ProductId!.Value, item.StockQuantity, LotMovementType.Sale, sale.Id, nameof(Sale), actorId, locationId, ct);
        }

        return sale;
    }

    public async Task AddPaymentAsync(Guid saleId, SalePayment payment, CancellationToken ct = default)
    {
        var sale = await _sales.GetByIdAsync(saleId, ct) ?? throw new InvalidOperationException($"Sale {saleId} not found.");
        // Cancelled sales refuse payments; delivered ones still accept them.
        if (sale.Fulfilment == SaleFulfilment.Cancelled) throw new InvalidOperationException("This sale was cancelled.");
        if (payment.ShiftId == Guid.Empty) throw new InvalidOperationException("A payment has to say which shift received it.");
        if (payment.Amount <= 0) throw new InvalidOperationException("A payment has to be for something.");

        sale.Payments.Add(payment);
        sale.UpdatedAt = DateTime.UtcNow;
        await _sales.SaveAsync(sale, ct);
    }

    public async Task ConfirmPaymentAsync(Guid saleId, Guid paymentId, string? reference = null, CancellationToken ct = default)
    {
        var sale = await _sales.GetByIdAsync(saleId, ct) ?? throw new InvalidOperationException($"Sale {saleId} not found.");
        var payment = sale.Payments.FirstOrDefault(p => p.Id == paymentId)
            ?? throw new InvalidOperationException($"Payment {paymentId} not found.");

        // Confirming twice is a no-op, and the reference of a confirmed payment is not changed.
        if (payment.ConfirmedAt.HasValue) return;

        // A blank reference leaves any existing one in place.
        if (!string.IsNullOrWhiteSpace(reference)) payment.Reference = reference.Trim();
        payment.ConfirmedAt = DateTime.UtcNow;

        sale.UpdatedAt = DateTime.UtcNow;
        await _sales.SaveAsync(sale, ct);
    }

    public async Task<Cancellation> CancelAsync(Guid saleId, Guid userId, string reason, CancellationToken ct = default)
    {
        // The handle for this sale id is held until the method returns. It covers the read, the
        // status change and all stock returns.
        using var _ = await KeyedGate.EnterAsync(saleId, ct);

        var sale = await _sales.GetByIdAsync(saleId, ct) ?? throw new InvalidOperationException($"Sale {saleId} not found.");

        if (sale.Fulfilment == SaleFulfilment.Cancelled)
            throw new InvalidOperationException("Sale is already cancelled.");

        // Captured before the status is overwritten; only delivered sales had stock taken out, so
        // only they get it back.
        var wasDelivered = sale.Fulfilment == SaleFulfilment.Delivered;

        // cancellation.Id serves as the reference of the return movements, and the cancellation
        // itself is saved last.
        var cancellation = new Cancellation { SaleId = saleId, UserId = userId, Reason = reason };
        sale.Fulfilment = SaleFulfilment.Cancelled;
        sale.UpdatedAt = DateTime.UtcNow;
        await _sales.SaveAsync(sale, ct);

        if (wasDelivered)
        {
            // Lines of the same product are merged. The summed quantity is used only when no sale
            // movements exist for that product.
            foreach (var group in sale.Items.Where(i => i.ProductId.HasValue).GroupBy(i => i.ProductId!.Value))
            {
                await PutStockBackAsync(sale, group.Key, group.Sum(i => i.StockQuantity), cancellation.Id, userId, ct);
            }
        }

        await _cancellations.SaveAsync(cancellation, ct);

        return cancellation;
    }

    /// <summary>
    /// Follows the delivering shift, else the registering shift, to its cash register's location.
    /// Any missing link, or an empty location id, yields the organization's default location.
    /// </summary>
    private async Task<Guid> ResolveLocationAsync(Sale sale, CancellationToken ct)
    {
        var fallback = DefaultLocation.IdFor(sale.OrganizationId);
        if (_registers is null) return fallback;

        var shiftId = sale.DeliveredInShiftId ?? sale.RegisteredInShiftId;
        if (shiftId is not Guid id)
            return fallback;

        var shift = await _shifts.GetByIdAsync(id, ct);
        if (shift is null)
            return fallback;

        var register = await _registers.GetByIdAsync(shift.CashRegisterId, ct);
        return register?.LocationId is Guid place && place != Guid.Empty ? place : fallback;
    }

    /// <summary>
    /// Only stock-taking binds the location as selling; PutStockBackAsync calls
    /// ResolveLocationAsync directly.
    /// </summary>
    private async Task<Guid> ResolveSellingLocationAsync(Sale sale, CancellationToken ct)
    {
        var locationId = await ResolveLocationAsync(sale, ct);
        if (_places is not null)
            await RegisterBinding.EnsureSellsAsync(_places, locationId, ct);

        return locationId;
    }

    /// <summary>
    /// Movements with an empty location count as the default location, so they match the fallback
    /// that ResolveLocationAsync returns.
    /// </summary>
    private static Guid LocationOf(LotMovement m, Guid organizationId) =>
        m.LocationId == Guid.Empty ? DefaultLocation.IdFor(organizationId) : m.LocationId;

    /// <summary>
    /// A product with no lots records nothing.
    /// </summary>
    private async Task TakeStockOutAsync(Guid organizationId, Guid productId, decimal quantity, LotMovementType type, Guid referenceId, string referenceType, Guid userId, Guid locationId, CancellationToken ct)
    {
        var productLots = await _lots.GetByProductAsync(organizationId, productId, ct);
        if (productLots.Count == 0) return;

        var productMovements = await _movements.GetByProductAsync(organizationId, productId, ct);

        // Stock per lot counts only movements at this location.
        var stockByLot = StockByLot(productMovements.Where(m => LocationOf(m, organizationId) == locationId));

        var lotsWithAnyMovement = productMovements.Select(m => m.LotId).ToHashSet();

        // Candidates are lots with movements here, plus lots with no movements anywhere, which get
        // 0. For example, lot A with +10 here, lot B with +5 only elsewhere and an untouched lot C
        // give A(10) and C(0); B is left out.
        var stocks = productLots
            .Where(l => stockByLot.ContainsKey(l.Id) || !lotsWithAnyMovement.Contains(l.Id))
            .Select(l => new LotStock(l.Id, l.CreatedAt, stockByLot.GetValueOrDefault(l.Id)))
            .ToList();

        // When no lot qualifies, every lot is offered at zero stock so the sale is still recorded.
        if (stocks.Count == 0)
            stocks = productLots.Select(l => new LotStock(l.Id, l.CreatedAt, 0)).ToList();

        var takings = LotAllocation.Allocate(stocks, quantity);

        foreach (var (lotId, take) in takings)
        {
            // The running dictionary is updated after each movement, so a lot taken from twice
            // chains its ResultingStock.
            var before = stockByLot.GetValueOrDefault(lotId);

            // Example: before 10 and take 3 give a movement of -3 with ResultingStock 7.
            await _movements.AddAsync(new LotMovement
            {
                LotId = lotId,
                LocationId = locationId,
                Type = type,
                Quantity = -take,
                ReferenceId = referenceId,
                ReferenceType = referenceType,
                UserId = userId,
                ResultingStock = before - take
            }, ct);

            stockByLot[lotId] = before - take;
        }
    }

    /// <summary>
    /// Reverses this sale's own movements for the product, each into the same lot and location with
    /// the quantity negated. These cover every line of the product, so each one is reversed exactly
    /// once.
    /// </summary>
    private async Task PutStockBackAsync(Sale sale, Guid productId, decimal lineQuantity, Guid cancellationId, Guid userId, CancellationToken ct)
    {
        var productLots = await _lots.GetByProductAsync(sale.OrganizationId, productId, ct);
        if (productLots.Count == 0) return;

        var productMovements = await _movements.GetByProductAsync(sale.OrganizationId, productId, ct);

        var saleMovements = productMovements
            .Where(m => m.Type == LotMovementType.Sale && m.ReferenceId == sale.Id)
            .ToList();

        var returns = new List<(Guid LotId, Guid LocationId, decimal Quantity)>();
        if (saleMovements.Count > 0)
        {
            returns.AddRange(saleMovements.Select(m => (m.LotId, LocationOf(m, sale.OrganizationId), -m.Quantity)));
        }
        else
        {
            // Without sale movements, for example when the product had no lots at delivery, the
            // whole quantity goes to the newest lot by CreatedAt, ties broken by Id.
            var lastLot = productLots.OrderBy(l => l.CreatedAt).ThenBy(l => l.Id).Last();
            var locationId = await ResolveLocationAsync(sale, ct);

            returns.Add((lastLot.Id, locationId, lineQuantity));
        }

        // The running stock is kept per lot and location across all movement types, matching where
        // each return lands.
        var stockByLotAndLocation = productMovements
            .GroupBy(m => (m.LotId, LocationOf(m, sale.OrganizationId)))
            .ToDictionary(g => g.Key, g => g.Sum(m => m.Quantity));

        foreach (var (lotId, locationId, quantity) in returns)
        {
            var before = stockByLotAndLocation.GetValueOrDefault((lotId, locationId));

            await _movements.AddAsync(new LotMovement
            {
                LotId = lotId,
                LocationId = locationId,
                Type = LotMovementType.Cancellation,
                Quantity = quantity,
                ReferenceId = cancellationId,
                ReferenceType = nameof(Cancellation),
                UserId = userId,
                ResultingStock = before + quantity
            }, ct);

            stockByLotAndLocation[(lotId, locationId)] = before + quantity;
        }
    }

    /// <summary>
    /// Sums signed quantities per lot; a lot with no movements has no key.
    /// </summary>
    private static Dictionary<Guid, decimal> StockByLot(IEnumerable<LotMovement> productMovements) =>
        productMovements.GroupBy(m => m.LotId).ToDictionary(g => g.Key, g => g.Sum(m => m.Quantity));
}
