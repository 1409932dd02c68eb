using Valdarex.Catalog;
using Xunit;

namespace Valdarex.Tests.Catalog;

public class PosStockPolicyTests
{
    [Fact]
    public void The_cart_counts_every_unit_of_a_product_against_its_stock()
    {
        // 20 on hand, 18 already in the cart: a 4-pack no longer fits, a single jar does.
        Assert.False(PosStockPolicy.CanAddOne(20m, OutOfStockMode.Show, 18m, 4m));
        Assert.True(PosStockPolicy.CanAddOne(20m, OutOfStockMode.Show, 18m, 1m));
        // Selling past stock, or a stock this device does not know, never blocks.
        Assert.True(PosStockPolicy.CanAddOne(0m, OutOfStockMode.Sell, 5m, 1m));
        Assert.True(PosStockPolicy.CanAddOne(null, OutOfStockMode.Hide, 5m, 1m));
    }

    [Fact]
    public void Only_Hide_drops_an_out_of_stock_tile_and_only_Sell_sells_it()
    {
        var mode = PosStockPolicy.Parse("HIDE");
        Assert.False(PosStockPolicy.IsVisible(0m, mode));
        Assert.True(PosStockPolicy.IsVisible(0m, OutOfStockMode.Show));
        Assert.False(PosStockPolicy.IsSellable(0m, OutOfStockMode.Show));
        Assert.True(PosStockPolicy.IsSellable(-1m, OutOfStockMode.Sell));
        Assert.Equal(OutOfStockMode.Show, PosStockPolicy.Parse("nonsense"));
        Assert.Equal("hide", PosStockPolicy.Serialize(mode));
    }
}
