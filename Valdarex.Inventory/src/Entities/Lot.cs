using Valdarex.Sync;

namespace Valdarex.Inventory.Entities;

/// <summary>
/// One batch of a product, with what each unit cost in the lot's currency. Its stock is not
/// stored here: it is the sum of its movements.
/// </summary>
public class Lot : SyncableEntity
{
    public Guid ProductId { get; init; }

    public string Code { get; init; } = string.Empty;

    /// <summary>Landed cost of one unit, in <see cref="CostCurrencyId"/>.</summary>
    public decimal FinalUnitCost { get; init; }

    public Guid CostCurrencyId { get; init; }

    /// <summary>Rate from the cost currency to the base currency when the lot came in.</summary>
    public decimal AppliedRate { get; init; } = 1m;

    public DateOnly? EnteredOn { get; set; }

    public DateOnly? ManufacturedOn { get; set; }

    public DateOnly? ExpiresOn { get; set; }
}
