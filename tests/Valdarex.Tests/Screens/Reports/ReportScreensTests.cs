/*
 * One shop's day of trade from `ReportShop` is opened once and shared by every test in the class
 * through xUnit's class fixture. Each report is reached by clicking its card on the hub, as
 * `OpenAsync` does. `ConsoleScreens.CurrentViewModel` shows which screen the navigation landed on.
 * The expected figures trace back to the seed: rice has 10 bought at 1, 3 sold at 100 and 1
 * written off, leaving 6. Beans have 4 bought at 1 and none sold.
 */
using Microsoft.Extensions.DependencyInjection;
using Valdarex.HeadlessShell;
using Valdarex.Inventory;
using Valdarex.Inventory.Abstractions;
using Valdarex.Inventory.Enums;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Views.Nomenclators;
using Valdarex.Tests.Screens.Stock;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Views.Reports;
using Valdarex.Ui.Core.Views.Stock;
using Xunit;

namespace Valdarex.Tests.Screens.Reports;

/// <summary>One shop's day of trade (<see cref="ReportShop"/>), read by the reports the hub opens.</summary>
public sealed class ReportShopFixture : IAsyncLifetime
{
    public StockScreensHost Host { get; } = new();

    public ReportShop Shop { get; private set; } = null!;

    /// <summary>
    /// xUnit runs this before the class's first test, so `Shop` is set by the time any test reads
    /// it.
    /// </summary>
    public async Task InitializeAsync() => Shop = await ReportShop.OpenAsync(Host);

    public Task DisposeAsync()
    {
        Host.Dispose();
        return Task.CompletedTask;
    }
}

/// <summary>
/// The reports hub and the reports it opens: each opened from its card, as the
/// navigation builds it from the container, loaded as its page loads it, over the same day of trade.
/// </summary>
public sealed class ReportScreensTests(ReportShopFixture world) : IClassFixture<ReportShopFixture>
{
    private StockScreensHost Host => world.Host;
    private ReportShop Shop => world.Shop;
    /// <summary>
    /// Resolved from the host on each use, so each read gives whatever navigation currently shows.
    /// </summary>
    private ConsoleScreens Screens => Host.Services.GetRequiredService<ConsoleScreens>();

    /// <summary>Clicks the hub's card for <typeparamref name="T"/> and loads the screen it opens.</summary>
    private async Task<T> OpenAsync<T>() where T : class
    {
        var hub = Host.Screen<ReportsHubViewModel>();
        // The card is picked by its position in `CardOrder`, so that array has to follow the hub's
        // order; the first test checks it does.
        hub.Cards[Array.IndexOf(CardOrder, typeof(T))].OpenCommand.Execute(null);
        var screen = Assert.IsType<T>(Screens.CurrentViewModel);
        // `T` is only known to be a class, so the parameterless `InitializeAsync` is found by
        // reflection and its returned task awaited.
        await (Task)typeof(T).GetMethod("InitializeAsync", Type.EmptyTypes)!.Invoke(screen, null)!;
        return screen;
    }

    /// <summary>
    /// The order in which the hub lists its cards.
    /// </summary>
    private static readonly Type[] CardOrder =
    [
        typeof(AvailableProductsViewModel), typeof(ProductControlViewModel), typeof(SalesTallySheetViewModel),
        typeof(SalesByProductViewModel), typeof(SalesByDayViewModel), typeof(SalesByHourViewModel),
        typeof(InventoryValueViewModel), typeof(PeriodResultViewModel), typeof(BusinessGrowthViewModel),
        typeof(SlowMovingViewModel), typeof(WriteOffReportViewModel), typeof(StockLookupViewModel),
    ];

    /// <summary>
    /// `Single` throws unless exactly one KPI carries the label.
    /// </summary>
    private static string Kpi(TabularReportViewModel report, string label) => report.Kpis.Single(k => k.Label == label).Value;

    [Fact]
    public void The_owner_sees_a_card_for_every_report_and_each_opens_its_screen()
    {
        var hub = Host.Screen<ReportsHubViewModel>();
        var opened = new List<Type>();
        foreach (var card in hub.Cards)
        {
            card.OpenCommand.Execute(null);
            opened.Add(Screens.CurrentViewModel!.GetType());
        }

        Assert.Equal(CardOrder, opened);
    }

