/*
 * Works out the cash each currency's drawer should hold when the shift closes. It starts from each
 * currency's counted opening amount and adds what was kept from confirmed cash payments. It then
 * subtracts every expense it is given and adds the signed amount of each withdrawal that is not
 * cancelled. The caller decides which expenses belong to the drawer, because none are filtered out
 * here.
 */
using Valdarex.POS.Entities;
using Valdarex.POS.Enums;

namespace Valdarex.POS;

/// <summary>
/// The cash that a shift should deliver at its close. It is the same in the close and on
/// the screen: the drawer opens with the counted cash, sales in cash enter (only what is
/// kept, the change is returned at the time of the sale), cash expenses exit. The others —
/// cards, transfers — pass by the bank.
///
/// In currencies other than that of the business, the expense is in its currency and does
/// not modify that drawer.
/// </summary>
public static class ShiftCash
{
    public static IReadOnlyDictionary<Guid, decimal> InDrawer(
        Shift shift,
        IEnumerable<SalePayment> shiftPayments,
        IEnumerable<Expense> shiftExpenses,
        IEnumerable<CashWithdrawal>? withdrawals = null)
    {
        // A shift with two counts in the same currency makes ToDictionary throw. A currency with
        // no opening count still gets an entry as soon as any movement touches it, starting from
        // 0.
        var drawer = shift.CashCounts.ToDictionary(
            c => c.CurrencyId, c => c.InitialAmount);

        // The CANCELLED ones are left out: no money came in and none is returned.
        foreach (var payment in SaleReporting.Confirmed(shiftPayments)
                     .Where(p => p.Method == PaymentMethod.Cash))
            drawer[payment.CurrencyId] =
                drawer.GetValueOrDefault(payment.CurrencyId) + SaleReporting.Kept(payment);

        // The payment method is not checked here, so the caller must pass only the expenses paid
        // out of the drawer.
        foreach (var expense in shiftExpenses)
            drawer[expense.CurrencyId] =
                drawer.GetValueOrDefault(expense.CurrencyId) - expense.Amount;

        // A client can now take the money out of the drawer: the withdrawal is treated as
        // another expense when the drawer is closed. Only the operative hours count
        // (Valdarex BR 2.4.25): a withdrawal cancelled when the shift was already closed
        // does not exist.
        foreach (var withdrawal in withdrawals ?? [])
        {
            // SignedAmount is added as it is, so its sign sets the direction. With 100 opening and
            // a SignedAmount of -30, the drawer expects 70.
            if (withdrawal.CancelledAt is null)
                drawer[withdrawal.CurrencyId] =
                    drawer.GetValueOrDefault(withdrawal.CurrencyId) + withdrawal.SignedAmount;
        }

        return drawer;
    }
}
