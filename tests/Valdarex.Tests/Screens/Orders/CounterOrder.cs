using Valdarex.Catalog.Abstractions;
using Valdarex.POS.Abstractions;
using Valdarex.POS.Entities;
using Valdarex.POS.Enums;
using Valdarex.Tests.Screens.Stock;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Views.Orders;
using Valdarex.Ui.Core.Views.POS;
using Xunit;

namespace Valdarex.Tests.Screens.Orders;

/// <summary>
/// The counter's cart saved as a customer's order. Orders are a licensed feature and no licence is
/// valid in a test, so the counter's "save as order" stays shut (asserted here); the order is made
/// as PosViewModel.SaveAsOrder makes it, through the dialogs and the sale service that command
/// calls, with the forms filled by the caller.
/// </summary>
internal static class CounterOrder
{
    public static async Task<Guid> SaveAsync(StockScreensHost host, PosViewModel pos)
    {
        Assert.False(pos.CanTakeOrders);
        Assert.False(pos.SaveAsOrderCommand.CanExecute(null));

        var dialogs = host.Get<IDialogService>();
        var session = host.Get<ISessionService>();
        var answer = (await dialogs.ShowSaveAsOrderDialogAsync(pos.HasActiveShift))!;
        var cup = (await host.Get<ICurrencyRepository>().GetBaseAsync(session.OrganizationId))!;
        var order = new Sale
        {
            OrganizationId = session.OrganizationId, CreatedByUserId = session.UserId, CustomerId = answer.CustomerId,
            CurrencyId = cup.Id, AppliedExchangeRate = 1, Total = pos.CartTotal, DueDate = answer.DueDate,
            Notes = answer.Notes, Fulfilment = SaleFulfilment.Pending, AtCost = pos.IsAtCost,
        };
        foreach (var line in pos.Cart)
            order.Items.Add(new SaleItem
            {
                SaleId = order.Id, ProductId = line.Product?.Id, PackId = line.Pack?.Id, UnitsPerItem = line.UnitsPerPack,
                Description = line.Description, Quantity = line.Quantity, UnitPrice = line.UnitPrice, Subtotal = line.Subtotal,
            });
        var sales = host.Get<ISaleService>();
        await sales.CreateAsync(order);

        var shift = await host.Get<ICurrentRegister>().GetOpenShiftAsync(session.OrganizationId);
        host.Get<ICartService>().Clear();
        if (answer.TakePaymentNow && shift is not null
            && await dialogs.ShowOrderPaymentDialogAsync(new SaleRow(order, answer.CustomerName, cup.Code), shift.Id) is { } paid)
            foreach (var payment in paid.Payments)
                await sales.AddPaymentAsync(order.Id, payment);
        return order.Id;
    }
}
