using Valdarex.Inventory.Abstractions;
using Valdarex.POS.Abstractions;
using Valdarex.Tests.Screens.Reports;
using Valdarex.Tests.Screens.Stock;
using Valdarex.Ui.Core.Views.POS;
using Xunit;

namespace Valdarex.Tests.Screens.Pos;

/// <summary>The point of sale (J18-J27) over a day of trade: its grid, its cart and what it does with the cart.</summary>
public sealed class PosScreenTests : IDisposable
{
    private readonly StockScreensHost _host = new();

    public void Dispose() => _host.Dispose();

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
        Assert.Equal(200m, pos.CartTotal);

        _host.Fills<CheckoutDialogViewModel>(form =>
        {
            form.Composer.Lines.Single().Amount = 250m;
            form.ConfirmCommand.Execute(null);
        });
        await pos.CheckoutCommand.ExecuteAsync(null);

        Assert.Empty(pos.Cart);
        Assert.False(pos.StatusIsError, pos.StatusMessage);
        Assert.Equal(4m, await _host.Get<ILotMovementRepository>().SumQuantityByProductAsync(shop.Org, shop.Rice.Id));
        var sales = await _host.Get<ISaleRepository>().GetByDateRangeAsync(shop.Org, DateTime.UtcNow.AddHours(-1), DateTime.UtcNow.AddHours(1));
        Assert.Contains(sales, s => s.Total == 200m && s.Items.Single().Quantity == 2m);
    }
}
