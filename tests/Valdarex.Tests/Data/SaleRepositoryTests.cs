/*
 * Checks product sales reporting over a migrated SQLite file. Sales and lot movements are seeded
 * in one scope, then read in a new scope through SaleRepository.GetProductSalesAsync and merged by
 * ProductSalesCombiner. The numbers show which sales fall inside the range and how cost comes from
 * the lot movements tied to a sale.
 */
using Microsoft.Extensions.DependencyInjection;
using Valdarex.Inventory.Entities;
using Valdarex.Inventory.Enums;
using Valdarex.POS;
using Valdarex.POS.Entities;
using Valdarex.POS.Enums;
using Valdarex.Ui.Core.Infrastructure.Data;
using Valdarex.Ui.Core.Infrastructure.Data.Repositories;
using Xunit;

namespace Valdarex.Tests.Data;

public sealed class SaleRepositoryTests : IDisposable
{
    private readonly NewDatabaseFile _file = new();
    /// <summary>
    /// Every seeded row belongs to this organization, which the filter also names.
    /// </summary>
    private readonly Guid _org = Guid.NewGuid();

    public void Dispose() => _file.Dispose();

    /// <summary>
    /// Sales by product over the migrated file: delivered sales in the range count, an order
    /// still pending and a sale delivered before the range do not; a product whose sale used no
    /// lot has no cost.
    /// </summary>
    [Fact]
    public async Task Product_sales_count_delivered_sales_in_range_with_the_cost_of_their_lots()
    {
        await DatabaseBootstrapper.MigrateAsync(_file.Services);
        var from = new DateTime(2026, 3, 1, 0, 0, 0, DateTimeKind.Utc);
        var costed = Guid.NewGuid();
        var uncosted = Guid.NewGuid();
        using (var scope = _file.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<ValdarexDbContext>();
            // A single lot with a unit cost of 2 at a rate of 1 supplies every costed sale.
            var lot = new Lot { OrganizationId = _org, ProductId = costed, Code = "L1", FinalUnitCost = 2m, AppliedRate = 1m };
            db.Lots.Add(lot);
            // Local helper that adds one sale with one line at 5 per unit. For the costed product
            // it also adds a lot movement with a negative quantity, since the sale takes units out
            // of the lot, pointing back at the sale by id.
            Sale Sell(Guid product, decimal units, DateTime? deliveredAt, SaleFulfilment fulfilment = SaleFulfilment.Delivered)
            {
                var sale = new Sale { OrganizationId = _org, AppliedExchangeRate = 1m, Fulfilment = fulfilment, DeliveredAt = deliveredAt };
                sale.Items.Add(new SaleItem { SaleId = sale.Id, ProductId = product, Quantity = units, UnitPrice = 5m, Subtotal = 5m * units });
                db.Sales.Add(sale);
                if (product == costed)
                    db.LotMovements.Add(new LotMovement { LotId = lot.Id, Type = LotMovementType.Sale, Quantity = -units, ReferenceType = "Sale", ReferenceId = sale.Id });
                return sale;
            }
            Sell(costed, 3m, from.AddHours(1));
            Sell(costed, 1m, from.AddHours(2));
            // A pending order has no delivery time, so it falls outside any range.
            Sell(costed, 7m, null, SaleFulfilment.Pending);
            // Delivered the day before the range starts, so it is excluded.
            Sell(costed, 9m, from.AddDays(-1));
            Sell(uncosted, 2m, from.AddHours(3));
            await db.SaveChangesAsync();
        }

        using var read = _file.Services.CreateScope();
        var repository = new SaleRepository(read.ServiceProvider.GetRequiredService<ValdarexDbContext>());
        // The range runs for one day from its start.
        var lines = ProductSalesCombiner.Combine(
            await repository.GetProductSalesAsync(new ProductSalesFilter(_org, from, from.AddDays(1)), withCost: true));

        var sold = Assert.Single(lines, l => l.ProductId == costed);
        // Only the 3- and 1-unit sales count: 4 units, 2 tickets, net 4 × 5 = 20, and cost 4 × 2 =
        // 8.
        Assert.Equal((4m, 2, 20m, (decimal?)8m), (sold.Quantity, sold.Tickets, sold.Net, sold.Cost));
        // With no lot movement behind its sale, the cost is unknown rather than zero.
        Assert.Null(Assert.Single(lines, l => l.ProductId == uncosted).Cost);
    }
}
