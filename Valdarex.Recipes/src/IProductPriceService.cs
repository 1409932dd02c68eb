/*
 * Reports price status for a list of products and recalculates their prices, both for one
 * organization and against a given base currency.
 */
namespace Valdarex.Recipes;

using Valdarex.Catalog.Entities;

public interface IProductPriceService
{
	Task<IReadOnlyDictionary<Guid, ProductPriceStatus>> GetStatusAsync(
		Guid organizationId,
		Currency baseCurrency,
		IReadOnlyList<Guid> productIds,
		CancellationToken ct = default);

	Task<RecalculateResult> RecalculateAsync(
		Guid organizationId,
		Currency baseCurrency,
		IReadOnlyList<Guid> productIds,
		CancellationToken ct = default);
}
