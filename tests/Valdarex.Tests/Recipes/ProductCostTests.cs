/*
 * Tests how ProductCostResolver picks a product's cost and how ProductPriceService flags and
 * recalculates stored prices. The resolver uses the current sheet's total first. For a pack it
 * takes the unit product's cost times the units held. Failing both, it uses the newest lot at its
 * own applied rate, and returns null when nothing applies. World bundles the in-memory
 * repositories so each test fills only what it needs and builds a resolver over them.
 */
using Valdarex.Catalog.Entities;
using Valdarex.Catalog.Enums;
using Valdarex.Inventory.Entities;
using Valdarex.Recipes;
using Valdarex.Recipes.Entities;
using Valdarex.Recipes.Enums;
using Xunit;

namespace Valdarex.Tests.Recipes;

public class ProductCostTests
{
    private static readonly Guid Org = Guid.NewGuid();
    /// <summary>
    /// The base currency as an entity, since the resolver and the price service take a Currency,
    /// not just an id.
    /// </summary>
    private static readonly Currency Cup = new() { OrganizationId = Org, Code = "CUP", IsBase = true };
    /// <summary>
    /// The foreign currency exists only as an id; lots and prices refer to it, and its rates come
    /// from the lot or the rate list.
    /// </summary>
    private static readonly Guid Usd = Guid.NewGuid();

    /// <summary>
    /// Holds one set of in-memory stores per test. Resolver builds a new resolver over those same
    /// stores, so data added before the call is visible.
    /// </summary>
    private sealed class World
    {
        public InMemoryCostSheets Sheets { get; } = new();
        public InMemoryLotsAndCurrencies Stock { get; } = new() { Base = Cup };

        public InMemoryPrices Catalog { get; } = new();

        /// <summary>
        /// Stock fills two constructor slots because it implements both the lot and the currency
        /// repository.
        /// </summary>
        public ProductCostResolver Resolver() =>
            new(Sheets, new CostSheetCalculator(new FixedRatesConverter(), Sheets), Stock, Stock, Catalog);

        /// <summary>
        /// Adds a current, published version 1 sheet for the product. The 50% margin is present to
        /// show it doesn't change the resolved cost.
        /// </summary>
        public void CurrentSheet(Guid productId, params CostSheetLine[] lines)
        {
            var sheet = new CostSheet
            {
                OrganizationId = Org, Name = "Ficha", ProductId = productId, BaseCurrencyId = Cup.Id,
                Status = CostSheetStatus.Published, IsCurrent = true, VersionNumber = 1, MarginPercent = 50m,
            };
            sheet.Lines.AddRange(lines);
            Sheets.Sheets.Add(sheet);
        }

        /// <summary>
        /// FinalUnitCost is in CostCurrencyId, and AppliedRate is the rate the lot carries for
        /// turning that into the base currency.
        /// </summary>
        public void Lot(Guid productId, decimal cost, Guid currencyId, decimal rate, DateTime created) =>
            Stock.Lots.Add(new Lot
            {
                OrganizationId = Org, ProductId = productId, FinalUnitCost = cost, CostCurrencyId = currencyId,
                AppliedRate = rate, CreatedAt = created,
            });
    }

    private static CostSheetLine Ingredient(decimal cost, decimal yield = 1m) =>
        new() { Type = CostSheetLineType.Ingredient, CurrencyId = Cup.Id, TotalCost = cost, Yield = yield };

    [Fact]
    public async Task A_product_with_a_current_sheet_costs_what_the_sheet_totals_before_any_lot()
    {
        var w = new World();
        var bread = Guid.NewGuid();
        w.CurrentSheet(bread, Ingredient(12m), Ingredient(3m));
        // A lot at 99 exists, yet the sheet total 12 + 3 = 15 is what the resolver returns, margin
        // excluded.
        w.Lot(bread, 99m, Cup.Id, 1m, DateTime.UtcNow);

        var resolver = w.Resolver();

        Assert.Equal(15m, await resolver.ResolveAsync(Org, bread, CostMarginFormula.MarkupOnCost));
        // A breakdown built from a sheet carries only the base amount, with no lot currency or
        // original amount.
        Assert.Equal(new ProductCostBreakdown(15m), await resolver.ResolveBreakdownAsync(Org, bread, CostMarginFormula.MarkupOnCost));
        Assert.Equal(new Dictionary<Guid, decimal> { [bread] = 15m },
            await resolver.ResolveManyAsync(Org, [bread], CostMarginFormula.MarkupOnCost));
    }

