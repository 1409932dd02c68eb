using Microsoft.Extensions.DependencyInjection;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Inventory.Abstractions;
using Valdarex.POS.Abstractions;
using Valdarex.POS.Entities;
using Valdarex.POS.Enums;
using Valdarex.Tests.Screens.Pos;
using Valdarex.Tests.Screens.Reports;
using Valdarex.Tests.Screens.Stock;
using Valdarex.Ui.Core.Views.Orders;
using Valdarex.Ui.Core.Views.POS;
using Xunit;

namespace Valdarex.Tests.Screens.Orders;

/// <summary>
/// An open order worked from the POS's orders drawer (J20): edited, discarded, saved, settled and
/// delivered, or cancelled. Orders are a licensed feature and no licence is valid here, so the
/// counter's orders button stays shut; the drawer is opened through the dialog service as the
/// button opens it past the licence, and the rest runs at the counter.
/// </summary>
public sealed class PosOrderDrawerTests : IDisposable
{
    private readonly StockScreensHost _host = new();

    public void Dispose() => _host.Dispose();

    /// <summary>Two bags of rice ordered by Marta at the counter with 50 paid down.</summary>
    private async Task<(ReportShop Shop, PosViewModel Pos, PosForms Forms, Guid OrderId)> OrderAsync()
    {
        var shop = await ReportShop.OpenAsync(_host);
        await _host.Get<ICustomerRepository>().SaveAsync(new Customer { OrganizationId = shop.Org, Name = "Marta Gómez" });
        var forms = PosForms.Over(_host);
        var pos = PosForms.Screen<PosViewModel>(_host, forms);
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
        await pos.SaveAsOrderCommand.ExecuteAsync(null);
        return (shop, pos, forms, (await _host.Get<ISaleRepository>().GetOpenAsync(shop.Org)).Single().Id);
    }

    private async Task<Sale> RereadAsync(Guid id)
    {
        using var read = _host.Services.CreateScope();
        return (await read.ServiceProvider.GetRequiredService<ISaleRepository>().GetByIdAsync(id))!;
    }

    private static async Task EditFromDrawerAsync(PosForms forms)
    {
        forms.Fill<PosOrdersDrawerViewModel>(drawer => drawer.EditCommand.ExecuteAsync(drawer.Rows.Single()));
        Assert.True(await forms.Dialogs.ShowPosOrdersDrawerAsync());
    }

    [Fact]
    public async Task An_order_edited_from_the_drawer_keeps_its_saved_lines_and_is_settled_and_delivered_at_the_counter()
    {
        var (shop, pos, forms, orderId) = await OrderAsync();
        Assert.False(pos.CanSeeOrders);
        await pos.OpenOrdersCommand.ExecuteAsync(null);
        Assert.False(pos.IsEditingOrder);

        await EditFromDrawerAsync(forms);
        Assert.Equal((true, 200m), (pos.IsEditingOrder, pos.CartTotal));
        await pos.AddToCartCommand.ExecuteAsync(pos.Products.Single(p => p.Product.Id == shop.Rice.Id));
        pos.DiscardOrderEditCommand.Execute(null);
        Assert.Equal((false, 200m), (pos.IsEditingOrder, (await RereadAsync(orderId)).Total));

        await EditFromDrawerAsync(forms);
        await pos.AddToCartCommand.ExecuteAsync(pos.Products.Single(p => p.Product.Id == shop.Rice.Id));
        await pos.SaveOrderChangesCommand.ExecuteAsync(null);
        Assert.False(pos.StatusIsError, pos.StatusMessage);
        var saved = await RereadAsync(orderId);
        Assert.Equal((300m, 3m), (saved.Total, saved.Items.Sum(i => i.Quantity)));

        await EditFromDrawerAsync(forms);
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

    [Fact]
    public async Task An_order_cancelled_in_the_drawer_leaves_it_and_its_stock_stays()
    {
        var (shop, _, forms, orderId) = await OrderAsync();

        _host.Types("y");
        forms.Fill<PosOrdersDrawerViewModel>(async drawer =>
        {
            await drawer.CancelOrderCommand.ExecuteAsync(drawer.Rows.Single());
            Assert.Equal((string.Empty, true), (drawer.ErrorMessage, drawer.IsEmpty));
            drawer.CloseCommand.Execute(null);
        });
        Assert.True(await forms.Dialogs.ShowPosOrdersDrawerAsync());

        Assert.Equal(SaleFulfilment.Cancelled, (await RereadAsync(orderId)).Fulfilment);
        Assert.Equal(6m, await _host.Get<ILotMovementRepository>().SumQuantityByProductAsync(shop.Org, shop.Rice.Id));
    }
}
