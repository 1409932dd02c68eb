/*
 * Checks the dashboard over a shop that ReportShop opens with one sale and an open register. It
 * first checks the figures InitializeAsync loads, then closes a shift and opens it again through
 * the dashboard's register commands. Each form is answered by a fill registered on the host before
 * the command that shows it, and a form with no fill is cancelled. xUnit builds a new instance for
 * each test, and so a new host, which Dispose releases.
 */
using Valdarex.POS.Abstractions;
using Valdarex.POS.Enums;
using Valdarex.Tests.Screens.Reports;
using Valdarex.Tests.Screens.Stock;
using Valdarex.Ui.Core.Views.Dashboard;
using Valdarex.Ui.Core.Views.Shifts;
using Xunit;

namespace Valdarex.Tests.Screens.Dashboard;

/// <summary>The dashboard and the shifts it opens and closes per register, over a day of trade.</summary>
public sealed class DashboardScreenTests : IDisposable
{
    private readonly StockScreensHost _host = new();

    public void Dispose() => _host.Dispose();

    [Fact]
    public async Task The_dashboard_shows_the_days_takings_profit_last_sale_low_stock_and_the_open_register()
    {
        await ReportShop.OpenAsync(_host);
        var dashboard = _host.Screen<DashboardViewModel>();

        await dashboard.InitializeAsync();

        Assert.Equal("1", dashboard.SalesTodayText);
        Assert.Contains("300", dashboard.RevenueCupText);
        Assert.Contains("297", dashboard.ProfitTodayText);
        Assert.Equal("Arroz ×3", dashboard.RecentSales.Single().Items);
        Assert.Equal(["Frijol"], dashboard.LowStockItems.Select(i => i.Name));
        Assert.True(dashboard.Registers.Single().IsOpen);
    }

    [Fact]
    public async Task A_register_closed_with_its_cash_counted_and_opened_again_from_the_dashboard()
    {
        var shop = await ReportShop.OpenAsync(_host);
        var dashboard = _host.Screen<DashboardViewModel>();
        await dashboard.InitializeAsync();
        var register = dashboard.Registers.Single();
        var shifts = _host.Get<IShiftRepository>();

        _host.Fills<CloseShiftDialogViewModel>(form =>
        {
            // The cash row expecting 300 is counted at 290, so the stored difference is 290 − 300
            // = −10.
            form.Rows.Single(r => r.ExpectedFormatted.Contains("300")).ActualAmount = 290m;
            form.ConfirmCommand.Execute(null);
        });
        await dashboard.CloseShiftForRegisterCommand.ExecuteAsync(register);

        // The shift id comes from the register as it was before the close, and the stored shift is
        // read back by that id.
        var closed = (await shifts.GetByIdAsync(register.ShiftId!.Value))!;
        Assert.Equal(ShiftStatus.Closed, closed.Status);
        Assert.Equal(-10m, closed.CashCounts.Single(c => c.ActualAmount == 290m).Difference);
        Assert.False(dashboard.Registers.Single().IsOpen);

        _host.Fills<OpenShiftDialogViewModel>(form =>
        {
            // The first currency opens with 50, which is the total the last assertion checks.
            form.Amounts[0].Amount = 50m;
            form.ConfirmCommand.Execute(null);
        });
        await dashboard.OpenShiftForRegisterCommand.ExecuteAsync(dashboard.Registers.Single());

        var reopened = dashboard.Registers.Single();
        Assert.True(reopened.IsOpen);
        Assert.Equal(50m, (await shifts.GetByIdAsync(reopened.ShiftId!.Value))!.CashCounts.Sum(c => c.InitialAmount));
    }
}
