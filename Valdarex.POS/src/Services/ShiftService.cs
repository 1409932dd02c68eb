/*
 * Runs the shift lifecycle over repositories. OpenAsync holds a gate keyed by the register, checks
 * that no shift is open there, then builds and saves the new shift with copies of the opening
 * counts. CloseAsync holds a gate keyed by the shift and loads the payments, expenses and
 * withdrawals. It splits the cash payments into sales this shift delivered and other inflows, and
 * gets the expected cash per currency from ShiftCash.InDrawer. It then writes the totals and the
 * difference into each matching count, and saves the shift as closed. The two gates use different
 * keys, so opening and closing do not block each other.
 */
using Valdarex.POS.Abstractions;
using Valdarex.POS.Entities;
using Valdarex.POS.Enums;
using Valdarex.Sync;

namespace Valdarex.POS.Services;

/// <summary>
/// Shift management: opening, reading, counting and closing.
/// All persistence is delegated to repositories; this service only contains the rules.
/// </summary>
public class ShiftService : IShiftService
{
    private readonly IShiftRepository _shifts;
    private readonly ISaleRepository _sales;
    private readonly IExpenseRepository _expenses;
    private readonly ICashWithdrawalRepository _withdrawals;

    public ShiftService(
        IShiftRepository shifts,
        ISaleRepository sales,
        IExpenseRepository expenses,
        ICashWithdrawalRepository withdrawals)
    {
        _shifts = shifts;
        _sales = sales;
        _expenses = expenses;
        _withdrawals = withdrawals;
    }

    public async Task<Shift> OpenAsync(
        Guid organizationId,
        Guid cashRegisterId,
        Guid userId,
        IEnumerable<ShiftCashCount> initialCounts,
        CancellationToken ct = default)
    {
        // Serialized by the register: the read and the write inside this section see the state
        // agreed with the other machine that seats at the same counter.
        using var _ = await KeyedGate.EnterAsync(cashRegisterId, ct);

        // The check and the later save run under the same gate. Two opens on one register through
        // this method therefore cannot both find the register free.
        var existing = await _shifts.GetOpenAsync(organizationId, cashRegisterId, ct);
        if (existing is not null)
            throw new InvalidOperationException(
                "There is already an open shift for this cash register.");

        var shift = new Shift
        {
            OrganizationId = organizationId,
            CashRegisterId = cashRegisterId,
            UserId = userId,
            Status = ShiftStatus.Open,
            OpenedAt = DateTime.UtcNow
        };

        foreach (var count in initialCounts)
        {
            // Only these four fields are copied. Any other values on the caller's count objects
            // are ignored, and those objects are not attached to the shift.
            shift.CashCounts.Add(new ShiftCashCount
            {
                ShiftId = shift.Id,
                CurrencyId = count.CurrencyId,
                InitialAmount = count.InitialAmount,
                Denominations = count.Denominations
            });
        }

        // The shift is saved only after every count has been added, so the count list is already
        // complete when it is persisted.
        await _shifts.SaveAsync(shift, ct);
        return shift;
    }

    /// <summary>
    /// Closes the shift by registering the final count of each currency.
    /// The difference of each count is the counted amount minus what the drawer should hold.
    /// </summary>
    public async Task<Shift> CloseAsync(
        Guid shiftId,
        IEnumerable<ShiftCashCount> actualCounts,
        CancellationToken ct = default)
    {
        // A close and the delivery of a sale inside of it should not cross each other.
        using var _ = await KeyedGate.EnterAsync(shiftId, ct);

        var shift = await _shifts.GetByIdAsync(shiftId, ct)
            ?? throw new InvalidOperationException($"Shift {shiftId} not found.");

        // Only an already closed shift is rejected, and any other status is allowed to close.
        if (shift.Status == ShiftStatus.Closed)
            throw new InvalidOperationException("Shift is already closed.");

        // A payment with no loaded Sale passes the cancellation filter below, because null is not
        // equal to Cancelled. It then falls into the order-payments bucket, since its
        // DeliveredInShiftId is not this shift.
        var payments = await _sales.GetPaymentsByShiftAsync(shift.OrganizationId, shiftId, ct);

        // Only the cash moves between hands: the others pass by the bank. And only the
        // CONFIRMED ones, like all the reports. The ones cancelled with the shift still
        // open are not altered: they disappear when being listed.
        var cashPayments = payments
            .Where(p => p.Method == PaymentMethod.Cash
                        && p.Sale?.Fulfilment != SaleFulfilment.Cancelled)
            .ToList();

        // Only the operative hours enter: the sale is assigned to the shift that served it, not
        // to the one that is going to deliver it (Valdarex BR 2.6 / 2.8.43).
        var totalSalesByCurrency = cashPayments
            .Where(p => p.Sale?.DeliveredInShiftId == shiftId)
            .GroupBy(p => p.CurrencyId)
            .ToDictionary(g => g.Key, g => g.Sum(p => SaleReporting.Kept(p)));

        // The Clubs' pre-orders: an inflow OUTSIDE of the sales, that does not alter the drawer
        // (nor the profit), but the reconciliation of the shift and the daily closing.
        var totalOrderPaymentsByCurrency = cashPayments
            .Where(p => p.Sale?.DeliveredInShiftId != shiftId)
            .GroupBy(p => p.CurrencyId)
            .ToDictionary(g => g.Key, g => g.Sum(p => SaleReporting.Kept(p)));

        // Expenses and cash withdrawals from the whole shift; the payment ones are
        // indifferent and do not pass by the drawer.
        var expenses = await _expenses.GetByShiftAsync(shiftId, ct);

        // Both the sales and the other cash inflows go into the expected amount. For example: 500
        // opening + 200 kept from sales + 50 order payments − 30 expenses = 720 expected, so a
        // count of 700 gives a Difference of −20.
        var drawerByCurrency = ShiftCash.InDrawer(shift, cashPayments, expenses,
            await _withdrawals.GetByShiftAsync(shiftId, ct));

        // The final counts.
        foreach (var actual in actualCounts)
        {
            // A counted currency that the shift did not open with is ignored. An opened currency
            // that is missing from actualCounts keeps its earlier values.
            var count = shift.CashCounts.FirstOrDefault(c => c.CurrencyId == actual.CurrencyId);
            if (count is not null)
            {
                count.TotalSales = totalSalesByCurrency.GetValueOrDefault(actual.CurrencyId);
                count.TotalOrderPayments = totalOrderPaymentsByCurrency.GetValueOrDefault(actual.CurrencyId);
                count.ActualAmount = actual.ActualAmount;
                count.Denominations = actual.Denominations;
                count.Difference = actual.ActualAmount
                    - drawerByCurrency.GetValueOrDefault(actual.CurrencyId);
                count.UpdatedAt = DateTime.UtcNow;
            }
        }

        // The shift is marked closed even when actualCounts is empty.
        shift.Status = ShiftStatus.Closed;
        shift.ClosedAt = DateTime.UtcNow;

        await _shifts.SaveAsync(shift, ct);
        return shift;
    }

    public Task<Shift?> GetCurrentAsync(Guid organizationId, Guid cashRegisterId, CancellationToken ct = default)
        => _shifts.GetOpenAsync(organizationId, cashRegisterId, ct);
}