    [Fact]
    public async Task A_pack_costs_its_unit_product_times_the_units_it_holds()
    {
        var w = new World();
        var bread = new Product { OrganizationId = Org, Name = "Pan" };
        // The dozen has no sheet of its own; PackOfProductId points at bread, so its cost is 12 ×
        // 2.5 = 30.
        var dozen = new Product { OrganizationId = Org, Name = "Docena", PackOfProductId = bread.Id, UnitsPerPack = 12m };
        w.Catalog.Products.AddRange([bread, dozen]);
        w.CurrentSheet(bread.Id, Ingredient(2.5m));

        var resolver = w.Resolver();

        Assert.Equal(30m, await resolver.ResolveAsync(Org, dozen.Id, CostMarginFormula.MarkupOnCost));
        Assert.Equal(new Dictionary<Guid, decimal> { [dozen.Id] = 30m },
            await resolver.ResolveManyAsync(Org, [dozen.Id], CostMarginFormula.MarkupOnCost));
    }

    [Fact]
    public async Task Without_a_sheet_that_can_be_costed_the_newest_lot_gives_the_cost_converted_at_its_own_rate()
    {
        var w = new World();
        var oil = Guid.NewGuid();
        var broken = Guid.NewGuid();
        var none = Guid.NewGuid();
        w.Lot(oil, 2m, Cup.Id, 1m, new DateTime(2026, 1, 1));
        // This lot is newer by CreatedAt, so it wins over the first. At 2.5 × 400.123 = 1000.3075,
        // the cost rounds to 1000.31.
        w.Lot(oil, 2.5m, Usd, 400.123m, new DateTime(2026, 2, 1));
        // A sheet whose line has no yield cannot be calculated: its lot speaks instead.
        w.CurrentSheet(broken, Ingredient(5m, yield: 0m));
        w.Lot(broken, 7m, Cup.Id, 1m, new DateTime(2026, 1, 1));

        var resolver = w.Resolver();

        Assert.Equal(1000.31m, await resolver.ResolveAsync(Org, oil, CostMarginFormula.MarkupOnCost));
        var breakdown = await resolver.ResolveBreakdownAsync(Org, oil, CostMarginFormula.MarkupOnCost);
        // The breakdown keeps the lot's own amount and currency beside the converted cost.
        Assert.Equal(new ProductCostBreakdown(1000.31m, 2.5m, Usd), breakdown);
        // TodayAt reprices the kept amount at a new rate: 2.5 × 500 = 1250.
        Assert.Equal(1250m, breakdown!.TodayAt(500m));
        Assert.Equal((2.5m, Usd), await resolver.ResolveFromLotInLotCurrencyAsync(Org, oil));
        // The broken sheet cannot be calculated, so its only lot gives 7 × 1 = 7.
        Assert.Equal(7m, await resolver.ResolveAsync(Org, broken, CostMarginFormula.MarkupOnCost));
        // A product with neither a sheet nor a lot has no cost.
        Assert.Null(await resolver.ResolveAsync(Org, none, CostMarginFormula.MarkupOnCost));
    }

    [Fact]
    public async Task The_price_service_flags_and_recalculates_the_prices_that_moved_with_their_entered_currency()
    {
        var prices = new InMemoryPrices();
        var moved = Guid.NewGuid();
        var still = Guid.NewGuid();
        // Each price was entered as a USD amount and stored as a base-currency price: 3 USD shown
        // at 1000 and 2 USD at 800.
        prices.Prices[moved] = [new ProductPrice { ProductId = moved, CurrencyId = Cup.Id, Price = 1000m, EnteredCurrencyId = Usd, EnteredAmount = 3m }];
        prices.Prices[still] = [new ProductPrice { ProductId = still, CurrencyId = Cup.Id, Price = 800m, EnteredCurrencyId = Usd, EnteredAmount = 2m }];
        prices.Rates.Add(new ExchangeRate { OrganizationId = Org, CurrencyId = Usd, BaseCurrencyId = Cup.Id, Rate = 403m });
        // The rounding step comes from the organization setting "price_rounding_step" in group
        // "app", stored as text.
        prices.Settings.Add(new Setting { OrganizationId = Org, Scope = SettingScope.Organization, Group = "app", Name = "price_rounding_step", Payload = "10" });
        // The one fake serves all four repositories the service asks for.
        var service = new ProductPriceService(prices, prices, prices, prices);

        var status = await service.GetStatusAsync(Org, Cup, [moved, still]);
        var result = await service.RecalculateAsync(Org, Cup, [moved, still]);

        // 3 × 403 = 1209 and 2 × 403 = 806, down to the step of 10.
        Assert.Equal((1200m, true), (status[moved].Calculated, status[moved].Differs));
        Assert.Equal((800m, false), (status[still].Calculated, status[still].Differs));
        Assert.Equal(new RecalculateResult(1, 1), result);
        // Exactly one batch was saved and it holds only the moved product. The unchanged price is
        // not written, and the entered currency and amount are kept on the new row.
        var saved = Assert.Single(Assert.Single(prices.SavedBatches));
        Assert.Equal((moved, 1200m, Usd, 3m),
            (saved.Key, saved.Value.Single().Price, saved.Value.Single().EnteredCurrencyId, saved.Value.Single().EnteredAmount));
    }
}
