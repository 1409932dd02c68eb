namespace Valdarex.Ui.Core.Services;

/// <summary>
/// Datos del gasto del paquete capturados por el diálogo. ConceptId vacío = el
/// usuario tecleó un concepto que aún no existe; el llamador lo crea (o
/// reutiliza el que ya existía) antes de registrar el gasto.
/// </summary>
public record PackageExpenseDraft(Guid ConceptId, decimal Amount, Guid CurrencyId);
