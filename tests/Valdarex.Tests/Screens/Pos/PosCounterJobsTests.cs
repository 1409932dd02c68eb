/*
 * Exercises the POS counter over the shop ReportShop opens. It closes and reopens a shift in two
 * currencies, withdraws cash, moves and pins tiles, adjusts a price, caps the cart at the stock on
 * hand and brings stock from a warehouse. The counter's own forms, built through CounterAsync, are
 * answered with forms.Fill. Forms that go through the host's dialog service are answered with
 * _host.Fills or _host.Types, each registered before the command that shows its form. Several
 * tests open a further screen afterwards, so what they check is what a new screen reads from
 * storage.
 */
using Microsoft.Extensions.DependencyInjection;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Inventory;
using Valdarex.Inventory.Abstractions;
using Valdarex.Inventory.Enums;
using Valdarex.POS.Abstractions;
using Valdarex.POS.Enums;
using Valdarex.Tests.Screens.Reports;
using Valdarex.Tests.Screens.Stock;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Views.POS;
using Valdarex.Ui.Core.Views.Products;
using Valdarex.Ui.Core.Views.Shifts;
using Valdarex.Ui.Core.Views.Transfers;
using Xunit;

namespace Valdarex.Tests.Screens.Pos;

/// <summary>
/// What the counter does besides selling, over a day of trade: its shift, the cash moved in
/// and out of the drawer, the grid's order, a price set from a tile and stock
/// brought to the counter from another place.
/// </summary>
public sealed class PosCounterJobsTests : IDisposable
{
    private readonly StockScreensHost _host = new();

    public void Dispose() => _host.Dispose();

    /// <summary>
    /// Builds the counter and its cash withdrawal flow over the same PosForms, so fills given to
    /// forms answer the forms of both.
    /// </summary>
    private async Task<(ReportShop Shop, PosViewModel Pos, PosForms Forms)> CounterAsync()
    {
        var shop = await ReportShop.OpenAsync(_host);
        var forms = PosForms.Over(_host);
        var pos = PosForms.Screen<PosViewModel>(_host, forms, PosForms.Screen<CashWithdrawalFlow>(_host, forms));
        await pos.InitializeAsync();
        return (shop, pos, forms);
    }

    [Fact]
    public async Task The_shift_closed_at_the_counter_stops_checkout_and_one_opened_there_in_two_currencies_closes_there_with_no_difference()
    {
        var (shop, pos, _) = await CounterAsync();
        // The open shift's id is kept now, and after the close the shift is read back by that id.
        var closing = (await _host.Get<ICurrentRegister>().GetOpenShiftAsync(shop.Org))!.Id;

        _host.Fills<CloseShiftDialogViewModel>(form =>
        {
            // The cash row expecting 300 is counted at exactly 300.
            form.Rows.Single(r => r.ExpectedFormatted.Contains("300")).ActualAmount = 300m;
            form.ConfirmCommand.Execute(null);
        });
        await pos.CloseShiftCommand.ExecuteAsync(null);

        Assert.False(pos.HasActiveShift);
        Assert.Equal(ShiftStatus.Closed, (await _host.Get<IShiftRepository>().GetByIdAsync(closing))!.Status);

        var cup = (await _host.Get<ICurrencyRepository>().GetBaseAsync(shop.Org))!;
        // Single assumes the shop has exactly one non-base currency, used here as dollars.
        var usd = (await _host.Get<ICurrencyRepository>().GetAllAsync(shop.Org)).Single(c => !c.IsBase);
        _host.Fills<OpenShiftDialogViewModel>(form =>
        {
            form.Amounts.Single(a => a.CurrencyId == cup.Id).Amount = 1000m;
            form.Amounts.Single(a => a.CurrencyId == usd.Id).Amount = 20m;
            form.ConfirmCommand.Execute(null);
        });
        await pos.OpenShiftCommand.ExecuteAsync(null);

        Assert.True(pos.HasActiveShift, pos.StatusMessage);
        var opened = (await _host.Get<ICurrentRegister>().GetOpenShiftAsync(shop.Org))!;
        // Opening amounts are summed as plain numbers across currencies: 1000 plus 20 gives 1020.
        Assert.Equal(1020m, opened.CashCounts.Sum(c => c.InitialAmount));

        // Two bags of rice (200) paid 50 in dollars and 150 in pesos.
        var rice = pos.Products.Single(p => p.Product.Id == shop.Rice.Id);
        await pos.AddToCartCommand.ExecuteAsync(rice);
        await pos.AddToCartCommand.ExecuteAsync(rice);
        _host.Fills<CheckoutDialogViewModel>(form =>
        {
            // The first payment line is switched to dollars for 50, then a second cash line is
            // added and left as the form fills it before confirming.
            var dollars = form.Composer.Lines.Single();
            dollars.SelectedCurrency = dollars.CurrencyOptions.Single(o => o.CurrencyId == usd.Id);
            dollars.Amount = 50m;
            form.Composer.AddCashLineCommand.Execute(null);
            form.ConfirmCommand.Execute(null);
        });
        await pos.CheckoutCommand.ExecuteAsync(null);
        Assert.False(pos.StatusIsError, pos.StatusMessage);

        // Back at the counter later, in a screen of its own as the shell opens it, the cashier
        // counts exactly what the close form expects: opening cash plus cash sales.
        using var later = _host.Services.CreateScope();
        // A second PosViewModel from a fresh scope has to find the open shift from stored data,
        // not from the first screen's state.
        var counter = ActivatorUtilities.CreateInstance<PosViewModel>(later.ServiceProvider);
        await counter.InitializeAsync();
        // Confirming without edits keeps the counts the form fills in by itself; the assertion
        // below shows they equal what it expects.
        _host.Fills<CloseShiftDialogViewModel>(form => form.ConfirmCommand.Execute(null));
        await counter.CloseShiftCommand.ExecuteAsync(null);

        var stored = (await later.ServiceProvider.GetRequiredService<IShiftRepository>().GetByIdAsync(opened.Id))!;
        Assert.Equal(ShiftStatus.Closed, stored.Status);
        // Expected base currency is 1000 opening plus 150 paid, 1150, and dollars are 20 plus 50,
        // 70, both with no difference. Ordering by the bool puts the base currency (false) before
        // dollars (true).
        Assert.Equal([(cup.Id, 1150m, 0m), (usd.Id, 70m, 0m)],
            stored.CashCounts.OrderBy(c => c.CurrencyId == usd.Id).Select(c => (c.CurrencyId, c.ActualAmount, c.Difference)));
    }

