using Valdarex.Tests.Screens.Stock;
using Valdarex.Ui.Core.Views.Reports;
using Xunit;

namespace Valdarex.Tests.Screens.Reports;

/// <summary>The sales history over the day of trade: today's sale, its takings and what was collected.</summary>
public sealed class SalesHistoryScreenTests : IDisposable
{
    private readonly StockScreensHost _host = new();

    public void Dispose() => _host.Dispose();

    [Fact]
    public async Task Todays_sale_is_listed_with_what_it_sold_and_collected()
    {
        await ReportShop.OpenAsync(_host);
        var history = _host.Screen<ReportsViewModel>();

        await history.InitializeAsync();

        Assert.Equal(300m, history.Sales.Single().Total);
        Assert.Equal((1, 300m, 300m), (history.SaleCount, history.TotalSold, history.TotalCollected));
    }
}
