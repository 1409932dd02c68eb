/*
 * Reads job positions by id or for a whole organization, and saves them; a lookup by id can return
 * null.
 */
namespace Valdarex.Recipes.Abstractions;

using Valdarex.Recipes.Entities;

public interface IJobPositionRepository
{
	Task<JobPosition?> GetByIdAsync(Guid id, CancellationToken ct = default);

	Task<IReadOnlyList<JobPosition>> GetAllAsync(
		Guid organizationId, CancellationToken ct = default);

	Task SaveAsync(JobPosition position, CancellationToken ct = default);
}
