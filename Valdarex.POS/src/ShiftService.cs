/*
 * Opens and closes cash register shifts and reconciles the drawer on closing. OpenAsync holds
 * KeyedGate for the register, refuses a second open shift and stores the opening counts.
 * CloseAsync holds KeyedGate for the shift and gathers its cash payments whose sale is not
 * cancelled. It splits them into sales delivered in this shift and other order payments, gets the
 * expected drawer from ShiftCash.InDrawer, records the counted difference per currency and then
 * marks the shift closed.
 */
using Valdarex.Inventory.Entities;
using Valdarex.Inventory.Enums;
using Valdarex.POS.Abstractions;
using Valdarex.POS.Entities;
using Valdarex.POS.Enums;

namespace Valdarex.POS;

public class ShiftService : IShiftService
{
    private IShiftRepository shifts;
    private ISaleRepository sales;
    private IExpenseRepository expenses;

    public ShiftService(IShiftRepository shifts, ISaleRepository sales, IExpenseRepository expenses)
    {
        this.shifts = shifts;
        this.sales = sales;
        this.expenses = expenses;
    }

    public async Task<Shift> OpenAsync(Guid organizationId, Guid cashRegisterId, Guid userId, IEnumerable<ShiftCashCount> initialCounts, CancellationToken ct = default)
    {
        // Entre el chequeo y el guardado no puede colarse otra apertura de
        // la misma caja.
        using var _ = await Valdarex.Sync.KeyedGate.EnterAsync(cashRegisterId, ct);
        if (await shifts.GetOpenAsync(organizationId, cashRegisterId, ct) is not null)
            throw new InvalidOperationException("There is already an open shift for this cash register.");

        var shift = new Shift
        {
            OrganizationId = organizationId,
            CashRegisterId = cashRegisterId,
            UserId = userId,
            Status = ShiftStatus.Open,
            OpenedAt = DateTime.UtcNow
        };
        // Only CurrencyId, InitialAmount and Denominations are copied from each input count.
        // ShiftId is taken from the new shift's Id before saving.
        foreach (var count in initialCounts)
            shift.CashCounts.Add(new ShiftCashCount
            {
                ShiftId = shift.Id,
                CurrencyId = count.CurrencyId,
                InitialAmount = count.InitialAmount,
                Denominations = count.Denominations
            });

        await shifts.SaveAsync(shift, ct);
        return shift;
    }

    public async Task<Shift> CloseAsync(Guid shiftId, IEnumerable<ShiftCashCount> actualCounts, CancellationToken ct = default)
    {
        // Keyed by the shift, so two closes of the same shift run one after the other, and the
        // second then finds it Closed and throws.
        using var _ = await Valdarex.Sync.KeyedGate.EnterAsync(shiftId, ct);
        var shift = await shifts.GetByIdAsync(shiftId, ct) ?? throw new InvalidOperationException($"Shift {shiftId} not found.");
        if (shift.Status == ShiftStatus.Closed)
            throw new InvalidOperationException("Shift is already closed.");

        // Los pagos sin venta asociada también cuadran.
        var shiftPayments = await sales.GetPaymentsByShiftAsync(shift.OrganizationId, shiftId, ct);
        // For a payment with no sale, p.Sale?.Fulfilment is null, which is not Cancelled, so the
        // payment stays in the list.
        var cashPayments = shiftPayments.Where(p => p.Method == PaymentMethod.Cash
            && p.Sale?.Fulfilment != SaleFulfilment.Cancelled).ToList();
        // The two groupings split every kept cash payment exactly once. Sales delivered in this
        // shift go to TotalSales; payments for undelivered sales, for sales delivered in another
        // shift, or with no sale go to TotalOrderPayments.
        var totalSalesByCurrency = cashPayments
            .Where(p => p.Sale?.DeliveredInShiftId == shiftId)
            .GroupBy(p => p.CurrencyId)
            .ToDictionary(g => g.Key, g => g.Sum(p => SaleReporting.Kept(p)));
        var totalOrderPaymentsByCurrency = cashPayments
            .Where(p => p.Sale?.DeliveredInShiftId != shiftId)
            .GroupBy(p => p.CurrencyId)
            .ToDictionary(g => g.Key, g => g.Sum(p => SaleReporting.Kept(p)));

        var shiftExpenses = await expenses.GetByShiftAsync(shiftId, ct);
        // Receives only the cash payments already filtered for cancellation, which InDrawer
        // further passes through SaleReporting.Confirmed.
        var inDrawer = ShiftCash.InDrawer(shift, cashPayments, shiftExpenses);
        foreach (var actual in actualCounts)
        {
            var shiftCount = shift.CashCounts.FirstOrDefault(c => c.CurrencyId == actual.CurrencyId);
            // A counted currency with no opening count is skipped, and its count is dropped.
            if (shiftCount == null) continue;

            shiftCount.TotalSales = totalSalesByCurrency.GetValueOrDefault(actual.CurrencyId);
            shiftCount.TotalOrderPayments = totalOrderPaymentsByCurrency.GetValueOrDefault(actual.CurrencyId);
            shiftCount.ActualAmount = actual.ActualAmount;
            shiftCount.Denominations = actual.Denominations;
            // Example: opening 100, kept cash 250 and expenses 30 give an expected 320; counting
            // 310 gives a Difference of -10. Currencies missing from actualCounts keep a null
            // ActualAmount and Difference.
            shiftCount.Difference = actual.ActualAmount - inDrawer.GetValueOrDefault(actual.CurrencyId);
            shiftCount.UpdatedAt = DateTime.UtcNow;
        }

        // The shift closes even when actualCounts is empty.
        shift.Status = ShiftStatus.Closed;
        shift.ClosedAt = DateTime.UtcNow;
        await shifts.SaveAsync(shift, ct);
        return shift;
    }

    public Task<Shift?> GetCurrentAsync(Guid organizationId, Guid cashRegisterId, CancellationToken ct = default) =>
        shifts.GetOpenAsync(organizationId, cashRegisterId, ct);
}
