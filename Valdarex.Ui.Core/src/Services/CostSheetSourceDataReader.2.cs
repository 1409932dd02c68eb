using Valdarex.POS.Abstractions;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Services;
using Valdarex.Recipes.Abstractions;
using Valdarex.Recipes.ValueObjects;

namespace Valdarex.Ui.Core.Services;

public sealed class CostSheetSourceDataReader : ICostSheetSourceData
{
    private readonly IExpenseRepository expenses;
    private readonly ISaleRepository sales;
    private readonly ICostSheetRepository costSheets;

    public CostSheetSourceDataReader(IExpenseRepository expenses, ISaleRepository sales, ICostSheetRepository costSheets)
    {
        this.expenses = expenses;
        this.sales = sales;
        this.costSheets = costSheets;
    }

    public async Task<CostSheetSourceData> LoadAsync(
        Guid organizationId, CostSheetPeriod period, CancellationToken ct = default)
    {
        // The period's first and last days, as full-day bounds.
        var from = period.From.ToDateTime(TimeOnly.MinValue);
        var to = period.To.ToDateTime(TimeOnly.MaxValue);

        var rows = await expenses.GetByDateRangeAsync(organizationId, from, to, ct: ct);
        var monthlyExpenses = rows
            // Already in the organisation base currency.
            .GroupBy(e => (e.CategoryId, new DateOnly(e.Date.Year, e.Date.Month, 1)))
            .Select(g => new MonthlyExpenseAmount(
                g.Key.Item1,
                g.Select(e => e.Category?.Name).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n)) ?? string.Empty,
                g.Key.Item2,
                g.Sum(e => e.Amount * e.AppliedRate)))
            .ToList();

        // The production unit: costed finished products only, read through the recipes port.
        var costedProductIds = await costSheets.GetCostedProductIdsAsync(organizationId, ct);

        // Production is the units actually delivered in the period — the 90-day fetch
        // window only widens the source rows; membership is judged on the delivered date. The
        // window is measured from the period's local-day edges, so every daily delivered bucket
        // inside the requested period is fetched.
        // Key on DeliveredAt, falling back to CreatedAt.
        var fetchFrom = from - DeliveryLookAround;
        var fetchTo = to + DeliveryLookAround;
        var window = await sales.GetByDateRangeAsync(organizationId, fetchFrom, fetchTo, ct: ct);
        var monthlySales = window
            .Where(s => s.Fulfilment == Valdarex.POS.Enums.SaleFulfilment.Delivered)
            .Select(s => (Sale: s, Day: DateOnly.FromDateTime((s.DeliveredAt ?? s.CreatedAt).ToLocal())))
            .Where(x => period.Contains(x.Day))
            .GroupBy(x => new DateOnly(x.Day.Year, x.Day.Month, 1))
            .Select(g => new MonthlySalesFigure(
                g.Key,
                g.SelectMany(x => x.Sale.Items)
                    .Where(i => i.ProductId is { } id && costedProductIds.Contains(id))
                    .Sum(i => i.StockQuantity)))
            .ToList();

        return new CostSheetSourceData(monthlyExpenses, monthlySales);
    }

    /// <summary>
    /// The fetch window around the period. Sales fetched here are from ALL TERMINALS — no terminal
    /// filter is applied, so the figure is organisation-level.
    /// </summary>
    private static readonly TimeSpan DeliveryLookAround = TimeSpan.FromDays(90);
}
