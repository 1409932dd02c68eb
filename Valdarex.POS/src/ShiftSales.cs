/*
 * Computes the sale count, the amount collected and the profit for many shifts from collections
 * already in memory. Delivered sales are indexed by the shift that delivered them, and confirmed
 * payments by their own ShiftId. Sale movements are materialised once, and then each requested
 * shift id reads its own groups. The count and the collected amount therefore use different shift
 * keys.
 */
using Valdarex.Inventory.Entities;
using Valdarex.POS.Entities;

namespace Valdarex.POS;

/// <summary>
/// The sales figures of a shift — how many sales there were, what was collected and the
/// profit they left — computed together for a whole set of shifts.
/// </summary>
public sealed record ShiftSalesFigures(
    int SalesCount,
    decimal Collected,
    SaleProfitResult? Profit);

/// <summary>
/// Computes the sales figures of several shifts <b>at once</b> from what is already
/// available in memory. Before, the parent sheet of a day took the shifts and then asked
/// for each one's payments, expenses and movements: dozens of trips to the database for a
/// single screen, which at a distance counts in seconds. Here each collection is walked
/// once and its content indexed by the shift it refers to.
///
/// What is computed is not changed at all: the collected to date counts only what was kept
/// of each payment (the change is returned at the time of the sale), the profit is the one
/// reported by <see cref="SaleProfit.Compute"/> and the count keeps the criterion of
/// <see cref="SaleReporting.Delivered"/>.
/// </summary>
public static class ShiftSales
{
    /// <param name="sheetCosts">The computing-cost timeline by delivery date; a day takes
    /// the one of closest to its date (the engine of every delivery).</param>
    public static IReadOnlyDictionary<Guid, ShiftSalesFigures> Compute(
        IEnumerable<Guid> shiftIds,
        IEnumerable<Sale> deliveredSales,
        IEnumerable<SalePayment> payments,
        IEnumerable<LotMovement>? saleMovements,
        ISheetUnitCosts? sheetCosts = null)
    {
        // Sales with no DeliveredInShiftId are dropped and count toward no shift.
        var salesByShift = SaleReporting.Delivered(deliveredSales)
            .Where(s => s.DeliveredInShiftId is not null)
            .ToLookup(s => s.DeliveredInShiftId!.Value);

        // Only the accepted payments count, like in <see cref="SaleReporting.KeptInBase"/>.
        var paymentsByShift = SaleReporting.Confirmed(payments)
            .ToLookup(p => p.ShiftId);

        // It is brought to memory once: a lazy enumeration would be walked again for each
        // shift looked into, and each pass of the movements table is all the delivered sales
        // of the day.
        var movements = saleMovements is null ? null : saleMovements.ToList();

        // Distinct stops ToDictionary from throwing on repeated ids. A shift with no data still
        // gets an entry: a count of 0, 0 collected, and a profit computed over an empty sale list.
        return shiftIds.Distinct().ToDictionary(
            id => id,
            id =>
            {
                // The list is materialised because it is used both for the count and for the
                // profit.
                var sales = salesByShift[id].ToList();

                // Profit is null whenever no movements were passed, even when there are sales. It
                // is never reported as zero profit in that case.
                return new ShiftSalesFigures(
                    sales.Count,
                    paymentsByShift[id].Sum(SaleReporting.KeptInBase),
                    movements is null ? null : SaleProfit.Compute(sales, movements, sheetCosts));
            });
    }
}
