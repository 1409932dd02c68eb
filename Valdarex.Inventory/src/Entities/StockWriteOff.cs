using Valdarex.Sync;

namespace Valdarex.Inventory.Entities;

/// <summary>Stock taken out without a sale, filed under a reason.</summary>
public class StockWriteOff : SyncableEntity
{
    public string Code { get; set; } = string.Empty;

    public Guid LocationId { get; init; }

    public Guid ReasonId { get; init; }

    public Guid UserId { get; init; }

    public Guid? BeneficiaryUserId { get; init; }

    public string? Beneficiary { get; init; }

    public string? Note { get; init; }

    public decimal TotalCost { get; set; }

    public DateTime? CancelledAt { get; set; }

    public Guid? CancelledByUserId { get; set; }

    public bool IsCancelled => CancelledAt.HasValue;

    public List<StockWriteOffLine> Lines { get; init; } = [];

    /// <summary>The document's printed code, taken from its id.</summary>
    public static string CodeFor(Guid id) => "WOF-" + id.ToString("N")[..8].ToUpperInvariant();
}

/// <summary>Units of one product written off; no lot when the product was in none.</summary>
public class StockWriteOffLine
{
    public Guid Id { get; init; } = Guid.NewGuid();

    public Guid StockWriteOffId { get; init; }

    public Guid ProductId { get; init; }

    public Guid? LotId { get; init; }

    public decimal Quantity { get; init; }

    public decimal UnitCost { get; init; }
}
