/*
 * Resolves a product's unit cost in two steps per call: fetch the organization's cost-margin
 * formula, then return the cost resolver's nullable result unchanged.
 */
using Valdarex.Inventory.Abstractions;
using Valdarex.Recipes;

namespace Valdarex.Ui.Core.Services;

/// <summary>
/// The inventory adapter of the cost resolver. It sources the org's active cost
/// rule via <see cref="NewProductFlow.ResolveCostMarginFormulaAsync"/> and hands it
/// to <see cref="IProductCostResolver"/> to resolve a product's unit cost.
/// </summary>
public sealed class StandardCostResolver(IProductCostResolver costs, NewProductFlow flow) : IStandardCostResolver
{
    public async Task<decimal?> ResolveUnitCostAsync(Guid organizationId, Guid productId,
        CancellationToken ct = default)
    {
        // The cancellation token goes only to the cost lookup, not to this formula lookup.
        var formula = await flow.ResolveCostMarginFormulaAsync(organizationId);
        return await costs.ResolveAsync(organizationId, productId, formula, ct);
    }
}
