namespace Valdarex.Recipes.Abstractions;

using Valdarex.Recipes.Entities;
using Valdarex.Recipes.Enums;

// Asignación organización gasto → fila oficial del OEE (lo persiste el editor de
// ficha de costos). La usa la solicitud de gastos de vuelta al asignar un gasto.
public interface ICostSheetExpenseRowRepository
{
	Task<IReadOnlyList<CostSheetExpenseRow>> GetAllAsync(
		Guid organizationId, CancellationToken ct = default);

	// Persiste la asignación; row null la quita.
	Task SetAsync(
		Guid organizationId, Guid expenseCategoryId,
		OfficialRow? row, CancellationToken ct = default);
}
