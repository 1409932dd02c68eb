/*
 * Checks that applying a count at a location turns each difference between counted and ledger
 * stock into Correction movements that reference the count. Counts with nothing to correct are
 * refused and leave nothing stored.
 */
using Valdarex.Inventory;
using Valdarex.Inventory.Enums;
using Xunit;

namespace Valdarex.Tests.Inventory;

public class StockCountServiceTests
{
    /// <summary>
    /// The same fake fills all four repository parameters.
    /// </summary>
    private static StockCountService ServiceOver(InventoryWorld w) => new(w.Db, w.Db, w.Db, w.Db);

    [Fact]
    public async Task A_count_posts_its_differences_as_correction_movements()
    {
        var w = new InventoryWorld();
        var short_ = Guid.NewGuid();
        var over = Guid.NewGuid();
        var same = Guid.NewGuid();
        var oldLot = w.Receive(short_, w.Store, 6m, new DateTime(2026, 1, 1));
        w.Receive(short_, w.Store, 4m, new DateTime(2026, 2, 1));
        w.Receive(over, w.Store, 2m, new DateTime(2026, 1, 1));
        w.Receive(same, w.Store, 5m, new DateTime(2026, 1, 1));

        // short_ holds 10 and is counted 7; over holds 2 and is counted 5; same matches its 5.
        // Only the first two differ.
        var count = await ServiceOver(w).ApplyAsync(w.Org, w.Store.Id,
            [new(short_, 7m), new(over, 5m), new(same, 5m)], w.User);

        Assert.Equal(7m, w.Db.StockOf(short_, w.Store.Id));
        // The shortage of 3 comes off the oldest lot: 6 - 3 = 3.
        Assert.Equal(3m, w.LotStock(oldLot, w.Store));
        Assert.Equal(5m, w.Db.StockOf(over, w.Store.Id));
        Assert.DoesNotContain(count.Lines, l => l.ProductId == same);
        var moves = w.Db.Movements.Where(m => m.ReferenceId == count.Id).ToList();
        Assert.Equal(2, moves.Count);
        Assert.All(moves, m => Assert.Equal(LotMovementType.Correction, m.Type));
    }

    [Fact]
    public async Task A_count_of_a_product_without_lots_or_without_any_difference_is_refused()
    {
        var w = new InventoryWorld();
        var stocked = Guid.NewGuid();
        w.Receive(stocked, w.Store, 5m, new DateTime(2026, 1, 1));
        var service = ServiceOver(w);

        // This product has no lots at all; the next call counts exactly what the ledger holds.
        await Assert.ThrowsAsync<StockCountException>(() =>
            service.ApplyAsync(w.Org, w.Store.Id, [new(Guid.NewGuid(), 3m)], w.User));
        await Assert.ThrowsAsync<StockCountException>(() =>
            service.ApplyAsync(w.Org, w.Store.Id, [new(stocked, 5m)], w.User));

        Assert.Empty(w.Db.Counts);
    }
}
