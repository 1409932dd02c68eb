namespace Valdarex.Ui.Core.Services;

/// <summary>Datos capturados por el diálogo de nuevo gasto (sin organización ni fecha: las asigna el caso de uso).</summary>
public record ExpenseDraft(string Description, decimal Amount, Guid CurrencyId, Guid CategoryId);
