/*
 * Exercises CostSheetCalculator on sheets built with Sheet and Line. The tests cover how lines
 * fill the cost rows and price, the two margin formulas and their inverse, a refused margin and
 * unpriced sheets, a sheet's fixed rate taking precedence over the converter, and component lines
 * that pull in other sheets through InMemoryCostSheets. Sheets share one organization and one base
 * currency.
 */
using Valdarex.Recipes;
using Valdarex.Recipes.Entities;
using Valdarex.Recipes.Enums;
using Xunit;

namespace Valdarex.Tests.Recipes;

public class CostSheetCalculatorTests
{
    private static readonly Guid Org = Guid.NewGuid();
    private static readonly Guid Cup = Guid.NewGuid();

    private static CostSheet Sheet(params CostSheetLine[] lines)
    {
        var sheet = new CostSheet { OrganizationId = Org, Name = "Pan", BaseCurrencyId = Cup };
        sheet.Lines.AddRange(lines);
        return sheet;
    }

    /// <summary>
    /// Builds a line from only its total cost and yield; the energy line of 300 over a yield of 100
    /// costs 3 a unit, so the unit cost is total over yield.
    /// </summary>
    private static CostSheetLine Line(CostSheetLineType type, decimal totalCost, decimal yield = 1m, decimal? allocation = null) =>
        new() { Type = type, CurrencyId = Cup, TotalCost = totalCost, Yield = yield, AllocationPercent = allocation };

    [Fact]
    public async Task A_sheet_with_ingredient_labour_and_expense_lines_fills_the_official_rows_and_the_price()
    {
        var flour = new CostSheetLine { Type = CostSheetLineType.Ingredient, CurrencyId = Cup, Quantity = 2m, UnitPrice = 5m };
        var baker = new CostSheetLine { Type = CostSheetLineType.Labor, CurrencyId = Cup, Workers = 1m, TimeNormHours = 2m, HourlyWage = 10m };
        // Normalize derives each line's cost from its own fields: 2 × 5 = 10 for the flour and 1
        // worker × 2 hours × 10 = 20 for the baker, as the line costs asserted below show.
        flour.Normalize();
        baker.Normalize();
        var sheet = Sheet(
            flour,
            baker,
            Line(CostSheetLineType.Energy, 300m, yield: 100m),                   // 3 a unit
            Line(CostSheetLineType.Rent, 200m, yield: 100m, allocation: 50m));   // 1 a unit, admin overhead
        sheet.VacationPercent = 10m;
        sheet.ProductionOverheadPercent = 50m;
        sheet.PayrollTaxPercent = 10m;
        sheet.MarginPercent = 20m;

        var result = await new CostSheetCalculator(new FixedRatesConverter()).CalculateAsync(sheet, CostMarginFormula.MarkupOnCost);

        var rows = result.Rows;
        // Inputs of 10 plus energy of 3 make material of 13.
        Assert.Equal((10m, 3m, 13m), (rows.Inputs, rows.Energy, rows.Material));
        // Vacations are 10% of the 20 salary, which makes 22 of direct salary.
        Assert.Equal((20m, 2m, 22m), (rows.SalarySubtotal, rows.Vacations, rows.DirectSalary));
        // Production overhead is 50% of direct salary, so 11, and total cost is 13 + 22 + 11 = 46.
        Assert.Equal((11m, 46m), (rows.ProductionOverhead, rows.TotalCost));
        // Admin overhead is the rent's allocated 1, taxes are 10% of 22 = 2.2, and together they
        // make 3.2.
        Assert.Equal((1m, 2.2m, 3.2m), (rows.AdminOverhead, rows.Taxes, rows.TotalExpenses));
        // 46 + 3.2 = 49.2, and a 20% markup adds 9.84 for a price of 59.04.
        Assert.Equal((49.2m, 9.84m, 59.04m), (rows.TotalCostAndExpenses, rows.Profit, rows.Price));
        // Direct unit cost is the 10 of inputs, and added value is the rest: 49.2 − 10 = 39.2.
        Assert.Equal((49.2m, 59.04m, 10m, 39.2m),
            (result.TotalUnitCost, result.SuggestedPrice, result.DirectUnitCost, result.AddedValueUnitCost));
        Assert.Equal([10m, 20m, 3m, 1m], result.Lines.Select(l => l.UnitCostInBaseCurrency));
    }

