/*
 * Seeds one category, product and lot (unit cost 2) with two delivered sales, one of them at cost,
 * each with its sale lot movement. It then builds the sales-by-product report with cost over that
 * day, once by product and once by category. Both runs must agree on net, cost and profit.
 */
using Microsoft.Extensions.DependencyInjection;
using Valdarex.Catalog.Entities;
using Valdarex.Inventory.Entities;
using Valdarex.Inventory.Enums;
using Valdarex.POS.Entities;
using Valdarex.POS.Enums;
using Valdarex.Tests.Data;
using Valdarex.Ui.Core.Infrastructure.Data;
using Valdarex.Ui.Core.Infrastructure.Data.Repositories;
using Valdarex.Ui.Core.Views.Reports;
using Xunit;

namespace Valdarex.Tests.Screens.Reports;

public sealed class SalesByProductReportTests : IDisposable
{
    private readonly NewDatabaseFile _file = new();
    private readonly Guid _org = Guid.NewGuid();

    public void Dispose() => _file.Dispose();

    /// <summary>
    /// Sales by category with cost over the migrated file: a sale made at cost counts in the net,
    /// is reported as the at-cost net, and stays out of the profit and margin of its category, as it
    /// does by product.
    /// </summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task A_sale_at_cost_stays_out_of_the_profit(bool byCategory)
    {
        await DatabaseBootstrapper.MigrateAsync(_file.Services);
        var day = new DateTime(2026, 3, 2, 0, 0, 0, DateTimeKind.Utc);
        using (var scope = _file.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<ValdarexDbContext>();
            var category = new Category { OrganizationId = _org, Name = "Bebidas" };
            // Rows are linked by their `Id`s before anything is saved, and all of them go in with
            // one `SaveChanges`.
            var product = new Product { OrganizationId = _org, Name = "Agua", CategoryId = category.Id };
            // Cost 2 at a rate of 1, so each unit costs 2 in the base currency.
            var lot = new Lot { OrganizationId = _org, ProductId = product.Id, Code = "L1", FinalUnitCost = 2m, AppliedRate = 1m };
            db.AddRange(category, product, lot);
            void Sell(decimal units, decimal price, bool atCost)
            {
                var sale = new Sale
                {
                    OrganizationId = _org, AppliedExchangeRate = 1m, AtCost = atCost,
                    Fulfilment = SaleFulfilment.Delivered, DeliveredAt = day.AddHours(10),
                };
                sale.Items.Add(new SaleItem { SaleId = sale.Id, ProductId = product.Id, Quantity = units, UnitPrice = price, Subtotal = price * units });
                db.Sales.Add(sale);
                // A negative sale movement on the lot, referring to the sale by its `Id`, ties the
                // units sold to the lot's cost.
                db.LotMovements.Add(new LotMovement { LotId = lot.Id, Type = LotMovementType.Sale, Quantity = -units, ReferenceType = "Sale", ReferenceId = sale.Id });
            }
            // 3 units at 5 = 15 at the normal price.
            Sell(3m, 5m, atCost: false);
            // 1 unit sold at 2, its cost price.
            Sell(1m, 2m, atCost: true);
            await db.SaveChangesAsync();
        }

        using var read = _file.Services.CreateScope();
        var db2 = read.ServiceProvider.GetRequiredService<ValdarexDbContext>();
        var report = new SalesByProductReport(
            new SaleRepository(db2), new ProductRepository(db2), new CategoryRepository(db2),
            new UnitOfMeasureRepository(db2), new LotMovementRepository(db2), new LotRepository(db2));
        // The same day as start and end, which covers both sales delivered at 10:00.
        var result = await report.BuildAsync(new SalesByProductRequest(
            _org, day, day, ByCategory: byCategory, WithCost: true, Culture: System.Globalization.CultureInfo.InvariantCulture));

        var row = Assert.Single(result.Rows);
        // Net 15 + 2 = 17; cost of all 4 units is 4 × 2 = 8; profit leaves out the 2 taken at
        // cost: 15 − 8 = 7.
        Assert.Equal((17m, (decimal?)8m, (decimal?)7m), (row.Net, row.Cost, row.Profit));
        // Only the at-cost sale's 2 is reported as the at-cost net.
        Assert.Equal(2m, result.AtCostNet);
    }
}
