/*
 * Totals one register shift for the cash-register report. Compute narrows the sales to those
 * Touches ties to the shift, and the payments to those carrying the shift's id. It then takes
 * delivered sales, confirmed payments and pending payments from those two lists and packs their
 * counts and sums into a RegisterShiftSalesFigures. It keeps no state, so calls need no particular
 * order.
 */
using Valdarex.POS;
using Valdarex.POS.Entities;
using Valdarex.POS.Enums;

namespace Valdarex.Ui.Core.Views.Reports;

/// <summary>The money one register shift took, counted from the sales and the payments
/// that belong to it.</summary>
/// <param name="Sales">Every sale registered into or delivered on this shift.</param>
/// <param name="SaleCount">Delivered sales only.</param>
/// <param name="Sold">What the delivered sales were worth.</param>
/// <param name="Collected">The cash the drawer should hold physically, straight off the
/// confirmed payments — delivered or not, which is the point of a reservation collected
/// on another terminal.</param>
/// <param name="ToConfirmAmount">Payments logged into the shift still waiting for
/// someone to confirm them, in the sale's currency.</param>
/// <param name="ToConfirmCount">Payments still waiting for confirmation.</param>
public sealed record RegisterShiftSalesFigures(
    IReadOnlyList<Sale> Sales,
    int SaleCount,
    decimal Sold,
    decimal Collected,
    decimal ToConfirmAmount,
    int ToConfirmCount);

/// <summary>Which sales one shift's own reports count, and how much they are worth.</summary>
/// <remarks>
/// A sale can be registered or delivered on a shift other than the one that opened it.
/// <see cref="Touches"/> is the single test of which sales belong to this shift.
/// </remarks>
public static class RegisterShiftSales
{
    /// <summary>True when the sale was registered into or delivered on this shift.</summary>
    public static bool Touches(Sale sale, Guid shiftId)
        => sale.RegisteredInShiftId == shiftId || sale.DeliveredInShiftId == shiftId;

    /// <summary>Computes the shift's sales figures (panel B of the cash-register report).</summary>
    /// <returns>The sales touching the shift, plus the shift's confirmed payments for the
    /// drawer figure.</returns>
    public static RegisterShiftSalesFigures Compute(
        Guid shiftId,
        IEnumerable<Sale> shiftSales,
        IEnumerable<SalePayment> shiftPayments)
    {
        // The boolean key puts first the sales that stand unpaid but whose fulfilment is not
        // Cancelled, because true sorts above false when descending. Within each group the
        // newest CreatedAt comes first. Sales matching neither shift id are dropped, whatever list
        // the caller passed.
        var touching = shiftSales
            .Where(s => Touches(s, shiftId))
            .OrderByDescending(s => s.PaymentState == PaymentState.Unpaid
                                 && s.Fulfilment != SaleFulfilment.Cancelled)
            .ThenByDescending(s => s.CreatedAt)
            .ToList();

        // Payment confirmation is a physical event at the storefront, so the payment
        // belongs to the shift that was open then — never to the one that delivers the
        // sale later.
        var inShift = shiftPayments.Where(p => p.ShiftId == shiftId).ToList();

        // Delivered is taken from the touching list, so SaleCount and Sold never include a sale
        // outside this shift.
        var delivered = Valdarex.POS.SaleReporting.Delivered(touching).ToList();

        // Only payments carrying this shift's id reach Confirmed. A sale delivered here but paid
        // on another shift therefore adds nothing to Collected.
        var confirmed = Valdarex.POS.SaleReporting.Confirmed(inShift).ToList();

        // A payment still awaiting confirmation is shift money too, but it is reported
        // apart from the sale figures.
        var toConfirm = inShift.Where(p => p.IsPendingConfirmation
                                        && p.Sale.Fulfilment != SaleFulfilment.Cancelled).ToList();

        // Sums over empty lists are zero, so a shift with no sales or payments yields all zeros.
        // Example: pending payments of 50 and 20, where the 20 belongs to an annulled sale, give
        // ToConfirmAmount 50 and ToConfirmCount 1.
        return new RegisterShiftSalesFigures(
            touching,
            delivered.Count,
            delivered.Sum(s => s.Total),
            confirmed.Sum(Valdarex.POS.SaleReporting.KeptInBase),
            toConfirm.Sum(p => p.AmountInSaleCurrency),
            toConfirm.Count);
    }
}