    [Theory]
    [InlineData(CostMarginFormula.MarkupOnCost, 33.333, 13.33, 3.3333, 33.3)]
    [InlineData(CostMarginFormula.MarginOnPrice, 15, 11.76, 1.7647, 14.97)]
    public async Task Each_margin_formula_prices_the_cost_rounds_to_cents_and_derives_its_margin_back(
        CostMarginFormula formula, decimal margin, decimal price, decimal profit, decimal derived)
    {
        var sheet = Sheet(Line(CostSheetLineType.Ingredient, 10m));
        sheet.MarginPercent = margin;
        var calculator = new CostSheetCalculator(new FixedRatesConverter());

        var result = await calculator.CalculateAsync(sheet, formula);

        // With a cost of 10, a 33.333% markup gives 3.3333 of profit and a price of 13.3333, shown
        // as 13.33. A 15% margin on price gives 10 / 0.85 = 11.7647, shown as 11.76. The price is
        // rounded to cents, while the profit keeps four decimals.
        Assert.Equal((price, price, profit), (result.SuggestedPrice, result.Rows.Price, result.Rows.Profit));
        // Deriving back from the rounded price gives (13.33 − 10) / 10 = 33.3% and (11.76 − 10) /
        // 11.76 ≈ 14.97%, not the margin that was put in.
        Assert.Equal(derived, calculator.DeriveMarginPercent(10m, price, formula));
    }

    [Fact]
    public async Task A_margin_of_the_whole_price_is_refused_and_a_sheet_without_margin_prices_only_a_complement()
    {
        var calculator = new CostSheetCalculator(new FixedRatesConverter());
        var whole = Sheet(Line(CostSheetLineType.Ingredient, 10m));
        whole.MarginPercent = 100m;
        var product = Sheet(Line(CostSheetLineType.Ingredient, 10m));
        var complement = Sheet(Line(CostSheetLineType.Ingredient, 10m), Line(CostSheetLineType.Energy, 5m));
        complement.Kind = CostSheetKind.Complement;
        complement.ProductionOverheadPercent = 50m;

        // A 100% margin on price would divide the cost by 1 − 1 = 0, so it is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => calculator.CalculateAsync(whole, CostMarginFormula.MarginOnPrice));
        // A sheet that never sets MarginPercent gets no suggested price.
        Assert.Null((await calculator.CalculateAsync(product, CostMarginFormula.MarkupOnCost)).SuggestedPrice);
        // A complement keeps only its inputs and salary, with no percentages, and is priced at cost.
        var priced = await calculator.CalculateAsync(complement, CostMarginFormula.MarkupOnCost);
        // The energy row is 0, and both price and cost are the ingredient's 10, so the 5 of energy
        // and the 50% overhead leave no trace.
        Assert.Equal((10m, 10m, 0m), (priced.SuggestedPrice, priced.TotalUnitCost, priced.Rows.Energy));
    }

