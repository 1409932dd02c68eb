namespace Valdarex.POS;

/// <summary>
/// One historical computing cost of a sheet, with its date of validity.
/// </summary>
public readonly record struct SheetCostVersion(Guid ProductId, DateTime PublishedAt, decimal UnitCost);