    [Fact]
    public async Task Cash_taken_out_of_the_drawer_is_refused_past_what_it_holds_and_recorded_within_it()
    {
        var (shop, pos, forms) = await CounterAsync();
        Assert.True(pos.CanWithdrawCash);
        string? refused = null;

        // One form is filled twice: 500 out of the base currency is more than the drawer holds and
        // leaves an error, then 120 is accepted.
        forms.Fill<WithdrawCashDialogViewModel>(form =>
        {
            form.ChooseOutCommand.Execute(null);
            form.SelectedCurrency = form.Currencies.Single(c => c.IsBase);
            form.Reason = "banco";
            form.Amount = 500m;
            form.ConfirmCommand.Execute(null);
            refused = form.ErrorMessage;
            form.Amount = 120m;
            form.ConfirmCommand.Execute(null);
        });
        await pos.WithdrawCashCommand.ExecuteAsync(null);

        Assert.Equal("Str_Shift_WithdrawTooMuch", refused);
        Assert.Equal(("Str_Shift_WithdrawDone", false), (pos.StatusMessage, pos.StatusIsError));
        var shift = (await _host.Get<ICurrentRegister>().GetOpenShiftAsync(shop.Org))!;
        var cup = (await _host.Get<ICurrencyRepository>().GetBaseAsync(shop.Org))!;
        Assert.Equal(120m, (await _host.Get<ICashWithdrawalRepository>().GetByShiftAsync(shift.Id)).Single().Amount);
        // What stays available is 180, so the drawer held 300 in the base currency before the 120
        // went out.
        Assert.Equal(180m, await _host.Get<ICashWithdrawalService>().AvailableAsync(shift.Id, cup.Id));
    }

    [Fact]
    public async Task A_tile_moved_to_the_end_and_one_pinned_keep_their_places_at_the_next_counter()
    {
        var (_, pos, _) = await CounterAsync();
        var first = pos.Products[0].Product.Name;
        var second = pos.Products[1].Product.Name;

        pos.ToggleArrangeCommand.Execute(null);
        await pos.MoveToEndCommand.ExecuteAsync(pos.Products[0]);
        // With two tiles, moving the first to the end swaps them.
        Assert.Equal([second, first], pos.Products.Select(p => p.Product.Name));

        // A new counter screen reads the stored order, so the move must have been saved.
        var next = _host.Screen<PosViewModel>();
        await next.InitializeAsync();
        Assert.Equal([second, first], next.Products.Select(p => p.Product.Name));

        next.ToggleArrangeCommand.Execute(null);
        // Pinning the tile now second, the one first at the start, brings it back to the front at
        // the next counter.
        await next.TogglePinCommand.ExecuteAsync(next.Products[1]);
        // An empty status message means the pin raised no error.
        Assert.Equal(string.Empty, next.StatusMessage);

        var third = _host.Screen<PosViewModel>();
        await third.InitializeAsync();
        Assert.Equal([first, second], third.Products.Select(p => p.Product.Name));
        Assert.True(third.Products[0].IsPinned);
    }