    [Fact]
    public async Task A_foreign_line_takes_the_sheets_fixed_rate_before_the_converters()
    {
        var usd = Guid.NewGuid();
        var eur = Guid.NewGuid();
        var converter = new FixedRatesConverter();
        converter.Rates[(usd, Cup)] = 999m;
        converter.Rates[(eur, Cup)] = 500m;
        var sheet = Sheet(
            new CostSheetLine { Type = CostSheetLineType.Ingredient, CurrencyId = usd, TotalCost = 2.5m },
            new CostSheetLine { Type = CostSheetLineType.Ingredient, CurrencyId = eur, TotalCost = 1m });
        // The sheet fixes the first currency at 400, overriding the converter's 999: 2.5 × 400 =
        // 1000. The other currency has no fixed rate, so the converter's 500 applies, and inputs
        // total 1500.
        CostSheetRates.Set(sheet, usd, 400m, new DateOnly(2026, 12, 1));

        var result = await new CostSheetCalculator(converter).CalculateAsync(sheet, CostMarginFormula.MarkupOnCost);

        Assert.Equal([1000m, 500m], result.Lines.Select(l => l.UnitCostInBaseCurrency));
        Assert.Equal(1500m, result.Rows.Inputs);
    }

    [Fact]
    public async Task A_component_line_brings_the_linked_sheets_lines_at_its_quantity_into_the_rows_of_their_type()
    {
        var sheets = new InMemoryCostSheets();
        var dough = Sheet(Line(CostSheetLineType.Ingredient, 4m), Line(CostSheetLineType.Labor, 1m));
        dough.Kind = CostSheetKind.Complement;
        dough.Name = "Masa";
        dough.VersionNumber = 3;
        var link = new CostSheetLine { Type = CostSheetLineType.Component, ComponentSheetId = dough.Id, Quantity = 2m, CurrencyId = Cup };
        var bread = Sheet(link, Line(CostSheetLineType.Ingredient, 1m));
        sheets.Sheets.AddRange([dough, bread]);

        var result = await new CostSheetCalculator(new FixedRatesConverter(), sheets).CalculateAsync(bread, CostMarginFormula.MarkupOnCost);

        var component = result.Lines.Single(l => l.LineId == link.Id);
        // Twice the dough gives material of 2 × 4 = 8, salary of 2 × 1 = 2 and a line cost of 10.
        Assert.Equal((8m, 2m, 10m), (component.ComponentMaterial, component.ComponentSalary, component.UnitCostInBaseCurrency));
        Assert.Equal((3, "Masa", 2), (component.ComponentVersionNumber, component.ComponentName, component.Parts.Count));
        // The 8 joins bread's own 1 in Inputs and the 2 lands in direct salary; with no
        // percentages set, the total is 9 + 2 = 11.
        Assert.Equal((9m, 2m, 11m), (result.Rows.Inputs, result.Rows.DirectSalary, result.TotalUnitCost));
    }

    [Fact]
    public async Task A_sheet_first_met_as_an_older_version_still_brings_its_own_components_where_a_deeper_sheet_uses_it()
    {
        var sheets = new InMemoryCostSheets();
        // Quantity is 1, so each linked sheet's cost enters once.
        CostSheetLine Use(CostSheet sheet) =>
            new() { Type = CostSheetLineType.Component, ComponentSheetId = sheet.Id, Quantity = 1m, CurrencyId = Cup };
        var flour = Sheet(Line(CostSheetLineType.Ingredient, 5m));
        var doughV1 = Sheet(Use(flour));
        var doughV2 = Sheet(Line(CostSheetLineType.Ingredient, 3m));
        doughV2.PreviousVersionId = doughV1.Id;
        var filling = Sheet(Use(doughV1));
        var cream = Sheet(Use(filling));
        var bread = Sheet(Use(doughV2), Use(cream));
        sheets.Sheets.AddRange([flour, doughV1, doughV2, filling, cream, bread]);

        var result = await new CostSheetCalculator(new FixedRatesConverter(), sheets).CalculateAsync(bread, CostMarginFormula.MarkupOnCost);

        // Bread gets 3 through doughV2 and 5 through cream, filling, doughV1 and flour. The total
        // of 8 shows that doughV1 still brings its flour even though its newer version was met
        // first.
        Assert.Equal((8m, 8m), (result.Rows.Inputs, result.TotalUnitCost));
    }
}
