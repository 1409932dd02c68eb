/*
 * Works out a cost sheet's unit cost, suggested price and monthly total in the base currency. The
 * public entry loads component sheets when a repository is present and the sheet has components,
 * then hands them to the overload that does the work. That overload first walks the expanded
 * component tree and then the sheet's own lines, and both passes add base-currency costs into one
 * per-row dictionary. BuildRows turns those row sums and the sheet's percentages into official
 * cost rows, and PriceOf derives profit and price from the rounded total.
 */
using Valdarex.Finance.Abstractions;
using Valdarex.Recipes.Abstractions;
using Valdarex.Recipes.Entities;
using Valdarex.Recipes.Enums;
using Valdarex.Recipes.ValueObjects;
using static Valdarex.Recipes.CostSheetComposition;
using static Valdarex.Recipes.CostSheetLoader;

namespace Valdarex.Recipes;

public class CostSheetCalculator : ICostSheetCalculator
{
    private readonly ICurrencyConverter _currencyConverter;
    private readonly ICostSheetRepository? _sheets;
    /// <summary>
    /// Without a repository the parameterless entry never loads components, so component lines end
    /// up with empty parts and zero cost.
    /// </summary>
    public CostSheetCalculator(ICurrencyConverter currencyConverter, ICostSheetRepository? sheets = null) { _currencyConverter = currencyConverter; _sheets = sheets; }
    public async Task<CostSheetCalculationResult> CalculateAsync(CostSheet costSheet, CostMarginFormula formula, CancellationToken ct = default)
    {
        IReadOnlyDictionary<Guid, CostSheet> components = new Dictionary<Guid, CostSheet>();
        if (_sheets is not null && HasComponents(costSheet)) components = await LoadComponentsAsync(_sheets, costSheet, ct);
        return await CalculateAsync(costSheet, formula, components, ct);
    }

    public async Task<CostSheetCalculationResult> CalculateAsync(CostSheet costSheet, CostMarginFormula formula, IReadOnlyDictionary<Guid, CostSheet> components, CancellationToken ct = default)
    {
        var lines = new List<CostSheetLineResult>();
        var byRow = new Dictionary<OfficialRow, decimal>();
        var parts = new Dictionary<Guid, List<ComponentPartResult>>();

        // Each expanded entry carries the id of the top-level component line it came from, and the
        // parts buckets are keyed on that id.
        var expanded = Expand(costSheet, ResolverOf(costSheet, components));
        foreach (var entry in expanded)
        {
            var line = entry.Line;
            // Expanded lines with a non-positive yield are skipped quietly here, while the sheet's
            // own lines throw for the same case further down.
            if (line.Yield <= 0) continue;
            var unitCost = await ConvertUnitCostAsync(line, line.UnitCost, costSheet, ct);
            var row = OfficialRows.OfficialRowOf(line.Type);
            // A nested line's cost goes into the row of its own type, not into a row for the
            // component that holds it.
            byRow[row] = byRow.GetValueOrDefault(row) + unitCost;
            if (!parts.TryGetValue(entry.TopComponentLineId, out var bucket)) parts[entry.TopComponentLineId] = bucket = [];
            bucket.Add(new ComponentPartResult(entry, unitCost));
        }

        // Component lines only summarise the buckets filled above and never add to byRow, so their
        // cost is not counted twice.
        foreach (var line in costSheet.Lines)
        {
            if (line.Type == CostSheetLineType.Component)
            {
                // A component line with no expanded parts reports zero material, salary and
                // expenses.
                var part = parts.GetValueOrDefault(line.Id) ?? [];
                var material = part.Where(p => !p.IsSalary && !p.IsExpense).Sum(p => p.CostInBaseCurrency);
                var salary = part.Where(p => p.IsSalary).Sum(p => p.CostInBaseCurrency);
                var expenses = part.Where(p => p.IsExpense).Sum(p => p.CostInBaseCurrency);
                // Parts are already in the base currency, so the same sum fills both the
                // line-currency and base-currency fields.
                lines.Add(new CostSheetLineResult(line.Id, line.Type, material + salary + expenses, material + salary + expenses)
                {
                    ComponentMaterial = material,
                    ComponentSalary = salary,
                    ComponentExpenses = expenses,
                    ComponentVersionNumber = line.ComponentSheetId is { } componentId ? components.GetValueOrDefault(componentId)?.VersionNumber ?? 0 : 0,
                    ComponentName = line.ComponentSheetId is { } componentSheetId ? components.GetValueOrDefault(componentSheetId)?.Name ?? line.Description : line.Description,
                    Parts = part,
                });
                continue;
            }
            if (line.Yield <= 0) throw new InvalidOperationException($"Cost sheet line '{line.Description}' must have Yield > 0.");
            var unitCostInLineCurrency = line.UnitCost;
            var unitCostInBaseCurrency = await ConvertUnitCostAsync(line, unitCostInLineCurrency, costSheet, ct);
            lines.Add(new CostSheetLineResult(line.Id, line.Type, unitCostInLineCurrency, unitCostInBaseCurrency));
            var lineRow = OfficialRows.OfficialRowOf(line.Type);
            byRow[lineRow] = byRow.GetValueOrDefault(lineRow) + unitCostInBaseCurrency;
        }

        var rows = BuildRows(costSheet, byRow, formula);
        var totalCostAndExpenses = rows.TotalCostAndExpenses;
        var inputs = rows.Inputs;
        // Base-only sheets always get a price, at cost when no margin is set; other sheets without
        // a margin get no suggested price.
        var suggestedPrice = !costSheet.IsBaseOnly && costSheet.MarginPercent is null ? null : (decimal?)rows.Price;
        decimal monthlyRevenue = 0;
        // The monthly total uses each direct line's TotalCost scaled by its allocation, where a
        // missing allocation counts as 100; for example TotalCost 200 at 25 gives 50 before
        // conversion.
        if (costSheet.IsExpenses)
        {
            var lines2 = costSheet.Lines.Where(l => l.Type != CostSheetLineType.Component).ToList();
            foreach (var line in lines2)
            {
                var cost = line.TotalCost;
                monthlyRevenue += await ConvertUnitCostAsync(line, cost * (line.AllocationPercent ?? 100) / 100, costSheet, ct);
            }
        }
        // The figure after inputs is the total less inputs, rounded to 4 places.
        return new CostSheetCalculationResult(lines, totalCostAndExpenses, suggestedPrice, inputs, Math.Round(totalCostAndExpenses - inputs, 4), rows) { MonthlyTotal = Math.Round(monthlyRevenue, 4) };
    }

