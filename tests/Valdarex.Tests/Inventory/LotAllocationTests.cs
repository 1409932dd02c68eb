/*
 * Checks how a quantity is split over lots: oldest creation date first, empty lots skipped, any
 * excess put on the newest lot, and a zero quantity rejected.
 */
using Valdarex.Inventory;
using Xunit;

namespace Valdarex.Tests.Inventory;

public class LotAllocationTests
{
    private static readonly Guid January = Guid.NewGuid(), February = Guid.NewGuid(), March = Guid.NewGuid();

    [Fact]
    public void A_sale_takes_the_oldest_lot_first_and_skips_the_empty_ones()
    {
        var lots = new[]
        {
            new LotStock(March, new DateTime(2026, 3, 1), 10m),
            new LotStock(January, new DateTime(2026, 1, 1), 0m),
            new LotStock(February, new DateTime(2026, 2, 1), 4m),
        };

        // The input order does not matter. January is empty, so 6 is taken as 4 from February and
        // 2 from March.
        var taken = LotAllocation.Allocate(lots, 6m);

        Assert.Equal([(February, 4m), (March, 2m)], taken);
    }

    [Fact]
    public void An_oversold_sale_puts_the_rest_on_the_newest_lot_and_no_lot_gives_nothing()
    {
        var lots = new[]
        {
            new LotStock(January, new DateTime(2026, 1, 1), 5m),
            new LotStock(February, new DateTime(2026, 2, 1), 3m),
        };

        // 10 against 5 + 3 in stock: January gives its 5, and February takes the remaining 5
        // although it holds 3.
        Assert.Equal([(January, 5m), (February, 5m)], LotAllocation.Allocate(lots, 10m));
        Assert.Empty(LotAllocation.Allocate([], 1m));
        Assert.Throws<ArgumentOutOfRangeException>(() => LotAllocation.Allocate(lots, 0m));
    }
}
