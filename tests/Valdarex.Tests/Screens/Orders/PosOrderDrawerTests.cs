using Microsoft.Extensions.DependencyInjection;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Inventory.Abstractions;
using Valdarex.POS.Abstractions;
using Valdarex.POS.Entities;
using Valdarex.POS.Enums;
using Valdarex.Tests.Screens.Reports;
using Valdarex.Tests.Screens.Stock;
using Valdarex.Ui.Core.Controls;
using Valdarex.Ui.Core.Views.Orders;
using Valdarex.Ui.Core.Views.POS;
using Xunit;

namespace Valdarex.Tests.Screens.Orders;

/// <summary>
/// An open order worked from the POS's orders drawer: edited, discarded, saved, settled and
/// delivered, or cancelled. Orders are a licensed feature and no licence is valid here, so the
/// counter's orders button stays shut (asserted); the drawer's edit and cancel are done through
/// the order actions its commands call, and the rest runs at the counter.
/// </summary>
public sealed class PosOrderDrawerTests : IDisposable
{
    private readonly StockScreensHost _host = new();

    public void Dispose() => _host.Dispose();

    /// <summary>Two bags of rice ordered by Marta at the counter with 50 paid down.</summary>
    private async Task<(ReportShop Shop, PosViewModel Pos, Guid OrderId)> OrderAsync()
    {
        var shop = await ReportShop.OpenAsync(_host);
        await _host.Get<ICustomerRepository>().SaveAsync(new Customer { OrganizationId = shop.Org, Name = "Marta Gómez" });
        var pos = _host.Screen<PosViewModel>();
        await pos.InitializeAsync();
        var rice = pos.Products.Single(p => p.Product.Id == shop.Rice.Id);
        await pos.AddToCartCommand.ExecuteAsync(rice);
        await pos.AddToCartCommand.ExecuteAsync(rice);
        _host.Fills<SaveAsOrderDialogViewModel>(form =>
        {
            form.SelectedCustomer = form.Customers.Single();
            form.TakePaymentNow = true;
            form.ConfirmCommand.Execute(null);
        });
        _host.Fills<OrderPaymentDialogViewModel>(form =>
        {
            form.Composer.Lines.Single().Amount = 50m;
            form.ConfirmCommand.Execute(null);
        });
        return (shop, pos, await CounterOrder.SaveAsync(_host, pos));
    }

    private async Task<Sale> RereadAsync(Guid id)
    {
        using var read = _host.Services.CreateScope();
        return (await read.ServiceProvider.GetRequiredService<ISaleRepository>().GetByIdAsync(id))!;
    }

    private async Task<SaleRow> RowAsync(Guid id) => new(await RereadAsync(id), "Marta Gómez", "CUP");

    /// <summary>The drawer's edit: the order loaded into the counter's cart, staying at the counter.</summary>
    private async Task EditAsync(Guid id) =>
        Assert.True(await _host.Get<OrderActions>().LoadIntoCartAsync(await RowAsync(id), navigate: false));

    [Fact]
    public async Task An_order_edited_from_the_drawer_keeps_its_saved_lines_and_is_settled_and_delivered_at_the_counter()
    {
        var (shop, pos, orderId) = await OrderAsync();
        Assert.False(pos.CanSeeOrders);
        await pos.OpenOrdersCommand.ExecuteAsync(null);
        Assert.False(pos.IsEditingOrder);

        await EditAsync(orderId);
        Assert.Equal((true, 200m), (pos.IsEditingOrder, pos.CartTotal));
        await pos.AddToCartCommand.ExecuteAsync(pos.Products.Single(p => p.Product.Id == shop.Rice.Id));
        pos.DiscardOrderEditCommand.Execute(null);
        Assert.Equal((false, 200m), (pos.IsEditingOrder, (await RereadAsync(orderId)).Total));

        await EditAsync(orderId);
        await pos.AddToCartCommand.ExecuteAsync(pos.Products.Single(p => p.Product.Id == shop.Rice.Id));
        await pos.SaveOrderChangesCommand.ExecuteAsync(null);
        Assert.False(pos.StatusIsError, pos.StatusMessage);
        var saved = await RereadAsync(orderId);
        Assert.Equal((300m, 3m), (saved.Total, saved.Items.Sum(i => i.Quantity)));

        await EditAsync(orderId);
        _host.Fills<CheckoutDialogViewModel>(form =>
        {
            Assert.Equal(250m, form.Total);
            form.Composer.Lines.Single().Amount = 250m;
            form.ConfirmCommand.Execute(null);
        });
        await pos.CheckoutCommand.ExecuteAsync(null);

        Assert.False(pos.StatusIsError, pos.StatusMessage);
        var settled = await RereadAsync(orderId);
        Assert.Equal((SaleFulfilment.Delivered, 300m, 0m), (settled.Fulfilment, settled.AmountPaid, settled.Balance));
        Assert.Equal(3m, await _host.Get<ILotMovementRepository>().SumQuantityByProductAsync(shop.Org, shop.Rice.Id));
    }

    /// <summary>
    /// The orders board loads the order into the counter's cart from a scope of its own, as the
    /// shell opens each screen; the counter still refuses half a bag of rice, sold by the whole unit.
    /// </summary>
    [Fact]
    public async Task An_order_loaded_from_the_board_keeps_its_whole_unit_at_the_counter()
    {
        var (_, pos, orderId) = await OrderAsync();
        using (var board = _host.Services.CreateScope())
            Assert.True(await board.ServiceProvider.GetRequiredService<OrderActions>().LoadIntoCartAsync(await RowAsync(orderId), navigate: false));

        pos.SetQuantityCommand.Execute(new QuantityChange(pos.Cart.Single(), 2.5m));
        await pos.SaveOrderChangesCommand.ExecuteAsync(null);

        Assert.Equal(2m, (await RereadAsync(orderId)).Items.Single().Quantity);
    }

    [Fact]
    public async Task An_order_cancelled_in_the_drawer_leaves_it_and_its_stock_stays()
    {
        var (shop, pos, orderId) = await OrderAsync();
        Assert.False(pos.CanSeeOrders);

        _host.Types("y");
        Assert.True(await _host.Get<OrderActions>().CancelAsync(await RowAsync(orderId)));

        Assert.Empty(await _host.Get<ISaleRepository>().GetOpenAsync(shop.Org));
        Assert.Equal(SaleFulfilment.Cancelled, (await RereadAsync(orderId)).Fulfilment);
        Assert.Equal(6m, await _host.Get<ILotMovementRepository>().SumQuantityByProductAsync(shop.Org, shop.Rice.Id));
    }
}
