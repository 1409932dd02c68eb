/*
 * Supplies per-product unit costs that can vary with delivery time, and loads such a cost lookup
 * for one organization.
 */
namespace Valdarex.POS;

public interface ISheetUnitCosts
{
    IReadOnlyCollection<Guid> ProductIds { get; }
    decimal? UnitCostAt(Guid productId, DateTime deliveredAtUtc);
}

public interface ISheetUnitCostsLoader
{
    Task<ISheetUnitCosts> LoadAsync(Guid organizationId, CancellationToken ct = default);
}
