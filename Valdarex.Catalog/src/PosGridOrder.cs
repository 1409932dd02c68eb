namespace Valdarex.Catalog;

/// <summary>
/// How the POS product grid is ordered, and how pin/unpin respects that order.
/// Pure, framework-free logic — the ViewModel feeds it products and Settings values,
/// and applies the result. (Problem: "mejorar el pinear y despinear en productos")
/// </summary>
public static class PosGridOrder
{
    public const string SettingGroup = "app";

    /// <summary>Setting name for the pinned-products limit.</summary>
    public const string PinnedLimitSetting = "pos_pinned_limit";

    public const int DefaultPinnedLimit = 10;

    /// <summary>
    /// The grid's only ordering: pinned first, each block in its own custom order.
    /// Missing DisplayOrder sinks to the end of its group. Name breaks remaining ties.
    /// </summary>
    public static System.Linq.IOrderedEnumerable<Entities.Product> Sort(
        IEnumerable<Entities.Product> products) =>
        products
            .OrderBy(p => p.IsPinned ? 0 : 1)
            .ThenBy(p => p.DisplayOrder ?? int.MaxValue)
            .ThenBy(p => p.Name);

    /// <summary>
    /// Whether one more product may be pinned. The limit is a Setting (configurable),
    /// not a number in code.
    /// </summary>
    public static bool CanPin(int currentlyPinned, int limit) => currentlyPinned < limit;

    public static int ParsePinnedLimit(string? payload) =>
        int.TryParse(payload, out var n) && n > 0 ? n : DefaultPinnedLimit;

    /// <summary>
    /// The first product of the given product's block; null when it is already first
    /// or not in the list.
    /// </summary>
    public static Guid? FirstOfBlock(IReadOnlyList<(Guid Id, bool Pinned)> visibleInCurrentOrder,
        Guid id)
    {
        var at = IndexOf(visibleInCurrentOrder, id);
        if (at < 0) return null;
        var pinned = visibleInCurrentOrder[at].Pinned;
        for (var i = 0; i < visibleInCurrentOrder.Count; i++)
            if (visibleInCurrentOrder[i].Pinned == pinned)
                return visibleInCurrentOrder[i].Id == id ? null : visibleInCurrentOrder[i].Id;
        return null;
    }

    /// <summary>
    /// The last product of the given product's block; null when it is already last
    /// or not in the list.
    /// </summary>
    public static Guid? LastOfBlock(IReadOnlyList<(Guid Id, bool Pinned)> visibleInCurrentOrder,
        Guid id)
    {
        var at = IndexOf(visibleInCurrentOrder, id);
        if (at < 0) return null;
        var pinned = visibleInCurrentOrder[at].Pinned;
        for (var i = visibleInCurrentOrder.Count - 1; i >= 0; i--)
            if (visibleInCurrentOrder[i].Pinned == pinned)
                return visibleInCurrentOrder[i].Id == id ? null : visibleInCurrentOrder[i].Id;
        return null;
    }

    private static int IndexOf(
        IReadOnlyList<(Guid Id, bool Pinned)> visibleInCurrentOrder, Guid id)
    {
        for (var i = 0; i < visibleInCurrentOrder.Count; i++)
            if (visibleInCurrentOrder[i].Id == id) return i;
        return -1;
    }

    /// <summary>
    /// Dragging is custom ordering with zero modes: the list is again exactly what the user
    /// placed, regardless of pinning. Pinning decides which block a product belongs to;
    /// the order inside each block is set by dragging and is freely overridable. So the
    /// only constraint is that a product stays inside its own block — a pinned product can
    /// only swap places with other pinned products, never land among the unpinned ones.
    /// Returns the products whose position changed with their new DisplayOrder; empty when
    /// the drop would cross the block boundary or changes nothing.
    /// </summary>
    public static IReadOnlyDictionary<Guid, int> Move(
        IReadOnlyList<(Guid Id, int Order, bool Pinned)> visibleInCurrentOrder,
        Guid movedId, Guid targetId)
    {
        var none = new Dictionary<Guid, int>();
        if (movedId == targetId) return none;

        var from = -1; var to = -1;
        for (var i = 0; i < visibleInCurrentOrder.Count; i++)
        {
            if (visibleInCurrentOrder[i].Id == movedId) from = i;
            if (visibleInCurrentOrder[i].Id == targetId) to = i;
        }
        if (from < 0 || to < 0) return none;
        // A pinned product stays pinned: it only moves within the pinned block,
        // an unpinned one only within the rest. Crossing the boundary does nothing.
        if (visibleInCurrentOrder[from].Pinned != visibleInCurrentOrder[to].Pinned) return none;

        var orders = visibleInCurrentOrder.Select(v => v.Order).ToList();
        var ids = visibleInCurrentOrder.Select(v => v.Id).ToList();
        ids.RemoveAt(from);
        ids.Insert(to, movedId);

        var changed = new Dictionary<Guid, int>();
        for (var i = 0; i < ids.Count; i++)
            if (ids[i] != visibleInCurrentOrder[i].Id) changed[ids[i]] = orders[i];
        return changed;
    }
}
