using System.Globalization;
using Valdarex.Inventory.Abstractions;
using Valdarex.Inventory.Entities;
using Valdarex.POS;
using Valdarex.POS.Abstractions;
using Valdarex.POS.Entities;
using Valdarex.POS.Enums;

namespace Valdarex.Ui.Core.Services;

/// <summary>
/// The shared view of profit: who may see it, how it is worded, and the two
/// calls that put a figure next to a sale — one for a single sale, one for a
/// shift.
///
/// <para>
/// Costs reveal what every item cost to put in the till, so every check runs
/// through <c>costs.view</c> here, and a caller with nothing lawful to show
/// gets null rather than a figure.
/// </para>
///
/// <para>
/// Unevaluable profit reads as an em dash, never as zero.
/// </para>
/// </summary>
public static class ProfitPresentation
{
    /// <summary>The dash a cell or tile shows when there is nothing to put there.</summary>
    public const string Unknown = "—";

    /// <summary>Whether the signed-in operator is entitled to see profit at all.</summary>
    public static bool CanSee(ISessionService session) => session.Can("costs.view");

    /// <summary>
    /// Profit as money, for a cell, or the dash for unevaluable profit.
    /// </summary>
    public static string Amount(SaleProfitResult r)
        => r.HasData ? r.Profit.ToString("N2", CultureInfo.CurrentCulture) : Unknown;

    /// <summary>Margin as a percentage, in the operator's culture.</summary>
    public static string Margin(SaleProfitResult r)
        => r.Margin is { } m ? m.ToString("P1", CultureInfo.CurrentCulture) : Unknown;

    /// <summary>
    /// Both figures for one cell — money and the percentage beside it — or
    /// just the dash when the sale's profit could not be evaluated.
    /// </summary>
    public static string Cell(SaleProfitResult r)
        => r.HasData ? Amount(r) + " · " + Margin(r) : Unknown;

    /// <summary>
    /// Profit and margin for <paramref name="sale"/>, or null when the
    /// operator may not see costs. A non-delivered sale has no profit to
    /// show and the movement load is skipped outright.
    /// </summary>
    public static async Task<SaleProfitResult?> ForSaleAsync(
        ILotMovementRepository movements,
        ISessionService session,
        Sale sale,
        CancellationToken ct = default)
    {
        if (!CanSee(session) || sale.Fulfilment != SaleFulfilment.Delivered)
            return null;
        var rows = new[] { sale };
        var saleMovements = await movements.GetSaleMovementsAsync(
            session.OrganizationId, new[] { sale.Id }, ct);
        return SaleProfit.Compute(rows, saleMovements);
    }

    /// <summary>
    /// One shift's money figures, computed from the sales delivered in the
    /// shift and its payments. The movements read is skipped when the
    /// operator may not see costs, so the figures are computed without them.
    /// </summary>
    public static async Task<ShiftSalesFigures?> ForShiftAsync(
        ISaleRepository sales,
        ILotMovementRepository movements,
        ISessionService session,
        Shift shift,
        IReadOnlyList<SalePayment> shiftPayments,
        CancellationToken ct = default)
    {
        var shiftSales = await sales.GetDeliveredInShiftsAsync(
            session.OrganizationId, new[] { shift.Id }, ct);
        IReadOnlyList<LotMovement>? shiftMovements = CanSee(session)
            ? await movements.GetSaleMovementsAsync(
                session.OrganizationId,
                new List<Guid>(shiftSales.Select(s => s.Id)),
                ct)
            : null;
        var figures = ShiftSales.Compute(
            new[] { shift.Id }, shiftSales, shiftPayments, shiftMovements);
        return figures[shift.Id];
    }
}
