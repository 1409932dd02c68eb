/*
 * Stores an organization's cost sheet tags and the links that attach them to sheets. Tags are
 * listed, saved and deleted. Links are read for given sheets or for the whole organization, copied
 * from one sheet to another, or set for a sheet from a list of tag ids.
 */
namespace Valdarex.Recipes.Abstractions;

using Valdarex.Recipes.Entities;

public interface ICostSheetTagRepository
{
	Task<IReadOnlyList<CostSheetTag>> GetAllAsync(
		Guid organizationId, CancellationToken ct = default);

	Task SaveAsync(CostSheetTag tag, CancellationToken ct = default);

	Task DeleteAsync(CostSheetTag tag, CancellationToken ct = default);

	Task<IReadOnlyList<CostSheetTagLink>> GetLinksAsync(
		IEnumerable<Guid> sheetIds,
		CancellationToken ct = default);

	Task<IReadOnlyList<CostSheetTagLink>> GetAllLinksAsync(
		Guid organizationId, CancellationToken ct = default);

	Task CopyLinksAsync(
		Guid organizationId, Guid fromSheetId, Guid toSheetId,
		CancellationToken ct = default);

	Task SetLinksAsync(
		Guid organizationId, Guid sheetId,
		IEnumerable<Guid> tagIds, CancellationToken ct = default);
}
