using Valdarex.Sync;

namespace Valdarex.Inventory.Entities;

/// <summary>A physical count at one location, with a line per lot whose stock it corrected.</summary>
public class StockCount : SyncableEntity
{
    public string Code { get; set; } = string.Empty;

    public Guid LocationId { get; init; }

    public Guid UserId { get; init; }

    public string? Note { get; init; }

    public List<StockCountLine> Lines { get; init; } = [];

    /// <summary>The document's printed code, taken from its id.</summary>
    public static string CodeFor(Guid id) => "CNT-" + id.ToString("N")[..8].ToUpperInvariant();
}

/// <summary>
/// One correction of a count: the product's system and counted totals, and the part of the
/// difference posted to this lot.
/// </summary>
public class StockCountLine
{
    public Guid Id { get; init; } = Guid.NewGuid();

    public Guid StockCountId { get; init; }

    public Guid ProductId { get; init; }

    public Guid? LotId { get; init; }

    public decimal SystemQuantity { get; init; }

    public decimal CountedQuantity { get; init; }

    public decimal Difference { get; init; }
}
