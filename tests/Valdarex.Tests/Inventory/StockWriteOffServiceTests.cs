/*
 * Checks that a write-off takes stock oldest lot first and costs each removed unit at its lot's
 * cost. It also checks that the reason is recorded, that cancelling restores stock and can only
 * happen once, and that inactive or unknown reasons are refused without writing anything.
 */
using Valdarex.Inventory;
using Valdarex.Inventory.Entities;
using Valdarex.Inventory.Enums;
using Xunit;

namespace Valdarex.Tests.Inventory;

public class StockWriteOffServiceTests
{
    /// <summary>
    /// The fake fills all five repository parameters.
    /// </summary>
    private static StockWriteOffService ServiceOver(InventoryWorld w) => new(w.Db, w.Db, w.Db, w.Db, w.Db);

    private static WriteOffReason Reason(InventoryWorld w, bool active = true)
    {
        // Registered straight in the fake's reason list; active defaults to true.
        var reason = new WriteOffReason { OrganizationId = w.Org, Name = "Roto", Active = active };
        w.Db.Reasons.Add(reason);
        return reason;
    }

    [Fact]
    public async Task A_write_off_lowers_the_stock_at_lot_cost_and_records_its_reason()
    {
        var w = new InventoryWorld();
        var product = Guid.NewGuid();
        w.Receive(product, w.Store, 2m, new DateTime(2026, 1, 1), unitCost: 3m);
        w.Receive(product, w.Store, 5m, new DateTime(2026, 2, 1), unitCost: 4m);
        var reason = Reason(w);

        // 3 units from lots of 2 at cost 3 and 5 at cost 4: all 2 of the older lot plus 1 of the
        // newer, leaving 7 - 3 = 4 in stock at a cost of 6 + 4 = 10.
        var doc = await ServiceOver(w).WriteOffAsync(w.Org, w.Store.Id, reason.Id, [new(product, 3m)], w.User);

        Assert.Equal(4m, w.Db.StockOf(product, w.Store.Id));
        Assert.Equal(reason.Id, doc.ReasonId);
        Assert.Equal(2m * 3m + 1m * 4m, doc.TotalCost);
        Assert.All(w.Db.Movements.Where(m => m.ReferenceId == doc.Id),
            m => Assert.Equal(LotMovementType.WriteOff, m.Type));
    }

    [Fact]
    public async Task Cancelling_a_write_off_puts_the_stock_back_once()
    {
        var w = new InventoryWorld();
        var product = Guid.NewGuid();
        w.Receive(product, w.Store, 5m, new DateTime(2026, 1, 1));
        var service = ServiceOver(w);
        var doc = await service.WriteOffAsync(w.Org, w.Store.Id, Reason(w).Id, [new(product, 2m)], w.User);

        await service.CancelAsync(w.Org, doc.Id, w.User);

        Assert.True(doc.IsCancelled);
        Assert.Equal(5m, w.Db.StockOf(product, w.Store.Id));
        // The document is already cancelled, so a second cancel throws.
        await Assert.ThrowsAsync<StockWriteOffException>(() => service.CancelAsync(w.Org, doc.Id, w.User));
    }

    [Fact]
    public async Task A_write_off_under_an_inactive_or_unknown_reason_is_refused()
    {
        var w = new InventoryWorld();
        var product = Guid.NewGuid();
        w.Receive(product, w.Store, 5m, new DateTime(2026, 1, 1));
        var service = ServiceOver(w);

        await Assert.ThrowsAsync<StockWriteOffException>(() =>
            service.WriteOffAsync(w.Org, w.Store.Id, Reason(w, active: false).Id, [new(product, 1m)], w.User));
        await Assert.ThrowsAsync<StockWriteOffException>(() =>
            service.WriteOffAsync(w.Org, w.Store.Id, Guid.NewGuid(), [new(product, 1m)], w.User));

        // Neither refusal stored a document or moved stock.
        Assert.Empty(w.Db.WriteOffs);
        Assert.Equal(5m, w.Db.StockOf(product, w.Store.Id));
    }
}
