using System.Text.Json.Serialization;
using Valdarex.Inventory.Enums;

namespace Valdarex.Inventory.Entities;

/// <summary>
/// One signed change to a lot's stock at a location; the ledger is the only source of stock.
/// Append-only: it travels as a row and is scoped to its organization through its lot.
/// </summary>
public class LotMovement
{
    public Guid Id { get; init; } = Guid.NewGuid();

    public Guid LotId { get; init; }

    /// <summary>Empty means the organization's default location; the context fills it in.</summary>
    public Guid LocationId { get; set; }

    public LotMovementType Type { get; init; }

    /// <summary>Positive adds stock to the lot at the location, negative takes it out.</summary>
    public decimal Quantity { get; init; }

    /// <summary>The lot's stock at the location once this movement is applied.</summary>
    public decimal ResultingStock { get; init; }

    /// <summary>Name of the document type behind the movement ("StockTransfer", "Sale", ...).</summary>
    public string? ReferenceType { get; init; }

    public Guid? ReferenceId { get; init; }

    public string? Note { get; init; }

    public Guid UserId { get; init; }

    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;

    [JsonIgnore]
    public Lot Lot { get; init; } = null!;
}
