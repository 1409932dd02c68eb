// Cuánto vendió y ganó cada turno de la caja.
using Valdarex.Inventory.Entities;
using Valdarex.POS.Entities;
using Valdarex.POS.Enums;

namespace Valdarex.POS;

public sealed record ShiftSalesFigures(int SalesCount, decimal Collected, SaleProfitResult? Profit);

public static class ShiftSales
{
    /// <summary>
    /// Builds figures for each distinct shift id. A shift with no matching sales or payments still
    /// gets an entry with a count of zero and zero collected, because a missing lookup key yields
    /// an empty group.
    /// </summary>
    public static IReadOnlyDictionary<Guid, ShiftSalesFigures> Compute(
        IEnumerable<Guid> shiftIds,
        IEnumerable<Sale> deliveredSales,
        IEnumerable<SalePayment> payments,
        IEnumerable<LotMovement>? saleMovements)
    {
        var salesByShift = SaleReporting.Delivered(deliveredSales).Where(s => s.DeliveredInShiftId != null)
            .ToLookup(s => s.DeliveredInShiftId!.Value);
        // Collected counts every confirmed payment taken in the shift, whether or not its sale was
        // delivered there, while SalesCount counts only the sales delivered in it.
        var paymentsByShift = SaleReporting.Confirmed(payments).ToLookup(p => p.ShiftId);
        // Materialized once so that the movements are not enumerated again for each shift. With no
        // movements, Profit is null rather than zero.
        var movements = saleMovements?.ToList();
        return shiftIds.Distinct().ToDictionary(id => id, id =>
        {
            var sales = salesByShift[id].ToList();
            return new ShiftSalesFigures(
                sales.Count,
                paymentsByShift[id].Sum(SaleReporting.KeptInBase),
                movements is null ? null : SaleProfit.Compute(sales, movements));
        });
    }
}
