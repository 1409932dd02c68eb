/*
 * Loads the cost sheet source data for one organization and period.
 */
namespace Valdarex.Recipes.Abstractions;

using Valdarex.Recipes.ValueObjects;

public interface ICostSheetSourceData
{
	Task<CostSheetSourceData> LoadAsync(
		Guid organizationId,
		CostSheetPeriod period,
		CancellationToken ct = default);
}
