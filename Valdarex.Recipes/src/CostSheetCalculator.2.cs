/*
 * Prices a cost sheet. Each line's unit cost is converted to the sheet's base currency, using a
 * fixed rate from the sheet or the currency converter. The converted costs are summed per official
 * row. Component lines are expanded into the lines of the sheets they point to, and those parts
 * feed the row totals too. BuildRows turns the row totals into overheads, taxes and a total.
 * PriceOf then applies the margin formula to that total, and DeriveMarginPercent reverses that
 * formula for a known price.
 */
using Valdarex.Finance.Abstractions;
using Valdarex.Recipes.Abstractions;
using Valdarex.Recipes.Entities;
using Valdarex.Recipes.Enums;
using Valdarex.Recipes.ValueObjects;

namespace Valdarex.Recipes;

// Fills the official cost rows from the sheet's lines, then the overhead brackets, the CP subtotal, the
// taxes and the final price. A component line contributes the expanded cost of the sheet it points to,
// split into material and salary.
public class CostSheetCalculator(ICurrencyConverter currencyConverter,
    ICostSheetRepository? sheets = null) : ICostSheetCalculator
{
    private readonly ICurrencyConverter _currencyConverter = currencyConverter;
    /// <summary>
    /// Optional: without a repository, component sheets are never loaded, and only the overload
    /// that takes a ready component map can supply them.
    /// </summary>
    private readonly ICostSheetRepository? _sheets = sheets;

    /// <summary>
    /// Loads the component sheets only when there is a repository and the sheet has components.
    /// Otherwise the overload below runs with an empty map.
    /// </summary>
    public async Task<CostSheetCalculationResult> CalculateAsync(CostSheet costSheet,
        CostMarginFormula formula, CancellationToken ct = default)
    {
        IReadOnlyDictionary<Guid, CostSheet> components = new Dictionary<Guid, CostSheet>();

        if (_sheets != null && CostSheetComposition.HasComponents(costSheet))
            components = await CostSheetLoader.LoadComponentsAsync(_sheets, costSheet, ct);

        return await CalculateAsync(costSheet, formula, components, ct);
    }

    /// <summary>
    /// Takes the component sheets already loaded and keyed by id, so a caller that holds them
    /// avoids a second load.
    /// </summary>
    public async Task<CostSheetCalculationResult> CalculateAsync(CostSheet costSheet,
        CostMarginFormula formula, IReadOnlyDictionary<Guid, CostSheet> components,
        CancellationToken ct = default)
    {
        var lineResults = new List<CostSheetLineResult>();
        var byRow = new Dictionary<OfficialRow, decimal>();

        // A line whose currency has a fixed rate on the sheet uses that rate; any other line goes
        // through the currency converter.
        async Task<decimal> ConvertAsync(CostSheetLine line, decimal unitCostInLineCurrency)
        {
            // A fixed rate is applied and rounded to four decimals here, while a converter result
            // is used exactly as returned.
            var fixedRate = CostSheetRates.FixedRateFor(costSheet, line.CurrencyId);

            if (fixedRate is { } rate)
                return Math.Round(unitCostInLineCurrency * rate, 4);

            var conversion = await _currencyConverter.ConvertAsync(unitCostInLineCurrency,
                from: line.CurrencyId, to: costSheet.BaseCurrencyId,
                organizationId: costSheet.OrganizationId, ct: ct);
            return conversion.ConvertedAmount;
        }

        // Collects the priced parts of each expanded sheet, keyed by the id of the top-level
        // component line they came from, so the second loop can total them per component line.
        var expandedSheets =
            new Dictionary<Guid, List<ComponentPartResult>>();

        foreach (var expanded in CostSheetComposition.Expand(costSheet,
                     CostSheetLoader.ResolverOf(costSheet, components)))
        {
            var line = expanded.Line;

            // Expanded lines with a non-positive yield are skipped silently, unlike the sheet's
            // own lines below, which throw.
            if (line.Yield <= 0m)
                continue;

            var lineCost = await ConvertAsync(line, line.UnitCost);
            var row = OfficialRows.OfficialRowOf(line.Type);
            // Expanded parts add straight into the official row totals. The component line itself
            // adds nothing to byRow in the second loop.
            byRow[row] = byRow.GetValueOrDefault(row) + lineCost;

            if (!expandedSheets.TryGetValue(expanded.TopComponentLineId, out var parts))
                expandedSheets[expanded.TopComponentLineId] = parts = [];

            parts.Add(new ComponentPartResult(expanded, lineCost));
        }

        foreach (var line in costSheet.Lines)
        {
            if (line.Type == CostSheetLineType.Component)
            {
                // A component line with no expanded parts gets zero material and salary instead of
                // failing.
                var parts = expandedSheets.GetValueOrDefault(line.Id) ?? [];
                var material = parts.Where(p => !p.IsSalary).Sum(p => p.CostInBaseCurrency);
                var salary = parts.Where(p => p.IsSalary).Sum(p => p.CostInBaseCurrency);

                lineResults.Add(new CostSheetLineResult(line.Id, line.Type,
                    CostPerUnitResult: material + salary, CostInBaseCurrency: material + salary)
                {
                    ComponentMaterial = material,
                    ComponentSalary = salary,
                    ComponentVersionNumber = line.ComponentSheetId is { } componentSheetId
                        ? components.GetValueOrDefault(componentSheetId)?.VersionNumber ?? 0
                        : 0,
                    ComponentName = line.ComponentSheetId is { } componentSheetId2
                        ? components.GetValueOrDefault(componentSheetId2)?.Name ?? line.Description
                        : line.Description,
                    Parts = parts
                });
                continue;
            }

            // A sheet's own non-component line must have a positive yield, so a bad entry surfaces
            // as an error rather than being dropped.
            if (line.Yield <= 0m)
                throw new InvalidOperationException(
                    $"Cost sheet line '{line.Description}' must have Yield > 0.");

            var lineCost = await ConvertAsync(line, line.UnitCost);
            var ownRow = OfficialRows.OfficialRowOf(line.Type);
            byRow[ownRow] = byRow.GetValueOrDefault(ownRow) + lineCost;
            lineResults.Add(new CostSheetLineResult(line.Id, line.Type, line.UnitCost, lineCost));
        }

        var rows = BuildRows(costSheet, byRow, formula);
        var totalCost = rows.TotalCostAndExpenses;
        var inputs = rows.Inputs;

        // A sheet that is not a complement and has no margin gets a null price. TotalCost is the
        // row total minus the inputs, rounded to four decimals.
        return new CostSheetCalculationResult(lineResults, totalCost,
            Price: !costSheet.IsComplement && costSheet.MarginPercent is null ? null : rows.Price,
            inputs, TotalCost: Math.Round(totalCost - inputs, 4), rows);
    }

    // Turns the per-row totals into the official rows. A complement keeps only its inputs and direct
    // salary; its percentage brackets are zero, it is priced without a margin and carries no adjusted price.
    private static OfficialCostRows BuildRows(CostSheet sheet, Dictionary<OfficialRow, decimal> byRow,
        CostMarginFormula formula)
    {
        static decimal R(decimal value) => Math.Round(value, 4);

        var complement = sheet.IsComplement;

        // For a complement, every row except Inputs and DirectSalary reads as zero.
        decimal Of(OfficialRow row) => complement && row is not (OfficialRow.Inputs or OfficialRow.DirectSalary)
            ? 0m
            : byRow.GetValueOrDefault(row);

        // Percentages are stored as whole numbers, so 12.5 becomes 0.125. A missing percentage, or
        // any complement, gives 0.
        decimal Pct(decimal? percent) => complement ? 0m : (percent ?? 0m) / 100m;

        var inputs = Of(OfficialRow.Inputs);
        var fuel = Of(OfficialRow.Fuel);
        var energy = Of(OfficialRow.Energy);
        var water = Of(OfficialRow.Water);
        var materials = inputs + fuel + energy + water;

        var salaryDirect = Of(OfficialRow.DirectSalary);
        // Example: a direct salary of 200 with 9.09% vacation adds 18.18, so the salary total is
        // 218.18.
        var vacation = salaryDirect * Pct(sheet.VacationPercent);
        var salaryTotal = salaryDirect + vacation;

        var otherDirect = Of(OfficialRow.OtherDirect);
        var overheadShare = Pct(sheet.OverheadSalarySharePercent);

        // Each overhead bracket is a percentage of the salary total added to the row's own
        // entries. With 218.18 and 10%, the production form is 21.818.
        var productionForm = salaryTotal * Pct(sheet.ProductionOverheadPercent);
        var productionOverhead = Of(OfficialRow.ProductionOverhead) + productionForm;
        // The overhead salary share takes part of each form as indirect salary. At 40%, 21.818
        // gives 8.7272, which later bears payroll tax.
        var productionIndirect = productionForm * overheadShare;
        var adminForm = salaryTotal * Pct(sheet.AdminOverheadPercent);
        var adminOverhead = Of(OfficialRow.AdminOverhead) + adminForm;
        var adminIndirect = adminForm * overheadShare;
        var distributionForm = salaryTotal * Pct(sheet.DistributionOverheadPercent);
        var distribution = Of(OfficialRow.Distribution) + distributionForm;
        var distributionIndirect = distributionForm * overheadShare;

        var directCosts = materials + salaryTotal + otherDirect + productionOverhead;
        var financial = Of(OfficialRow.Financial);
        var payrollTax = (salaryTotal + productionIndirect + adminIndirect + distributionIndirect) *
                         Pct(sheet.PayrollTaxPercent);
        var taxes = Of(OfficialRow.Taxes);
        // Leaves out the sales tax, so this sum can serve for the provisional total below without
        // depending on the price.
        var totalCostAndExpenses = adminOverhead + distribution + financial + payrollTax + taxes;

        // The sales tax is levied on the adjusted unit price or, without one, on the price a first pass
        // under the entered margin gives.
        var salesTax = 0m;

        if (!complement && sheet.SalesTaxPercent is > 0m)
        {
            // Sales tax depends on the price, and the price depends on the total including sales
            // tax. The first pass breaks that loop. Example: 120 provisional at a 25% markup
            // prices at 150, and 10% tax adds 15.
            var provisionalTotal = R(directCosts + totalCostAndExpenses);

            // An adjusted unit price enters as-is.
            var priceBase = sheet.AdjustedUnitPrice
                ?? PriceOf(provisionalTotal, sheet.MarginPercent, formula).Price;
            salesTax = priceBase * Pct(sheet.SalesTaxPercent);
        }

        var taxBurden = payrollTax + taxes + salesTax;
        var totalExpenses = adminOverhead + distribution + financial + taxBurden;
        var totalCost = R(directCosts + totalExpenses);

        // A complement is priced without a margin, so its price is its total cost rounded to
        // cents.
        var (margin, price) = PriceOf(totalCost, complement ? null : sheet.MarginPercent, formula);

        return new OfficialCostRows(
            R(materials),
            R(inputs),
            R(fuel),
            R(energy),
            R(water),
            R(salaryTotal),
            R(otherDirect),
            R(productionOverhead),
            R(productionIndirect),
            R(directCosts),
            R(adminOverhead),
            R(adminIndirect),
            R(distribution),
            R(distributionIndirect),
            R(financial),
            0m,
            R(taxBurden),
            R(totalExpenses),
            totalCost,
            R(margin),
            price,
            complement ? null : sheet.AdjustedUnitPrice,
            R(salaryDirect),
            R(vacation));
    }

    // The margin and price for a total cost under the chosen formula. Without a margin the price is the
    // cost rounded to cents and the margin zero.
    private static (decimal Margin, decimal Price) PriceOf(
        decimal totalCostAndExpenses, decimal? marginPercent, CostMarginFormula formula)
    {
        // No margin: the margin is 0 and the price is the cost rounded to two decimals.
        if (marginPercent is not { } asked)
            return (0m, Math.Round(totalCostAndExpenses, 2));

        // The price is computed first, so a margin of 100% or more throws there before the
        // margin-on-price division below can divide by zero.
        var price = CalculateSuggestedPrice(totalCostAndExpenses, asked, formula);

        // Example with a cost of 80 and 20%: markup on cost gives a margin of 16 and a price of
        // 96, while margin on price gives a margin of 20 and a price of 100. The margin is left
        // unrounded here.
        var margin = formula switch
        {
            CostMarginFormula.MarkupOnCost => totalCostAndExpenses * asked / 100m,
            CostMarginFormula.MarginOnPrice => totalCostAndExpenses / (1m - asked / 100m) - totalCostAndExpenses,
            _ => throw new ArgumentOutOfRangeException(nameof(formula))
        };

        return (margin, price);
    }

    private static decimal CalculateSuggestedPrice(decimal totalUnitCost, decimal marginPercent, CostMarginFormula formula) =>
        formula switch
        {
            // Markup on cost: margin % of the cost, added on top.
            CostMarginFormula.MarkupOnCost =>
                Math.Round(totalUnitCost * (1m + marginPercent / 100m), 2),

            // Margin on price: margin % of the resulting price.
            CostMarginFormula.MarginOnPrice => marginPercent < 100m
                ? Math.Round(totalUnitCost / (1m - marginPercent / 100m), 2)
                : throw new InvalidOperationException(
                    "Margin-on-price formula requires a margin below 100%."),

            _ => throw new ArgumentOutOfRangeException(nameof(formula))
        };

    // The margin a priced sheet carries: the inverse of the forward pricing above, rounded to two
    // decimals. Null when the cost or the price is not positive.
    public decimal? DeriveMarginPercent(decimal totalUnitCost, decimal price, CostMarginFormula formula)
    {
        // A non-positive cost or price gives null, which also keeps both divisions below off a
        // zero divisor.
        if (totalUnitCost <= 0m || price <= 0m)
            return null;

        // Example with a cost of 80 and a price of 100: markup on cost derives 25, and margin on
        // price derives 20.
        var derived = formula switch
        {
            CostMarginFormula.MarkupOnCost => (price / totalUnitCost - 1m) * 100m,
            CostMarginFormula.MarginOnPrice => (1m - totalUnitCost / price) * 100m,
            _ => throw new ArgumentOutOfRangeException(nameof(formula))
        };

        return Math.Round(derived, 2);
    }
}
