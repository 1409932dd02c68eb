/*
 * Works out the cash expected in a shift's drawer per currency. It starts from each opening count,
 * adds what is kept from confirmed cash payments and subtracts every expense. A currency with no
 * opening count starts from zero, so an expense of 20 in that currency alone gives -20.
 */
using Valdarex.POS.Entities;
using Valdarex.POS.Enums;

namespace Valdarex.POS;

public static class ShiftCash
{
    public static IReadOnlyDictionary<Guid, decimal> InDrawer(
        Shift shift, IEnumerable<SalePayment> shiftPayments, IEnumerable<Expense> shiftExpenses)
    {
        // CashCounts must hold at most one entry per currency, or ToDictionary throws.
        var perCurrency = shift.CashCounts.ToDictionary(c => c.CurrencyId, c => c.InitialAmount);
        foreach (var payment in SaleReporting.Confirmed(shiftPayments).Where(p => p.Method == PaymentMethod.Cash))
        {
            perCurrency[payment.CurrencyId] = perCurrency.GetValueOrDefault(payment.CurrencyId) + SaleReporting.Kept(payment);
        }
        foreach (var expense in shiftExpenses)
        {
            perCurrency[expense.CurrencyId] = perCurrency.GetValueOrDefault(expense.CurrencyId) - expense.Amount;
        }
        return perCurrency;
    }
}