    [Fact]
    public async Task A_price_adjusted_on_a_tile_is_the_tiles_and_the_products_stored_price()
    {
        var (shop, pos, forms) = await CounterAsync();
        var cup = (await _host.Get<ICurrencyRepository>().GetBaseAsync(shop.Org))!;

        pos.ToggleArrangeCommand.Execute(null);
        forms.Fill<AdjustPriceDialogViewModel>(async form =>
        {
            // Only the base-currency sale price changes, to 120; ConfirmCommand is async here, so
            // the fill awaits it.
            form.Editor.Section.SalePrices.Single(r => r.CurrencyId == cup.Id).Amount = 120m;
            await form.ConfirmCommand.ExecuteAsync(null);
        });
        await pos.AdjustPriceCommand.ExecuteAsync(pos.Products.Single(p => p.Product.Id == shop.Rice.Id));

        Assert.Equal(120m, pos.Products.Single(p => p.Product.Id == shop.Rice.Id).Price);
        // Single requires the product to hold exactly one stored price, the one just set.
        var price = (await _host.Get<IProductRepository>().GetPricesAsync(shop.Rice.Id)).Single();
        Assert.Equal((cup.Id, 120m), (price.CurrencyId, price.Price));
    }

    [Fact]
    public async Task Where_the_policy_keeps_stock_from_going_below_zero_the_cart_stops_at_what_is_on_hand()
    {
        var shop = await ReportShop.OpenAsync(_host);
        var salt = new Product { OrganizationId = shop.Org, Name = "Sal", TracksStock = true };
        await _host.Get<IProductRepository>().SaveAsync(salt);
        var pos = _host.Screen<PosViewModel>();
        await pos.InitializeAsync();

        // Four bags of beans on hand: the fifth tap is refused.
        var beans = pos.Products.Single(p => p.Product.Id == shop.Beans.Id);
        // Five taps on beans with four on hand leave a quantity of 4, with an error status after
        // the fifth tap.
        for (var i = 0; i < 5; i++) await pos.AddToCartCommand.ExecuteAsync(beans);
        Assert.Equal((4m, "Str_POS_StockCapReached", true), (pos.Cart.Single().Quantity, pos.StatusMessage, pos.StatusIsError));

        // None of the salt: its tile shows, but does not sell.
        await pos.AddToCartCommand.ExecuteAsync(pos.Products.Single(p => p.Product.Id == salt.Id));
        // The cart still holds only the beans line, so the salt tap added nothing.
        Assert.Equal(("Str_POS_OutOfStockBlocked", 1), (pos.StatusMessage, pos.Cart.Count));
    }

    [Fact]
    public async Task A_tile_out_of_stock_here_brings_a_unit_from_the_warehouse_onto_a_transfer()
    {
        var shop = await ReportShop.OpenAsync(_host);
        var warehouse = await _host.Get<LocationService>().CreateAsync(shop.Org, "Almacén", LocationKind.Warehouse);
        // Five units of oil are bought into the warehouse only, so the store has none.
        var oil = await _host.BuyAsync(shop.Org, "Aceite", 5m, warehouse.Id);
        var pos = _host.Screen<PosViewModel>();
        await pos.InitializeAsync();
        var tile = pos.Products.Single(p => p.Product.Id == oil.Id);
        Assert.Equal(warehouse.Id, tile.BringFromLocationId);

        pos.BringCommand.Execute(tile);
        // The shell's handler opens the transfers screen, which takes the request.
        var transfers = _host.Screen<TransfersViewModel>();
        await transfers.InitializeAsync();
        Assert.Equal((warehouse.Id, shop.Store.Id), (transfers.From!.Id, transfers.To!.Id));
        // Queues the answer n for the console question raised while the move runs.
        _host.Types("n");
        await transfers.MoveNowCommand.ExecuteAsync(null);

        var movements = _host.Get<ILotMovementRepository>();
        // One unit moves: the store now holds 1, and the warehouse 5 − 1 = 4.
        Assert.Equal(1m, await movements.SumQuantityByProductInLocationAsync(shop.Org, oil.Id, shop.Store.Id));
        Assert.Equal(4m, await movements.SumQuantityByProductInLocationAsync(shop.Org, oil.Id, warehouse.Id));
    }
}
