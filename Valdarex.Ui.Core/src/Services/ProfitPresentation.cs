/*
 * Gates, formats and gathers sale-level profit for the reports. A caller first asks CanSee, then
 * ForSaleAsync or ForShiftAsync loads the lot movements, plus the cost-sheet unit costs when a
 * loader is given, and hands them to SaleProfit.Compute or ShiftSales.Compute. Amount, Margin and
 * Cell turn the resulting SaleProfitResult into text in the current culture, falling back to the
 * Unknown dash when there is no data.
 */
using System.Globalization;
using Valdarex.Inventory.Abstractions;
using Valdarex.POS;
using Valdarex.POS.Abstractions;
using Valdarex.POS.Entities;
using Valdarex.POS.Enums;

namespace Valdarex.Ui.Core.Services;

/// <summary>
/// What a SALE-LEVEL profit figure MEANS to the people shown it.
/// <see cref="Valdarex.POS.SaleProfit"/> answers HOW MUCH a sale or
/// a shift made; this class answers everything around that answer — whether THIS
/// user may see it, how to spell it, and how to gather what it needs.
/// </summary>
/// <remarks>
/// <para>
/// Three reports carried their own copy of this (the sales list, the sales-by-day
/// rollup, the shift browser). A copy is a way for the same sale to be costed two
/// different ways on the same screen — and for one of those copies to be updated
/// when the truth changes and the others not. R20 settles the sum; this is the one
/// place that decides what to do with it.
/// </para>
/// <para>
/// <b>Permission gate.</b> A user without <c>costs.view</c> gets no
/// figure. A figure nobody may be shown is computed for nobody.
/// </para>
/// </remarks>
public static class ProfitPresentation
{
    /// <summary>What a sale that costs nothing here prints as — absence of the
    /// figure, never the figure itself.</summary>
    public const string Unknown = "—";

    /// <summary>The whole gate. Kept separate from
    /// <see cref="ForSaleAsync"/> so a screen can decide what to REQUEST before
    /// it asks — nobody who may not see the result should cost for it.</summary>
    public static bool CanSee(ISessionService session) => session.Can("costs.view");

    /// <summary>The profit as an amount.</summary>
    public static string Amount(SaleProfitResult r) => r.HasData ? r.Profit.ToString("N2", CultureInfo.CurrentCulture) : Unknown;

    /// <summary>The margin as a percentage.</summary>
    public static string Margin(SaleProfitResult r) =>
        r.Margin is { } m ? m.ToString("P1", CultureInfo.CurrentCulture) : Unknown;

    /// <summary>One grid cell: the profit and its margin.</summary>
    public static string Cell(SaleProfitResult r) => r.HasData ? $"{Amount(r)} · {Margin(r)}" : Unknown;

    /// <summary>
    /// What THIS SALE made.
    /// </summary>
    /// <returns>
    /// <c>null</c> when this user may not see profit at all, or when the sale was
    /// not delivered.
    /// </returns>
    public static async Task<SaleProfitResult?> ForSaleAsync(
        ILotMovementRepository movements, ISessionService session, Sale sale,
        CancellationToken ct = default, ISheetUnitCostsLoader? sheetLoader = null)
    {
        // Both checks run before any repository call, so asking about a sale costs nothing for a
        // user without costs.view or for a sale that is not Delivered; either case returns null.
        if (!CanSee(session) || sale.Fulfilment != SaleFulfilment.Delivered) return null;

        // Sheet costs are loaded only when the caller passes a loader; otherwise Compute receives
        // null for them.
        ISheetUnitCosts? sheets =
            sheetLoader is null ? null : await sheetLoader.LoadAsync(session.OrganizationId, ct);
        IEnumerable<Sale> one = [sale];
        // Only this sale's id is queried, so the movements fetched belong to this one sale.
        IReadOnlyList<Valdarex.Inventory.Entities.LotMovement> mine =
            await movements.GetSaleMovementsAsync(session.OrganizationId, [sale.Id], ct);

        return SaleProfit.Compute(one, mine, sheets);
    }

    /// <summary>
    /// What ONE shift's delivered sales made. The sale lines'
    /// movements are only read when this user may see cost.
    /// </summary>
    public static async Task<ShiftSalesFigures> ForShiftAsync(
        ISaleRepository sales, ILotMovementRepository movements, ISessionService session,
        Shift shift, IReadOnlyList<SalePayment> shiftPayments,
        CancellationToken ct = default, ISheetUnitCostsLoader? sheetLoader = null)
    {
        // Delivered sales are loaded whatever the permission, because ShiftSales.Compute takes
        // them even when the cost side is withheld.
        IReadOnlyList<Sale> delivered =
            await sales.GetDeliveredInShiftsAsync(session.OrganizationId, [shift.Id], ct);
        // Movements for every delivered sale are fetched in one call, and only for a user who may
        // see cost; otherwise null goes to Compute.
        IReadOnlyList<Valdarex.Inventory.Entities.LotMovement>? saleMovements =
            CanSee(session) ? await movements.GetSaleMovementsAsync(session.OrganizationId,
                [..delivered.Select(s => s.Id)], ct) : null;
        // This keys off saleMovements rather than calling CanSee again. Sheet costs are therefore
        // never loaded for a user whose movements were withheld, nor when no loader is given.
        ISheetUnitCosts? sheets =
            saleMovements is not null && sheetLoader is not null
                ? await sheetLoader.LoadAsync(session.OrganizationId, ct) : null;

        // Compute is asked for a single shift id, and the result is indexed by that same id.
        return ShiftSales.Compute([shift.Id], delivered, shiftPayments, saleMovements, sheets)[shift.Id];
    }
}
