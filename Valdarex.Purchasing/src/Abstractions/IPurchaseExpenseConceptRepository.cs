using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Valdarex.Purchasing.Entities;

namespace Valdarex.Purchasing.Abstractions;

/// <summary>
/// Acceso a <see cref="PurchaseExpenseConcept"/>, catálogo de conceptos de gasto de compra
/// (sobre la disciplina de <c>ISupplierRepository</c>).
/// </summary>
public interface IPurchaseExpenseConceptRepository
{
    Task<PurchaseExpenseConcept?> GetByIdAsync(System.Guid id, CancellationToken ct = default);
    Task<IReadOnlyList<PurchaseExpenseConcept>> GetAllAsync(System.Guid organizationId, bool includeInactive = false, CancellationToken ct = default);
    Task SaveAsync(PurchaseExpenseConcept concept, CancellationToken ct = default);

    /// <summary>
    /// Elimina el concepto sólo si ningún <see cref="PackageExpense"/> lo referencia todavía;
    /// si alguno existe lanza <see cref="System.InvalidOperationException"/> — prohibición dura,
    /// la desactivación es el camino legítimo.
    /// </summary>
    Task DeleteAsync(System.Guid id, CancellationToken ct = default);

    /// <summary>True si algún <see cref="PackageExpense"/> referencia el concepto; la UI lo usa para preguntar antes de borrar.</summary>
    Task<bool> IsInUseAsync(System.Guid conceptId, CancellationToken ct = default);
}
