/*
 * Checks that a transfer moves stock between two locations oldest lot first, with one document
 * line per lot taken. A transfer to the same place, or one beyond the origin's stock, is refused
 * and writes nothing.
 */
using Valdarex.Inventory;
using Valdarex.Inventory.Enums;
using Xunit;

namespace Valdarex.Tests.Inventory;

public class TransferServiceTests
{
    private static TransferService ServiceOver(InventoryWorld w) => new(w.Db, w.Db, w.Db, w.Db);

    [Fact]
    public async Task A_transfer_moves_the_quantity_from_the_origin_to_the_destination_oldest_lot_first()
    {
        var w = new InventoryWorld();
        var product = Guid.NewGuid();
        var old = w.Receive(product, w.Warehouse, 4m, new DateTime(2026, 1, 1));
        var recent = w.Receive(product, w.Warehouse, 10m, new DateTime(2026, 2, 1));

        // Two lines of 3 for one product make 6: the old lot gives all its 4 and the recent lot 2,
        // leaving 14 - 6 = 8 in the warehouse.
        var transfer = await ServiceOver(w).TransferProductsAsync(w.Org, w.Warehouse.Id, w.Store.Id,
            [(product, 3m), (product, 3m)], w.User);

        Assert.Equal(8m, w.Db.StockOf(product, w.Warehouse.Id));
        Assert.Equal(6m, w.Db.StockOf(product, w.Store.Id));
        Assert.Equal(0m, w.LotStock(old, w.Warehouse));
        Assert.Equal(2m, w.LotStock(recent, w.Store));
        // Lines follow the lots taken, not the requested lines.
        Assert.Equal([(old.Id, 4m), (recent.Id, 2m)], transfer.Lines.Select(l => (l.LotId, l.Quantity)));
        Assert.All(w.Db.Movements.Where(m => m.ReferenceId == transfer.Id),
            m => Assert.Equal((LotMovementType.Transfer, "StockTransfer"), (m.Type, m.ReferenceType)));
        Assert.Same(transfer, Assert.Single(w.Db.Transfers));
    }

    [Fact]
    public async Task A_transfer_to_the_same_place_or_beyond_the_origin_stock_is_refused_and_writes_nothing()
    {
        var w = new InventoryWorld();
        var product = Guid.NewGuid();
        w.Receive(product, w.Warehouse, 4m, new DateTime(2026, 1, 1));
        var service = ServiceOver(w);

        // ThrowsAnyAsync also accepts exception types derived from InvalidOperationException.
        await Assert.ThrowsAnyAsync<InvalidOperationException>(() =>
            service.TransferProductsAsync(w.Org, w.Warehouse.Id, w.Warehouse.Id, [(product, 1m)], w.User));
        // 5 exceeds the 4 the warehouse holds.
        await Assert.ThrowsAnyAsync<InvalidOperationException>(() =>
            service.TransferProductsAsync(w.Org, w.Warehouse.Id, w.Store.Id, [(product, 5m)], w.User));

        Assert.Empty(w.Db.Transfers);
        Assert.Equal(4m, w.Db.StockOf(product, w.Warehouse.Id));
    }
}
