using Valdarex.Sync;

namespace Valdarex.Inventory.Entities;

/// <summary>Goods the business makes itself, each finished product entered as a new lot.</summary>
public class StockProduction : SyncableEntity
{
    public string Code { get; set; } = string.Empty;

    public Guid LocationId { get; init; }

    public Guid UserId { get; init; }

    public string? Note { get; init; }

    public decimal TotalCost { get; set; }

    public DateTime? CancelledAt { get; set; }

    public Guid? CancelledByUserId { get; set; }

    public bool IsCancelled => CancelledAt.HasValue;

    public List<StockProductionLine> Lines { get; init; } = [];

    /// <summary>The document's printed code, taken from its id.</summary>
    public static string CodeFor(Guid id) => "PRD-" + id.ToString("N")[..8].ToUpperInvariant();
}

/// <summary>One finished product and the lot it created, with that lot's dates.</summary>
public class StockProductionLine
{
    public Guid Id { get; init; } = Guid.NewGuid();

    public Guid StockProductionId { get; init; }

    public Guid ProductId { get; init; }

    public Guid LotId { get; init; }

    public decimal Quantity { get; init; }

    public decimal UnitCost { get; init; }

    public DateOnly? ManufacturedOn { get; init; }

    public DateOnly? ExpiresOn { get; init; }
}