    private async Task<decimal> ConvertUnitCostAsync(CostSheetLine line, decimal unitCostInLineCurrency, CostSheet costSheet, CancellationToken ct)
    {
        // A fixed rate on the sheet wins over the converter, and its product is rounded to 4
        // places; the converter's amount is returned as given.
        if (CostSheetRates.FixedRateFor(costSheet, line.CurrencyId) is { } rate) return Math.Round(unitCostInLineCurrency * rate, 4);
        return (await _currencyConverter.ConvertAsync(unitCostInLineCurrency, line.CurrencyId, costSheet.BaseCurrencyId, costSheet.OrganizationId, ct)).ConvertedAmount;
    }

    private static OfficialCostRows BuildRows(CostSheet sheet, Dictionary<OfficialRow, decimal> byRow, CostMarginFormula formula)
    {
        static decimal R(decimal value) => Math.Round(value, 4);
        var complement = sheet.IsComplement;
        // Complement sheets keep only the Inputs and DirectSalary rows, and every percentage
        // counts as zero for them.
        decimal Of(OfficialRow row) => complement && row is not OfficialRow.Inputs and not OfficialRow.DirectSalary ? 0 : byRow.GetValueOrDefault(row);
        decimal Pct(decimal? percent) => complement ? 0 : (percent ?? 0) / 100;
        var inputs = Of(OfficialRow.Inputs);
        var fuel = Of(OfficialRow.Fuel);
        var energy = Of(OfficialRow.Energy);
        var water = Of(OfficialRow.Water);
        var direct = inputs + fuel + energy + water;
        var salary = Of(OfficialRow.DirectSalary);
        // Example: salary 100 with 8% vacation gives vacation 8 and a salary-with-vacation figure
        // of 108.
        var vacation = salary * Pct(sheet.VacationPercent);
        var withVacation = salary + vacation;
        var otherDirect = Of(OfficialRow.OtherDirect);
        var salaryShare = Pct(sheet.OverheadSalarySharePercent);
        // Each overhead percentage applies to salary with vacation; at 50% production overhead,
        // 108 gives 54, which is added to the production overhead lines.
        var productionBase = withVacation * Pct(sheet.ProductionOverheadPercent);
        var productionOverhead = Of(OfficialRow.ProductionOverhead) + productionBase;
        // The salary share of each overhead base joins salary with vacation as the base for
        // payroll tax.
        var productionSalary = productionBase * salaryShare;
        var adminBase = withVacation * Pct(sheet.AdminOverheadPercent);
        var adminOverhead = Of(OfficialRow.AdminOverhead) + adminBase;
        var adminSalary = adminBase * salaryShare;
        var distributionBase = withVacation * Pct(sheet.DistributionOverheadPercent);
        var distribution = Of(OfficialRow.Distribution) + distributionBase;
        var distributionSalary = distributionBase * salaryShare;
        // Total cost holds direct, salary, other direct and production overhead; admin,
        // distribution, financial and taxes count as expenses.
        var totalCost = direct + withVacation + otherDirect + productionOverhead;
        var financial = Of(OfficialRow.Financial);
        var payrollTax = (withVacation + productionSalary + adminSalary + distributionSalary) * Pct(sheet.PayrollTaxPercent);
        var otherTaxes = Of(OfficialRow.Taxes);
        var expenses = adminOverhead + distribution + financial + payrollTax + otherTaxes;
        decimal salesTax = 0;
        // Sales tax uses the adjusted unit price if set, otherwise a price from cost plus expenses
        // before sales tax, so the price does not depend on its own tax.
        if (!complement && sheet.SalesTaxPercent is { } pct && pct > 0)
            salesTax = (sheet.AdjustedUnitPrice ?? PriceOf(Math.Round(totalCost + expenses, 4), sheet.MarginPercent, formula).Price) * Pct(sheet.SalesTaxPercent);
        var totalTaxes = payrollTax + otherTaxes + salesTax;
        var totalExpenses = adminOverhead + distribution + financial + totalTaxes;
        // This total is passed on as already rounded and is the base for the final profit and
        // price.
        var total = Math.Round(totalCost + totalExpenses, 4);
        // Complement sheets are priced with no margin, so their profit is zero and their price is
        // the total rounded to 2 places.
        var (profit, price) = PriceOf(total, complement ? null : sheet.MarginPercent, formula);
        return new OfficialCostRows(
            R(direct),
            R(inputs),
            R(fuel),
            R(energy),
            R(water),
            R(withVacation),
            R(otherDirect),
            R(productionOverhead),
            R(productionSalary),
            R(totalCost),
            R(adminOverhead),
            R(adminSalary),
            R(distribution),
            R(distributionSalary),
            R(financial),
            decimal.Zero,
            R(totalTaxes),
            R(totalExpenses),
            total,
            R(profit),
            price,
            complement ? null : sheet.AdjustedUnitPrice,
            R(salary),
            R(vacation))
            {
                ProductionOverheadLines = R(Of(OfficialRow.ProductionOverhead)),
                AdminOverheadLines = R(Of(OfficialRow.AdminOverhead)),
                DistributionLines = R(Of(OfficialRow.Distribution)),
            };
    }

