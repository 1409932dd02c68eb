using Valdarex.Sync;

namespace Valdarex.Inventory.Entities;

/// <summary>A move of stock from one location to another, with one line per lot moved.</summary>
public class StockTransfer : SyncableEntity
{
    public string Code { get; set; } = string.Empty;

    public Guid FromLocationId { get; init; }

    public Guid ToLocationId { get; init; }

    public Guid UserId { get; init; }

    public string? Note { get; init; }

    public List<StockTransferLine> Lines { get; init; } = [];

    /// <summary>The document's printed code, taken from its id.</summary>
    public static string CodeFor(Guid id) => "TRF-" + id.ToString("N")[..8].ToUpperInvariant();
}

/// <summary>Units of one lot moved by a transfer.</summary>
public class StockTransferLine
{
    public Guid Id { get; init; } = Guid.NewGuid();

    public Guid StockTransferId { get; init; }

    public Guid ProductId { get; init; }

    public Guid LotId { get; init; }

    public decimal Quantity { get; init; }
}