    [Fact]
    public async Task Available_products_lists_what_is_in_stock_at_its_price()
    {
        var report = await OpenAsync<AvailableProductsViewModel>();

        // Rice is priced at 100; beans were never priced, so they show null.
        Assert.Equal([("Arroz", 100m), ("Frijol", (decimal?)null)], report.Rows.Select(r => (r.Name, r.PriceValue)));
    }

    [Fact]
    public async Task Product_control_lists_each_lot_and_takes_an_expiry_date_from_its_drawer()
    {
        var report = await OpenAsync<ProductControlViewModel>();
        var rice = report.Rows.Single(r => r.ProductId == Shop.Rice.Id);
        // Three days ahead counts as `ExpiryState.Soon`.
        var soon = DateTime.Today.AddDays(3);

        // Lines for the drawer to read: set the date field, then run its confirm command.
        Host.Types($"set ExpiresOn {soon:yyyy-MM-dd}", "run Confirm");
        await report.EditDatesCommand.ExecuteAsync(rice);

        Assert.Equal(ExpiryState.Soon, report.Rows.Single(r => r.ProductId == Shop.Rice.Id).State);
        using var read = Host.Services.CreateScope();
        var lot = await read.ServiceProvider.GetRequiredService<ILotRepository>().GetByIdAsync(rice.LotId);
        // The stored expiry is a `DateOnly`, so only the date part of the typed value is compared.
        Assert.Equal(DateOnly.FromDateTime(soon), lot!.ExpiresOn);
    }

    [Fact]
    public async Task Product_control_shows_a_lot_at_what_is_left_after_the_sale_and_the_write_off()
    {
        var report = await OpenAsync<ProductControlViewModel>();

        // 10 bought − 3 sold − 1 written off = 6.
        Assert.Equal(6m, report.Rows.Single(r => r.ProductId == Shop.Rice.Id).Quantity);
    }

    [Fact]
    public async Task The_tally_sheet_shows_the_stock_left_after_the_sale_and_the_write_off()
    {
        var report = await OpenAsync<SalesTallySheetViewModel>();

        // Beans keep all 4, since none were sold or written off.
        Assert.Equal([("Arroz", 6m), ("Frijol", 4m)], report.Rows.Select(r => (r.Name, r.Stock)));
    }

    [Fact]
    public async Task Sales_by_product_shows_the_quantity_takings_and_cost_of_what_was_sold_and_its_tickets()
    {
        var report = await OpenAsync<SalesByProductViewModel>();
        var rice = report.Rows.Single();

        // 3 units at 100 = 300 taken; 3 units at cost 1 = 3; 300 − 3 = 297.
        Assert.Equal(("Arroz", 3m, 300m, 3m, 297m), (rice.Name, rice.Source.Quantity, rice.Source.Net, rice.Source.Cost, rice.Source.Profit));
        await report.ShowTicketsCommand.ExecuteAsync(rice);
        // The day has one sale, so one ticket.
        Assert.Single(report.Tickets);
    }

    [Fact]
    public async Task Sales_by_day_puts_the_days_takings_on_today()
    {
        var report = await OpenAsync<SalesByDayViewModel>();

        Assert.Equal(300m, report.Bars.Single(b => b.IsToday).Sales);
        // The total text uses the current culture's "N2" format, so the expected value is
        // formatted the same way.
        Assert.Equal(300m.ToString("N2"), report.TotalText);
    }

    [Fact]
    public async Task Sales_by_hour_puts_the_takings_in_the_hour_of_the_sale()
    {
        var report = await OpenAsync<SalesByHourViewModel>();

        Assert.Equal(300m.ToString("N2"), Kpi(report, "Str_SalesByHour_KpiTotal"));
        // All 300 falls in the one hour of the sale.
        Assert.Equal(300m, report.Bars.Single(b => b.Sales > 0).Sales);
    }

