using Valdarex.POS.Entities;
using Valdarex.POS.Enums;

namespace Valdarex.POS;

/// <summary>
/// How a freshly loaded sale is counted, so that the places that total sales agree on
/// one definition instead of each drifting its own way.
///
/// Undelivered sales (orders, reservations) and cancelled ones stay out of sales totals.
///
/// A sale can take cash and hand some of it back, so the money that actually stayed in the
/// drawer (<see cref="Kept(SalePayment, Guid?)"/>) is a different number from what the
/// customer handed over (<see cref="SalePayment.Amount"/>). Payment-method totals are
/// measured from what stayed.
/// </summary>
public static class SaleReporting
{
    /// <summary>Delivered sales only.</summary>
    public static IEnumerable<Sale> Delivered(IEnumerable<Sale> sales) =>
        sales.Where(s => s.Fulfilment == SaleFulfilment.Delivered);

    /// <summary>
    /// Payments that actually counted as money received: neither still pending confirmation
    /// nor belonging to a cancelled sale.
    ///
    /// Every payment must be loaded with its sale; one loaded without it would look like a
    /// confirmed payment here, so that is a thrown precondition.
    /// </summary>
    public static IEnumerable<SalePayment> Confirmed(IEnumerable<SalePayment> payments) =>
        payments.Where(p => !p.IsPendingConfirmation &&
            RequireSale(p).Fulfilment != SaleFulfilment.Cancelled);

    /// <summary>
    /// The share of <paramref name="payment"/> that went back to its customer as change.
    ///
    /// Change is only ever given from cash in the base currency, and it is charged entirely to
    /// the most recent such payment of the sale, so the same money is not counted twice: it is
    /// whatever all the sale's payments exceed the sale's total by. Never more than the payment,
    /// never negative.
    /// </summary>
    public static decimal ChangeGiven(SalePayment payment, Guid baseCurrencyId)
    {
        // Only cash in the base currency is tendered money; any other payment gave none of it back.
        if (payment.Method != PaymentMethod.Cash || payment.CurrencyId != baseCurrencyId) return 0m;

        var sale = RequireSale(payment);

        // The change isn't stored: the last base-currency cash payment settles the excess.
        var payments = sale.Payments.Any(p => p.Id == payment.Id)
            ? new List<SalePayment>(sale.Payments)
            : [.. sale.Payments, payment];
        var lastRecorded = payments
            .Where(p => p.Method == PaymentMethod.Cash && p.CurrencyId == baseCurrencyId)
            .OrderByDescending(p => p.CreatedAt).ThenByDescending(p => p.Id)
            .First()
            .Id;
        if (lastRecorded != payment.Id) return 0m;

        return Math.Clamp(
            payments.Sum(p => p.AmountInSaleCurrency) - sale.Total,
            0m, payment.Amount);
    }

    /// <summary>
    /// The share of a payment that stayed with the business. Without a base currency, no
    /// change is taken out.
    /// </summary>
    public static decimal Kept(SalePayment payment, Guid? baseCurrencyId) =>
        payment.Amount - (baseCurrencyId is { } c ? ChangeGiven(payment, c) : 0m);

    /// <summary>What stayed with the business, measuring change against the sale's own
    /// currency.</summary>
    public static decimal Kept(SalePayment payment) =>
        Kept(payment, RequireSale(payment).CurrencyId);

    /// <summary>
    /// What the sale kept from this payment, converted at the payment's applied rate and
    /// rounded to cents — the value sales totals sum.
    /// </summary>
    public static decimal KeptInBase(SalePayment payment)
        => Math.Round(Kept(payment) * payment.AppliedRate, 2);

    private static Sale RequireSale(SalePayment payment) =>
        payment.Sale ?? throw new InvalidOperationException(
            $"SalePayment {payment.Id} was loaded without its Sale navigation. " +
            "SaleReporting.Confirmed needs Sale.Fulfilment to tell a cancelled sale's payment from a " +
            "real one — load payments through a query that includes the sale (see " +
            "ISaleRepository.GetPaymentsByShiftAsync / GetPaymentsByDateRangeAsync).");
}
