using Microsoft.Extensions.DependencyInjection;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Inventory.Abstractions;
using Valdarex.POS.Abstractions;
using Valdarex.POS.Enums;
using Valdarex.Tests.Screens.Reports;
using Valdarex.Tests.Screens.Stock;
using Valdarex.Ui.Core.Views.Orders;
using Valdarex.Ui.Core.Views.POS;
using Xunit;

namespace Valdarex.Tests.Screens.Orders;

/// <summary>
/// A cart saved as a customer's order at the POS with a deposit (J19), then settled and delivered
/// from the orders board (J58).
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
        await pos.SaveAsOrderCommand.ExecuteAsync(null);

        Assert.Empty(pos.Cart);
        var order = (await _host.Get<ISaleRepository>().GetOpenAsync(shop.Org)).Single();
        return (shop, order.Id);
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

    [Fact]
    public async Task The_orders_board_takes_the_rest_and_delivers_the_order()
    {
        var (shop, orderId) = await OrderTwoBagsWithADepositAsync();
        var board = _host.Screen<OrdersViewModel>();
        await board.InitializeAsync();
        var row = board.Rows.Single(r => r.Id == orderId);
        Assert.Equal(150m, row.Balance);

        _host.Fills<OrderPaymentDialogViewModel>(form =>
        {
            form.Composer.Lines.Single().Amount = 150m;
            form.ConfirmCommand.Execute(null);
        });
        await board.TakePaymentCommand.ExecuteAsync(row);
        _host.Types("y");
        await board.DeliverOrderCommand.ExecuteAsync(board.Rows.Single(r => r.Id == orderId));

        using var read = _host.Services.CreateScope();
        var order = (await read.ServiceProvider.GetRequiredService<ISaleRepository>().GetByIdAsync(orderId))!;
        Assert.Equal((SaleFulfilment.Delivered, 0m), (order.Fulfilment, order.Balance));
        Assert.Equal(4m, await _host.Get<ILotMovementRepository>().SumQuantityByProductAsync(shop.Org, shop.Rice.Id));
    }
}
