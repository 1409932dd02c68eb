using Valdarex.POS;
using Valdarex.POS.Entities;
using Valdarex.POS.Enums;

namespace Valdarex.Ui.Core.Views.Reports;

/// <summary>
/// The figures the My Shift review puts on screen, and the one place the page's maths lives so that a
/// headless test can drive it. Nothing here touches the database, the clock or the UI thread: it takes
/// the sales of the logged-in user's open shift, the payments that ride it, and a way to resolve a
/// <c>CurrencyId</c> to its code.
///
/// - SOLD is the delivered sales, as <see cref="SaleReporting.Delivered"/> names them.
/// - COLLECTED is <see cref="SaleReporting.Confirmed"/> payments summed by <see cref="SaleReporting.KeptInBase"/>.
/// - TO CONFIRM is a payment pending confirmation on a sale whose fulfilment is not cancelled.
///
/// The per-currency rows group the confirmed payments by currency, summed by <see cref="SaleReporting.Kept"/>.
/// </summary>
public static class MyShiftSales
{
    /// <summary>
    /// Composes the figures from already-read rows. The caller passes the sales and payments of the shift;
    /// the filter back to the user's own rows is here.
    /// </summary>
    public static MyShiftSalesFigures Compute(
        Guid shiftId,
        Guid userId,
        IEnumerable<Sale> shiftSales,
        IEnumerable<SalePayment> shiftPayments,
        Func<Guid, string> currencyCode)
    {
        var mine = shiftSales.Where(s => s.CreatedByUserId == userId
                                         && (s.RegisteredInShiftId == shiftId || s.DeliveredInShiftId == shiftId))
                             .OrderByDescending(s => s.PaymentState == PaymentState.Cancelled
                                                     && s.Fulfilment != SaleFulfilment.Cancelled)
                             .ThenByDescending(s => s.CreatedAt)
                             .ToList();

        var payments = shiftPayments.Where(p => p.ShiftId == shiftId
                                                 && p.Sale?.CreatedByUserId == userId)
                                    .ToList();

        // SOLD is the delivered sales of my shift - SaleReporting's definition.
        var delivered = SaleReporting.Delivered(mine).ToList();
        var confirmed = SaleReporting.Confirmed(payments).ToList();
        var toConfirm = payments.Where(p => p.IsPendingConfirmation && p.Sale.Fulfilment != SaleFulfilment.Cancelled).ToList();

        var soldCount = delivered.Count;
        var sold = delivered.Sum(s => s.Total);
        var collected = confirmed.Sum(SaleReporting.KeptInBase);
        var toConfirmCount = toConfirm.Count;
        var toConfirmAmount = toConfirm.Sum(p => p.AmountInSaleCurrency);

        var currencyTotals = new List<CurrencyTotalRow>();
        currencyTotals.AddRange(confirmed
            .GroupBy(p => p.CurrencyId)
            .Select(g => new CurrencyTotalRow(currencyCode(g.Key), g.Sum(p => SaleReporting.Kept(p)))));

        return new MyShiftSalesFigures(mine, soldCount, sold, collected, toConfirmAmount, toConfirmCount, currencyTotals.AsReadOnly());
    }
}

/// <summary>
/// One per-currency total under the cash box figure: the code to show against it and the amount
/// (<see cref="SaleReporting.Kept"/> per payment) in that currency this shift.
/// </summary>
public sealed record CurrencyTotalRow(string CurrencyCode, decimal Amount);

/// <summary>
/// The whole picture of the logged-in user's own open shift, read for the review window: the sales that
/// compose it, the three figures, and the per-currency rows under the cash box figure.
/// </summary>
public sealed record MyShiftSalesFigures(
    IReadOnlyList<Sale> Sales,
    int SaleCount,
    decimal Sold,
    decimal Collected,
    decimal ToConfirmAmount,
    int ToConfirmCount,
    IReadOnlyList<CurrencyTotalRow> CurrencyTotals);
