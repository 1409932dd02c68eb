using Microsoft.Extensions.DependencyInjection;
using Valdarex.HeadlessShell;
using Valdarex.Tests.Screens.Stock;
using Valdarex.Ui.Core.Views.Reports;
using Xunit;

namespace Valdarex.Tests.Screens.Reports;

/// <summary>The reports hub (J33) and the reports it opens (J34-J45), over a business made by the install wizard.</summary>
public sealed class ReportScreensTests : IDisposable
{
    private readonly StockScreensHost _host = new();

    public void Dispose() => _host.Dispose();

    [Fact]
    public async Task Every_card_the_owner_sees_opens_its_report()
    {
        await _host.InstallAsync();
        var hub = _host.Screen<ReportsHubViewModel>();
        var screens = _host.Services.GetRequiredService<ConsoleScreens>();

        foreach (var card in hub.Cards) card.OpenCommand.Execute(null);

        Assert.Equal(12, hub.Cards.Count);
        Assert.Equal(
            ["AvailableProductsViewModel", "ProductControlViewModel", "SalesTallySheetViewModel", "SalesByProductViewModel",
             "SalesByDayViewModel", "SalesByHourViewModel", "InventoryValueViewModel", "PeriodResultViewModel",
             "BusinessGrowthViewModel", "SlowMovingViewModel", "WriteOffReportViewModel", "StockLookupViewModel"],
            screens.Shown);
    }
}
