/*
 * Builds the source data for a cost sheet period. Expenses are grouped by category and calendar
 * month and summed after conversion by their applied rate. Delivery sales are bucketed by the
 * month of their local day and summed as the stock quantity of costed products only.
 */
using Valdarex.Recipes.Abstractions;
using Valdarex.Recipes.ValueObjects;
using Valdarex.POS.Abstractions;
using Valdarex.POS.Entities;
using Valdarex.POS.Enums;
using Valdarex.Ui.Core.Formatting;

namespace Valdarex.Ui.Core.Services;

/// <summary>
/// Reads period expenses and sales for the cost sheet.
/// Adapter — lives in Ui.Core because it depends on POS abstractions.
/// </summary>
public sealed class CostSheetSourceDataReader : ICostSheetSourceData
{
    private static readonly TimeSpan DeliveryLookAround = TimeSpan.FromDays(90);

    private readonly IExpenseRepository _expenses;
    private readonly ISaleRepository _sales;
    private readonly ICostSheetRepository _costSheets;

    public CostSheetSourceDataReader(
        IExpenseRepository expenses,
        ISaleRepository sales,
        ICostSheetRepository costSheets)
    {
        _expenses = expenses;
        _sales = sales;
        _costSheets = costSheets;
    }

    public async Task<CostSheetSourceData> LoadAsync(
        Guid organizationId,
        CostSheetPeriod period,
        CancellationToken ct = default)
    {
        // The period's days become a full-day range, from midnight of the first day to the last
        // tick of the last day.
        var from = period.From.ToDateTime(TimeOnly.MinValue);
        var to = period.To.ToDateTime(TimeOnly.MaxValue);

        // Each expense is multiplied by its own applied rate, so an expense of 10 at rate 2 adds
        // 20 to its month. A group's name is the first non-blank category name among its expenses,
        // or empty when none has one.
        var monthlyExpenses = (await _expenses.GetByDateRangeAsync(organizationId, from, to, ct: ct))
            .GroupBy(e => (e.CategoryId, Month: new DateOnly(e.Date.Year, e.Date.Month, 1)))
            .Select(g => new MonthlyExpenseAmount(
                g.Key.CategoryId,
                g.Select(e => e.Category?.Name).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n)) ?? string.Empty,
                g.Key.Month,
                g.Sum(e => e.Amount * e.AppliedRate)))
            .ToList();

        // Only items whose product id is in this set count toward monthly sales, and items without
        // a product id are skipped. A month that has deliveries but no costed items still appears,
        // with zero.
        var costed = await _costSheets.GetCostedProductIdsAsync(organizationId, ct);
        // The look-around only WIDENS the DB pull — the bucket below still uses
        // the local delivery day, so a delivery that slipped the window in UTC
        // is caught here anyway. 90d dwarfs any plate-to-delivery gap.
        var monthlySales = (await _sales
                .GetByDateRangeAsync(organizationId, from - DeliveryLookAround, to + DeliveryLookAround, ct))
            .Where(s => s.Fulfilment == SaleFulfilment.Delivered)
            // A delivery counts on its local delivery day, or on its creation day
            // while it has not been delivered yet.
            .Select(s => (Sale: s, Month: DateOnly.FromDateTime(LocalDay.ToLocal(s.DeliveredAt ?? s.CreatedAt))))
            .Where(x => period.Contains(x.Month))
            .GroupBy(x => new DateOnly(x.Month.Year, x.Month.Month, 1))
            .Select(g => new MonthlySalesFigure(
                g.Key,
                g.SelectMany(x => x.Sale.Items)
                 .Where(i => i.ProductId is { } pid && costed.Contains(pid))
                 .Sum(i => i.StockQuantity)))
            .ToList();

        return new CostSheetSourceData(monthlyExpenses, monthlySales);
    }
}
