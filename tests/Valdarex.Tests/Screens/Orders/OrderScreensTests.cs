using Microsoft.Extensions.DependencyInjection;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Inventory.Abstractions;
using Valdarex.POS.Abstractions;
using Valdarex.POS.Enums;
using Valdarex.Tests.Screens.Reports;
using Valdarex.Tests.Screens.Stock;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Views.Orders;
using Valdarex.Ui.Core.Views.POS;
using Xunit;

namespace Valdarex.Tests.Screens.Orders;

/// <summary>
/// A cart saved as a customer's order at the POS with a deposit, then settled and delivered
/// from the orders board. Orders are a licensed feature and no licence is valid here: each
/// test asserts the gate shut, then does the job through the services its screen calls.
/// </summary>
public sealed class OrderScreensTests : IDisposable
{
    private readonly StockScreensHost _host = new();

    public void Dispose() => _host.Dispose();

    private async Task<(ReportShop Shop, Guid OrderId)> OrderTwoBagsWithADepositAsync()
    {
        var shop = await ReportShop.OpenAsync(_host);
        var marta = new Customer { OrganizationId = shop.Org, Name = "Marta Gómez" };
        await _host.Get<ICustomerRepository>().SaveAsync(marta);
        var pos = _host.Screen<PosViewModel>();
        await pos.InitializeAsync();
        var rice = pos.Products.Single(p => p.Product.Id == shop.Rice.Id);
        await pos.AddToCartCommand.ExecuteAsync(rice);
        await pos.AddToCartCommand.ExecuteAsync(rice);

        _host.Fills<SaveAsOrderDialogViewModel>(form =>
        {
            form.ConfirmCommand.Execute(null);
            Assert.Equal("Str_Orders_CustomerRequired", form.ErrorMessage);
            form.SelectedCustomer = form.Customers.Single();
            form.TakePaymentNow = true;
            form.ConfirmCommand.Execute(null);
        });
        _host.Fills<OrderPaymentDialogViewModel>(form =>
        {
            form.Composer.Lines.Single().Amount = 50m;
            form.ConfirmCommand.Execute(null);
        });
        var orderId = await CounterOrder.SaveAsync(_host, pos);

        Assert.Empty(pos.Cart);
        return (shop, orderId);
    }

    [Fact]
    public async Task A_cart_saved_as_an_order_with_a_deposit_keeps_its_stock_until_delivery()
    {
        var (shop, orderId) = await OrderTwoBagsWithADepositAsync();

        using var read = _host.Services.CreateScope();
        var order = (await read.ServiceProvider.GetRequiredService<ISaleRepository>().GetByIdAsync(orderId))!;
        Assert.Equal((SaleFulfilment.Pending, 200m, 50m, "Marta Gómez"),
            (order.Fulfilment, order.Total, order.AmountPaid, (await _host.Get<ICustomerRepository>().GetByIdAsync(order.CustomerId!.Value))!.Name));
        Assert.Equal(6m, await _host.Get<ILotMovementRepository>().SumQuantityByProductAsync(shop.Org, shop.Rice.Id));
    }

    /// <summary>
    /// The orders board is shut without a licence (the shell offers it only with orders on); the
    /// rest is taken and the order delivered through the order actions the board's commands call.
    /// </summary>
    [Fact]
    public async Task The_orders_board_takes_the_rest_and_delivers_the_order()
    {
        var (shop, orderId) = await OrderTwoBagsWithADepositAsync();
        Assert.False(_host.Get<OrdersSwitch>().IsActive);
        var actions = _host.Get<OrderActions>();
        async Task<SaleRow> RowAsync() => new((await _host.Get<ISaleRepository>().GetByIdAsync(orderId))!, "Marta Gómez", "CUP");
        Assert.Equal(150m, (await RowAsync()).Balance);

        _host.Fills<OrderPaymentDialogViewModel>(form =>
        {
            form.Composer.Lines.Single().Amount = 150m;
            form.ConfirmCommand.Execute(null);
        });
        Assert.True(await actions.TakePaymentAsync(await RowAsync()));
        _host.Types("y");
        Assert.True(await actions.CloseAsync(await RowAsync()));

        using var read = _host.Services.CreateScope();
        var order = (await read.ServiceProvider.GetRequiredService<ISaleRepository>().GetByIdAsync(orderId))!;
        Assert.Equal((SaleFulfilment.Delivered, 0m), (order.Fulfilment, order.Balance));
        Assert.Equal(4m, await _host.Get<ILotMovementRepository>().SumQuantityByProductAsync(shop.Org, shop.Rice.Id));
    }
}
