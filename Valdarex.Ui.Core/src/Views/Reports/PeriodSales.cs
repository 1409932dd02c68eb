/*
 * Reads the delivered sales for a report period and works out their cost and profit. When a place
 * is chosen, the caller first builds sale locations with PlacesAsync, then passes the place and
 * those locations to ReadAsync. ReadAsync turns the days into UTC bounds, fetches the sales and
 * narrows them to the place. It then reads the movement ledger once for the remaining sale ids, so
 * the totals and the per-sale breakdown come from the same data.
 */
using System.Linq;
using System.Threading.Tasks;
using Valdarex.Inventory.Abstractions;
using Valdarex.POS;
using Valdarex.POS.Abstractions;
using Valdarex.Ui.Core.Formatting;

namespace Valdarex.Ui.Core.Views.Reports;

/// <summary>Reading the sales data the reports show, for the period and
/// the optional place scope.</summary>
public static class PeriodSales
{
    /// <summary>Sale locations for the read, built from all shifts and the
    /// registers, or null when unscoped or no register repository is
    /// given.</summary>
    public static async Task<SaleLocations?> PlacesAsync(System.Guid orgId,
        System.Guid? place, IShiftRepository shiftRepo,
        ICashRegisterRepository registerRepo)
    {
        // The locations are built only when both a place and a register repository are given;
        // otherwise the null result means no place filtering.
        if (place is not null && registerRepo is not null)
        {
            var shifts = await shiftRepo.GetAllAsync(orgId, null);
            var registers = await registerRepo.GetAllAsync(orgId, true);
            return SaleLocations.Build(orgId, shifts, registers);
        }
        return null;
    }

    /// <summary>Delivered sales of the period (end-inclusive, local days),
    /// scoped to the place when given, with the profit figures read once
    /// and shared by the reports that paint them.</summary>
    public static async Task<PeriodSalesFigures> ReadAsync(
        ISaleRepository saleRepo, ILotMovementRepository movementRepo, System.Guid orgId,
        System.DateTime from, System.DateTime to,
        System.Guid? place, SaleLocations? places, ISheetUnitCosts? sheets)
    {
        var (start, endExclusive) = LocalDay.RangeUtc(from, to);
        var sales = await saleRepo.GetDeliveredInRangeAsync(orgId, start, endExclusive);
        // The sales are filtered only when both the place and its locations are present; with a
        // place but null locations, every delivered sale in the range is kept.
        if (place is { } p && places is not null)
            sales = places.Filter(sales, p);
        // The sales are materialized once because the same list supplies the ids for the ledger
        // read, the totals and the per-sale breakdown.
        var delivered = SaleReporting.Delivered(sales).ToList();
        // The cost and profit figures read the movement ledger.
        var movements = await movementRepo.GetSaleMovementsAsync(orgId,
            delivered.Select(s => s.Id).ToList());
        // Compute and PerSale take the same sales, movements and sheet costs, so the breakdown
        // lines up with the totals.
        return new PeriodSalesFigures(delivered, SaleProfit.Compute(delivered, movements, sheets))
        { PerSale = SaleProfit.PerSale(delivered, movements, sheets) };
    }
}