    [Fact]
    public async Task Sales_rung_on_a_register_since_deactivated_still_count_for_its_store_by_day_and_by_hour()
    {
        // Uses its own host, so deactivating the register does not change the shared fixture's
        // data.
        using var host = new StockScreensHost();
        var shop = await ReportShop.OpenAsync(host);
        await host.Get<LocationService>().CreateAsync(shop.Org, "Almacén", LocationKind.Warehouse);
        var registers = host.Screen<CashRegistersViewModel>();
        await registers.InitializeAsync();
        // Queued as the typed answer for the toggle to read before deactivating the only register.
        host.Types("y");
        await registers.ToggleActiveCommand.ExecuteAsync(registers.Registers.Single());
        var viewing = host.Get<ViewingLocation>();
        await viewing.LoadAsync();
        // The store is chosen from the viewing options, so both reports are scoped to it.
        viewing.Selected = viewing.Options.Single(o => o.LocationId == shop.Store.Id);

        var byDay = host.Screen<SalesByDayViewModel>();
        await byDay.InitializeAsync();
        var byHour = host.Screen<SalesByHourViewModel>();
        await byHour.InitializeAsync();

        Assert.Equal(300m.ToString("N2"), byDay.TotalText);
        Assert.Equal(300m.ToString("N2"), Kpi(byHour, "Str_SalesByHour_KpiTotal"));
    }

    [Fact]
    public async Task Inventory_value_counts_the_stock_at_cost_and_at_price_and_the_days_sales()
    {
        var report = await OpenAsync<InventoryValueViewModel>();

        // At cost: 6 rice + 4 beans at 1 = 10. At price: 6 × 100 = 600, since the beans have no
        // price.
        Assert.Equal((10m.ToString("N2"), 600m.ToString("N2")),
            (Kpi(report, "Str_InventoryValue_KpiCost"), Kpi(report, "Str_InventoryValue_KpiPrice")));
        // The day's takings 300, their cost 3 and the 297 left.
        Assert.Equal([300m.ToString("N2"), 3m.ToString("N2"), 297m.ToString("N2")], report.BlockKpis.Select(k => k.Value));
    }

    [Fact]
    public async Task The_period_result_takes_the_cost_of_sales_and_the_write_off_from_the_takings()
    {
        var report = await OpenAsync<PeriodResultViewModel>();

        // 300 − 3 cost of sales − 1 for the spoiled bag at cost = 296.
        Assert.Equal((300m, 3m, 1m, 296m), (report.Current!.Sales, report.Current.Cost, report.Current.TotalWriteOffs, report.Current.Result));
    }

    [Fact]
    public async Task Business_growth_values_the_stock_and_sends_the_user_to_slow_moving_stock()
    {
        var report = await OpenAsync<BusinessGrowthViewModel>();

        // The same 10 as the inventory valued at cost.
        Assert.Equal(10m.ToString("N2"), Kpi(report, "Str_Growth_KpiInventory"));
        report.OpenSlowMovingCommand.Execute(null);
        Assert.IsType<SlowMovingViewModel>(Screens.CurrentViewModel);
    }

    [Fact]
    public async Task Slow_moving_stock_tells_the_unsold_beans_from_the_slow_rice()
    {
        var report = await OpenAsync<SlowMovingViewModel>();

        // Each class shows "count · quantity": the beans have one product with 4 unsold units, and
        // the rice one product with 6 units.
        Assert.Equal(("1 · " + 4m.ToString("N2"), "1 · " + 6m.ToString("N2")),
            (Kpi(report, "Str_SlowMoving_ClassNoMovement"), Kpi(report, "Str_SlowMoving_ClassSlow")));
    }

    [Fact]
    public async Task The_write_off_report_lists_the_spoiled_bag_under_its_reason()
    {
        var report = await OpenAsync<WriteOffReportViewModel>();

        var row = Assert.Single(report.Rows);
        // One document for one bag, listed under its reason and the store.
        Assert.Equal(("Vencido", Shop.Store.Name, "1"), (row.Reason, row.Place, row.QuantityText));
        Assert.Equal(("Vencido", 1), (report.Summary.Single().Key, report.Summary.Single().Documents));
    }

    [Fact]
    public async Task Stock_lookup_lists_each_product_and_opens_its_lots_and_movements()
    {
        var report = await OpenAsync<StockLookupViewModel>();
        Assert.Equal([("Arroz", 6m), ("Frijol", 4m)], report.Results.Select(r => (r.Name, r.Total)));

        await report.OpenCommand.ExecuteAsync(report.Results[0]);

        Assert.Equal(6m, report.Lots.Sum(l => l.Quantity));
        // Rice movements: +10 bought, −3 sold, −1 written off, sorted so their order does not
        // matter.
        Assert.Equal([-3m, -1m, 10m], report.Movements.Select(m => m.Quantity).Order());
    }
}
