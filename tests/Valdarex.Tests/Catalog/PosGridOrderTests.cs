/*
 * Tests the POS grid order. Pinned products form a leading block sorted by display order, a drag
 * reorders only within its own block, and a parsed limit caps how many tiles can be pinned.
 */
using Valdarex.Catalog;
using Valdarex.Catalog.Entities;
using Xunit;

namespace Valdarex.Tests.Catalog;

public class PosGridOrderTests
{
    [Fact]
    public void Pinned_products_lead_and_a_drag_stays_inside_its_block()
    {
        var a = new Product { Name = "A", IsPinned = true, DisplayOrder = 2 };
        var b = new Product { Name = "B", IsPinned = true, DisplayOrder = 1 };
        var c = new Product { Name = "C", DisplayOrder = 0 };
        var d = new Product { Name = "D" };
        // B (order 1) comes before A (order 2) among the pinned products, and the unpinned C and D
        // follow.
        Assert.Equal(new[] { b, a, c, d }, PosGridOrder.Sort([d, c, a, b]).ToArray());

        var grid = new List<(Guid Id, int Order, bool Pinned)>
            { (b.Id, 1, true), (a.Id, 2, true), (c.Id, 3, false), (d.Id, 4, false) };
        var moved = PosGridOrder.Move(grid, a.Id, b.Id);
        // Dragging A onto B swaps their orders, and only the ids whose order changed are returned.
        Assert.Equal(new Dictionary<Guid, int> { [a.Id] = 1, [b.Id] = 2 }, moved);
        // An unpinned tile dropped on a pinned one would cross blocks, so nothing changes.
        Assert.Empty(PosGridOrder.Move(grid, c.Id, a.Id));
        // An unreadable limit falls back to the default of 10: ten pinned leave no room.
        Assert.False(PosGridOrder.CanPin(10, PosGridOrder.ParsePinnedLimit("0")));
        Assert.True(PosGridOrder.CanPin(9, PosGridOrder.ParsePinnedLimit("0")));
    }
}