    /// <summary>Profit and price for a margin percent; a sheet without a margin prices to cost only.</summary>
    private static (decimal Profit, decimal Price) PriceOf(decimal totalCostAndExpenses, decimal? marginPercent, CostMarginFormula formula)
    {
        // Without a margin the price is the cost rounded to 2 places and the profit is zero.
        if (marginPercent is not { } percent) return (0, Math.Round(totalCostAndExpenses, 2));
        var price = CalculateSuggestedPrice(totalCostAndExpenses, percent, formula);
        // Example at 20% on a cost of 80: markup gives price 96 and profit 16, while margin on
        // price gives price 100 and profit 20; the profit is left unrounded.
        var profit = formula == CostMarginFormula.MarkupOnCost
            ? totalCostAndExpenses * percent / 100
            : totalCostAndExpenses / (1 - percent / 100) - totalCostAndExpenses;
        return (profit, price);
    }

    /// <summary>
    /// Margin on price divides by one minus the margin, so a margin of 100% or more throws rather
    /// than dividing by zero or giving a negative price.
    /// </summary>
    private static decimal CalculateSuggestedPrice(decimal totalUnitCost, decimal marginPercent, CostMarginFormula formula)
        => formula switch
        {
            CostMarginFormula.MarkupOnCost => Math.Round(totalUnitCost * (1 + marginPercent / 100), 2),
            CostMarginFormula.MarginOnPrice when marginPercent < 100 => Math.Round(totalUnitCost / (1 - marginPercent / 100), 2),
            CostMarginFormula.MarginOnPrice => throw new InvalidOperationException("Margin-on-price formula requires a margin below 100%."),
            _ => throw new ArgumentOutOfRangeException(nameof(formula)),
        };

    public decimal? DeriveMarginPercent(decimal totalUnitCost, decimal price, CostMarginFormula formula)
    {
        // Reading a margin out of a zero-cost sheet, or one with no price, has no meaningful answer.
        if (totalUnitCost <= 0 || price <= 0) return null;

        // This inverts the pricing formulas: a cost of 80 and a price of 100 give a markup of 25
        // or a margin of 20, each rounded to 2 places.
        var margin = formula switch
        {
            CostMarginFormula.MarkupOnCost => (price / totalUnitCost - 1) * 100,
            CostMarginFormula.MarginOnPrice => (1 - totalUnitCost / price) * 100,
            _ => throw new ArgumentOutOfRangeException(nameof(formula)),
        };
        return Math.Round(margin, 2);
    }
}
