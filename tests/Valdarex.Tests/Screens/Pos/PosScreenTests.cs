/*
 * Drives the point of sale built by the host over the day of trade from `ReportShop`. At that
 * point rice has 6 units left (10 bought, 3 sold, 1 written off), costs 1 and is priced at 100.
 * Each test gets its own `StockScreensHost`, disposed with the class. Forms the screen opens are
 * answered by `Fills` callbacks or by lines queued with `Types`. Stock and sales are checked
 * through the repositories afterwards.
 */
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Inventory.Abstractions;
using Valdarex.POS.Abstractions;
using Valdarex.Tests.Screens.Reports;
using Valdarex.Tests.Screens.Stock;
using Valdarex.Ui.Core.Views.POS;
using Xunit;

namespace Valdarex.Tests.Screens.Pos;

/// <summary>The point of sale over a day of trade: its grid, its cart and what it does with the cart.</summary>
public sealed class PosScreenTests : IDisposable
{
    private readonly StockScreensHost _host = new();

    public void Dispose() => _host.Dispose();

    /// <summary>
    /// Adding the same product twice leaves one cart line of 2 units at 100.
    /// </summary>
    private async Task<(ReportShop Shop, PosViewModel Pos)> TwoBagsOfRiceInTheCartAsync()
    {
        var shop = await ReportShop.OpenAsync(_host);
        var pos = _host.Screen<PosViewModel>();
        await pos.InitializeAsync();
        var rice = pos.Products.Single(p => p.Product.Id == shop.Rice.Id);
        await pos.AddToCartCommand.ExecuteAsync(rice);
        await pos.AddToCartCommand.ExecuteAsync(rice);
        return (shop, pos);
    }

    [Fact]
    public async Task A_cart_charged_in_cash_is_a_sale_in_the_shift_and_its_stock_leaves()
    {
        var (shop, pos) = await TwoBagsOfRiceInTheCartAsync();
        // 2 units at 100 each.
        Assert.Equal(200m, pos.CartTotal);

        _host.Fills<CheckoutDialogViewModel>(form =>
        {
            // The single payment line is given 250, more than the 200 total.
            form.Composer.Lines.Single().Amount = 250m;
            form.ConfirmCommand.Execute(null);
        });
        await pos.CheckoutCommand.ExecuteAsync(null);

        Assert.Empty(pos.Cart);
        Assert.False(pos.StatusIsError, pos.StatusMessage);
        // 6 units before the sale, minus the 2 sold, leaves 4.
        Assert.Equal(4m, await _host.Get<ILotMovementRepository>().SumQuantityByProductAsync(shop.Org, shop.Rice.Id));
        var sales = await _host.Get<ISaleRepository>().GetByDateRangeAsync(shop.Org, DateTime.UtcNow.AddHours(-1), DateTime.UtcNow.AddHours(1));
        Assert.Contains(sales, s => s.Total == 200m && s.Items.Single().Quantity == 2m);
    }

    [Fact]
    public async Task A_currency_with_no_rate_to_the_base_one_is_not_offered_at_checkout()
    {
        var shop = await ReportShop.OpenAsync(_host);
        // Saved with no exchange rate to the base currency.
        await _host.Get<ICurrencyRepository>().SaveAsync(new Currency { OrganizationId = shop.Org, Code = "EUR", Name = "Euro", Symbol = "€" });
        var pos = _host.Screen<PosViewModel>();
        await pos.InitializeAsync();
        await pos.AddToCartCommand.ExecuteAsync(pos.Products.Single(p => p.Product.Id == shop.Rice.Id));
        var offered = new List<string>();

        _host.Fills<CheckoutDialogViewModel>(form => offered.AddRange(form.Composer.CurrencyOptionList.Select(o => o.Code)));
        await pos.CheckoutCommand.ExecuteAsync(null);

        // Sorted before comparing, so the order in which the currencies are listed does not
        // matter.
        Assert.Equal(["CUP", "USD"], offered.Order());
    }

    [Fact]
    public async Task A_cart_given_away_leaves_the_stock_as_a_gift_write_off_and_sells_nothing()
    {
        var (shop, pos) = await TwoBagsOfRiceInTheCartAsync();

        // Queued as the typed answer for the give-away to read before it runs.
        _host.Types("y");
        await pos.GiveAwayCommand.ExecuteAsync(null);

        Assert.False(pos.StatusIsError, pos.StatusMessage);
        Assert.Empty(pos.Cart);
        // 6 minus the 2 given away leaves 4, the same as a sale.
        Assert.Equal(4m, await _host.Get<ILotMovementRepository>().SumQuantityByProductAsync(shop.Org, shop.Rice.Id));
        var writeOffs = await _host.Get<IStockWriteOffRepository>().GetRecentAsync(shop.Org, 10);
        // Two write-offs: the spoiled bag from `ReportShop` (1) and this gift (2).
        Assert.Equal([1m, 2m], writeOffs.Select(w => w.Lines.Sum(l => l.Quantity)).Order());
    }

    [Fact]
    public async Task Selling_at_cost_reprices_the_cart_to_what_the_rice_cost()
    {
        var (_, pos) = await TwoBagsOfRiceInTheCartAsync();

        await pos.SellAtCostCommand.ExecuteAsync(null);

        Assert.True(pos.IsAtCost);
        // The rice was bought at 1 each, so 2 units cost 2.
        Assert.Equal((1m, 2m), (pos.Cart.Single().UnitPrice, pos.CartTotal));
    }
}
