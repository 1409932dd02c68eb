/*
 * Seeds the migrated database file directly with four sales over two UTC days. It reads the
 * delivered ones back through `SaleRepository` and builds the hourly report in UTC, so each sale's
 * hour is its delivery hour as stored.
 */
using Microsoft.Extensions.DependencyInjection;
using Valdarex.POS.Entities;
using Valdarex.POS.Enums;
using Valdarex.Tests.Data;
using Valdarex.Ui.Core.Infrastructure.Data;
using Valdarex.Ui.Core.Infrastructure.Data.Repositories;
using Valdarex.Ui.Core.Views.Reports;
using Xunit;

namespace Valdarex.Tests.Screens.Reports;

public sealed class HourlySalesReportTests : IDisposable
{
    private readonly NewDatabaseFile _file = new();
    private readonly Guid _org = Guid.NewGuid();

    public void Dispose() => _file.Dispose();

    /// <summary>
    /// Sales by hour over the migrated file: delivered sales of the range fall in the hour they
    /// were delivered, a pending order does not count, and the busiest hour, per-day average and
    /// share follow from the totals.
    /// </summary>
    [Fact]
    public async Task Delivered_sales_fall_in_their_delivery_hour()
    {
        await DatabaseBootstrapper.MigrateAsync(_file.Services);
        // UTC midnight, so hours of the day match `TimeZoneInfo.Utc` with no shift.
        var day = new DateTime(2026, 3, 2, 0, 0, 0, DateTimeKind.Utc);
        using (var scope = _file.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<ValdarexDbContext>();
            // Only adds to the context; all four sales are saved together below.
            void Sell(decimal total, DateTime? deliveredAt, SaleFulfilment fulfilment = SaleFulfilment.Delivered)
                => db.Sales.Add(new Sale
                {
                    OrganizationId = _org, AppliedExchangeRate = 1m, Total = total,
                    Fulfilment = fulfilment, DeliveredAt = deliveredAt,
                });
            Sell(10m, day.AddHours(9).AddMinutes(5));
            Sell(30m, day.AddHours(9).AddMinutes(50));
            Sell(20m, day.AddDays(1).AddHours(14));
            // Pending with no delivery time, so it is expected to stay out of the totals.
            Sell(99m, null, SaleFulfilment.Pending);
            await db.SaveChangesAsync();
        }

        using var read = _file.Services.CreateScope();
        var repository = new SaleRepository(read.ServiceProvider.GetRequiredService<ValdarexDbContext>());
        // Ends one tick before the third midnight, so both whole days are read.
        var sales = await repository.GetDeliveredInRangeAsync(_org, day, day.AddDays(2).AddTicks(-1));
        var result = HourlySalesReport.Build(sales, day, day.AddDays(1), TimeZoneInfo.Utc);

        // 10 + 30 + 20 = 60 over 3 sales on 2 days; hour 9 holds 40 and hour 14 holds 20, so 9 is
        // busiest and 14 quietest.
        Assert.Equal((3, 60m, 2, (int?)9, (int?)14), (result.Sales, result.Net, result.Days, result.BusiestHour, result.QuietestHour));
        var nine = result.Hours[9];
        // Hour 9: two sales, 10 + 30 = 40, and 40 / 2 days = 20 per day.
        Assert.Equal((2, 40m, 20m), (nine.Sales, nine.Net, nine.AveragePerDay));
        Assert.Equal(40m / 60m, nine.Share);
    }
}
