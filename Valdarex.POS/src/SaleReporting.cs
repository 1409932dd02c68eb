/*
 * Read-side filters and payment arithmetic shared by reports. Delivered and Confirmed narrow sales
 * and payments by fulfilment state. ChangeGiven assigns a sale's overpayment to its latest cash
 * payment in the base currency. Kept and KeptInBase build on it to give each payment's retained
 * amount, first in the payment's currency and then converted. Every payment path except Kept with
 * an explicit currency needs the payment's Sale loaded, or RequireSale throws.
 */
using Valdarex.POS.Entities;
using Valdarex.POS.Enums;

namespace Valdarex.POS;

/// <summary>
/// The report projections over the settlement ledger and the dispatch state — the one definition of
/// "confirmed", "kept" and "delivered" the read-side paths share.
/// </summary>
public static class SaleReporting
{
    /// <summary>Only sales the business has delivered count toward profit and stock deductions; pending,
    /// preparing, or cancelled sales are excluded from those reports.</summary>
    public static IEnumerable<Sale> Delivered(IEnumerable<Sale> sales) =>
        sales.Where(s => s.Fulfilment == SaleFulfilment.Delivered);

    /// <summary>
    /// Only confirmed payments: not pending external verification or cancelled with their sale.
    /// </summary>
    public static IEnumerable<SalePayment> Confirmed(IEnumerable<SalePayment> payments) =>
        payments.Where(p =>
            !p.IsPendingConfirmation &&
            RequireSale(p).Fulfilment != SaleFulfilment.Cancelled);

    /// <summary>
    /// The change a payment actually returned: for the sale's <i>last</i> <c>Cash</c> payment in the base
    /// currency, what all the sale's payments paid beyond the sale total, capped at the payment's amount;
    /// zero for every other payment, whose over-tender stays in the kept amount.
    /// </summary>
    public static decimal ChangeGiven(SalePayment payment, Guid baseCurrencyId)
    {
        // Card, transfer or foreign-currency payments never give change, so their whole amount
        // counts as kept.
        if (payment.Method != PaymentMethod.Cash || payment.CurrencyId != baseCurrencyId)
            return 0m;

        // The sale's graph may already carry the payment; when it doesn't, it is appended.
        var sale = RequireSale(payment);
        // Appending a payment that isn't in the collection yet makes it take part in both the
        // last-cash choice and the overpayment sum.
        var payments = sale.Payments.Any(p => p.Id == payment.Id)
            ? sale.Payments.ToList()
            : [.. sale.Payments, payment];

        // The list always holds this payment, which passed the filter, so First can't throw; equal
        // timestamps are settled by the larger Id.
        var lastCash = payments
            .Where(p => p.Method == PaymentMethod.Cash && p.CurrencyId == baseCurrencyId)
            .OrderByDescending(p => p.CreatedAt).ThenByDescending(p => p.Id).First();
        // Only one payment per sale carries the change, so it is never deducted twice.
        if (lastCash.Id != payment.Id)
            return 0m;

        // What the payments paid beyond the sale total, capped at the payment's amount so the change
        // can't turn negative or exceed what this payment tendered.
        var confirmedKept = payments.Sum(p => p.AmountInSaleCurrency);
        // A sale of 100 paid 60 by card and 50 in cash gives 110 - 100 = 10 change, and that cash
        // payment keeps 40.
        var change = confirmedKept - sale.Total;
        return Math.Clamp(change, 0m, payment.Amount);
    }

    /// <summary>
    /// What a payment kept, in the payment's own currency: its whole amount less any change it gave back.
    /// </summary>
    /// <param name="baseCurrencyId">
    /// The base currency the change is computed against; without one, no change is deducted.
    /// </param>
    public static decimal Kept(SalePayment payment, Guid? baseCurrencyId) =>
        payment.Amount - (baseCurrencyId is { } b ? ChangeGiven(payment, b) : 0m);

    /// <summary>
    /// What a payment kept, computed against its sale's currency. A payment without its sale in the graph
    /// fails loudly.
    /// </summary>
    public static decimal Kept(SalePayment payment) => Kept(payment, RequireSale(payment).CurrencyId);

    /// <summary>
    /// Its value in the base currency — the kept amount at the payment's snapshotted exchange rate,
    /// rounded to two decimals.
    /// </summary>
    public static decimal KeptInBase(SalePayment payment) => Math.Round(Kept(payment) * payment.AppliedRate, 2);

    /// <summary>
    /// Every projection above joins the payment <i>to its sale</i>. A report path that doesn't load the
    /// sale navigation fails here by name instead of with a null dereference further on.
    /// </summary>
    private static Sale RequireSale(SalePayment payment) =>
        payment.Sale ?? throw new InvalidOperationException(
            $"SalePayment {payment.Id} was loaded without its Sale navigation. SaleReporting.Confirmed needs " +
            "Sale.Fulfilment to tell a cancelled sale's payment from a real one — load payments through a query that includes the sale (see ISaleRepository.GetPaymentsByShiftAsync / GetPaymentsByDateRangeAsync).");
}
