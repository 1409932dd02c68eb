namespace Valdarex.Recipes.Abstractions;

using Valdarex.Recipes.Entities;
using Valdarex.Recipes.Enums;
using Valdarex.Sync;

public interface ICostSheetRepository
{
	Task<CostSheet?> GetByIdAsync(Guid id, CancellationToken ct = default);

	// Como GetByIdAsync, también si la ficha está archivada (borrado lógico).
	Task<CostSheet?> GetByIdIncludingArchivedAsync(Guid id, CancellationToken ct = default);

	// Fichas-versión por id exacto (los sub-fichas; Nothing se omite).
	Task<IReadOnlyList<CostSheet>> GetComponentsAsync(
		IEnumerable<Guid> versionIds, CancellationToken ct = default);

	// Publicadas que referencian alguna de esas versiones (SubSheetVersionId).
	Task<IReadOnlyList<CostSheet>> GetDependentsOfVersionsAsync(
		IEnumerable<Guid> versionIds, CancellationToken ct = default);

	// Todas las fichas publicadas de la organización (grilla de fichas-sheet).
	Task<IReadOnlyList<CostSheet>> GetAllPublishedAsync(
		Guid organizationId, CancellationToken ct = default);

	// Borradores de fichas de producto con artículo asignado (no borrados).
	Task<IReadOnlyList<CostSheet>> GetAllProductDraftsAsync(
		Guid organizationId, CancellationToken ct = default);

	Task<IReadOnlyList<CostSheet>> GetUnpublishedComplementsAsync(
		Guid organizationId, CancellationToken ct = default);

	Task<CostSheet?> GetCurrentByProductAsync(Guid productId, CancellationToken ct = default);

	Task<IReadOnlyList<CostSheet>> GetVersionsByProductAsync(
		Guid productId, CancellationToken ct = default);

	Task<CostSheet?> GetDraftAsync(
		Guid? productId, Guid? previousVersionId, CancellationToken ct = default);

	Task<IReadOnlySet<Guid>> GetPublishedIdsWithDraftAsync(
		Guid organizationId, CancellationToken ct = default);

	Task DiscardDraftAsync(CostSheet draft, CancellationToken ct = default);

	// Grilla paginada (server-side, como las solicitudes): las fichas vigentes
	// (IsCurrent = 1) o archivadas, con búsqueda en nombre/artículo y orden.
	Task<PagedResult<CostSheet>> GetCurrentPageAsync(
		Guid organizationId, int skip, int take,
		string? search = null, string? sortBy = null, bool sortDescending = false,
		CancellationToken ct = default);

	Task<PagedResult<CostSheet>> GetArchivedPageAsync(
		Guid organizationId, int skip, int take,
		string? search = null, string? sortBy = null, bool sortDescending = false,
		CancellationToken ct = default);

	// Pasa una ficha archivada (IsCurrent = 0) a vigente (IsCurrent = 1).
	Task RestoreAsync(Guid sheetId, CancellationToken ct = default);

	Task<IReadOnlyList<CostSheet>> GetUnassignedCurrentAsync(
		Guid organizationId, CancellationToken ct = default);

	Task<IReadOnlyDictionary<Guid, CostSheet>> GetCurrentByProductsAsync(
		Guid organizationId,
		IReadOnlyList<Guid> productIds,
		CancellationToken ct = default);

	Task<IReadOnlySet<Guid>> GetCostedProductIdsAsync(
		Guid organizationId, CancellationToken ct = default);

	// Ficha publicada más reciente con gastos cargados (baja/alta del personal).
	Task<CostSheet?> GetNewestWithExpensesAsync(
		Guid organizationId, CancellationToken ct = default);

	// Líneas de insumo de las fichas publicadas vigentes (una query ligera,
	// sin expresiones ni ventas).
	Task<KnownIngredientLines> GetIngredientLinesAsync(
		Guid organizationId, CancellationToken ct = default);

	Task SaveAsync(CostSheet costSheet, CancellationToken ct = default);
}
