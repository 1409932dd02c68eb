/*
 * Runs SaleService against a fresh PosWorld in each test. The cases are a counter sale paid in two
 * currencies, an order that must be paid before it is delivered and only then leaves stock, a
 * cancellation that puts stock back into the lots it left, and a register at a non-selling
 * location that is refused before any stock moves.
 */
using Valdarex.Inventory.Enums;
using Valdarex.POS;
using Valdarex.POS.Enums;
using Xunit;

namespace Valdarex.Tests.POS;

public class SaleServiceTests
{
    [Fact]
    public async Task A_counter_sale_paid_in_two_currencies_is_settled_gives_its_change_and_takes_its_packs_from_the_register_store()
    {
        var w = new PosWorld();
        var product = Guid.NewGuid();
        w.Receive(product, 20m);
        var sale = w.NewSale(total: 100m, product, quantity: 2m, unitsPerItem: 3m);
        var dollars = w.Pay(sale, PaymentMethod.Cash, 2m, w.Usd, 30m);
        var cash = w.Pay(sale, PaymentMethod.Cash, 50m, w.Base, 1m);

        await w.Sales().CreateAsync(sale);

        // 2 x 30 + 50 x 1 = 110 against a total of 100: settled, 10 back from the base cash.
        Assert.Equal(110m, sale.AmountPaid);
        Assert.Equal(0m, sale.Balance);
        Assert.Equal(PaymentState.Settled, sale.PaymentState);
        Assert.Equal(10m, SaleReporting.ChangeGiven(cash, w.Base));
        // Change comes out of the base cash payment, so that payment keeps 50 − 10 = 40 while the
        // dollar payment keeps its full 2.
        Assert.Equal(40m, SaleReporting.Kept(cash));
        Assert.Equal(2m, SaleReporting.Kept(dollars));

        // 2 items of 3 units each take 6 units: 20 − 6 = 14.
        Assert.Equal(14m, w.StoreStock(product));
        // No sale existed yet for the device, so the first sequence is 1.
        Assert.Equal(1, sale.Sequence);
        Assert.Equal(w.Db.DeviceId, sale.DeviceId);
        Assert.Equal(w.Shift.Id, sale.DeliveredInShiftId);
        Assert.NotNull(sale.DeliveredAt);
        Assert.Same(sale, Assert.Single(w.Db.Sales));
    }

    [Fact]
    public async Task An_order_short_of_its_total_at_the_rate_cannot_be_delivered_until_paid_and_takes_its_stock_on_delivery()
    {
        var w = new PosWorld();
        var product = Guid.NewGuid();
        w.Receive(product, 5m);
        var order = w.NewSale(total: 100m, product, quantity: 2m, fulfilment: SaleFulfilment.Ready);
        w.Pay(order, PaymentMethod.Cash, 3m, w.Usd, 30m);
        var service = w.Sales();

        await service.CreateAsync(order);
        // A Ready order is not delivered when it is created, so all 5 units stay in the store.
        Assert.Equal(5m, w.StoreStock(product));
        Assert.Equal(PaymentState.Partial, order.PaymentState);
        // 3 dollars at 30 give 90 against 100, leaving 10.
        Assert.Equal(10m, order.Balance);

        await Assert.ThrowsAsync<InvalidOperationException>(() => service.DeliverAsync(order.Id, w.Shift.Id));
        Assert.Equal(SaleFulfilment.Ready, order.Fulfilment);

        await service.AddPaymentAsync(order.Id, new() { SaleId = order.Id, Sale = order, ShiftId = w.Shift.Id,
            Method = PaymentMethod.Transfer, Amount = 10m, CurrencyId = w.Base, AppliedRate = 1m });
        // The 10 reaches the total, but as a transfer the state is SettledUnconfirmed rather than
        // Settled, and that already allows the delivery below.
        Assert.Equal(PaymentState.SettledUnconfirmed, order.PaymentState);

        await service.DeliverAsync(order.Id, w.Shift.Id);
        Assert.Equal(SaleFulfilment.Delivered, order.Fulfilment);
        // Delivery takes the 2 units: 5 − 2 = 3.
        Assert.Equal(3m, w.StoreStock(product));

        await service.ConfirmPaymentAsync(order.Id, order.Payments.Last().Id, " op-77 ");
        Assert.Equal(PaymentState.Settled, order.PaymentState);
        // The reference was given with spaces and is stored trimmed.
        Assert.Equal("op-77", order.Payments.Last().Reference);
    }

    [Fact]
    public async Task Cancelling_a_delivered_sale_returns_its_stock_to_the_lots_and_place_it_came_from_once()
    {
        var w = new PosWorld();
        var product = Guid.NewGuid();
        var older = w.Receive(product, 2m);
        var newer = w.Stock.Receive(product, w.Stock.Store, 10m, DateTime.UtcNow);
        var sale = w.NewSale(total: 40m, product, quantity: 4m);
        w.Pay(sale, PaymentMethod.Cash, 40m, w.Base, 1m);
        var service = w.Sales();
        await service.CreateAsync(sale);
        // The older lot holds 2 and the newer one 10; selling 4 leaves 12 − 4 = 8.
        Assert.Equal(8m, w.StoreStock(product));

        var cancellation = await service.CancelAsync(sale.Id, w.User, "wrong product");

        Assert.Equal(12m, w.StoreStock(product));
        // Each lot is back at its received quantity, so the units went back to the lot they came
        // from.
        Assert.Equal(2m, w.Stock.LotStock(older, w.Stock.Store));
        Assert.Equal(10m, w.Stock.LotStock(newer, w.Stock.Store));
        Assert.All(w.Stock.Db.Movements.Where(m => m.ReferenceId == cancellation.Id),
            m => Assert.Equal(LotMovementType.Cancellation, m.Type));
        Assert.Equal(SaleFulfilment.Cancelled, sale.Fulfilment);
        Assert.Same(cancellation, Assert.Single(w.Db.Cancellations));

        // A second cancellation is refused and stock stays at 12, so the return happens only once.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.CancelAsync(sale.Id, w.User, "again"));
        Assert.Equal(12m, w.StoreStock(product));
    }

    [Fact]
    public async Task A_register_bound_to_a_warehouse_is_refused_before_any_stock_moves()
    {
        var w = new PosWorld();
        w.Register.LocationId = w.Stock.Warehouse.Id;
        var product = Guid.NewGuid();
        w.Stock.Receive(product, w.Stock.Warehouse, 5m, DateTime.UtcNow);

        await Assert.ThrowsAsync<LocationDoesNotSellException>(() => w.Sales().CreateAsync(w.NewSale(10m, product, 1m)));

        // The warehouse stock of 5 is untouched after the refusal.
        Assert.Equal(5m, w.Stock.Db.StockOf(product, w.Stock.Warehouse.Id));
    }
}
