using Valdarex.POS.Entities;

namespace Valdarex.Ui.Core.Services;

/// <summary>Respuesta del diálogo de apertura de turno POS.</summary>
/// <param name="Counts">Líneas de efectivo contadas al abrir.</param>
/// <param name="RegisterId">Identificador de la caja; puede ser nulo.</param>
public record OpenShiftAnswer(
    IReadOnlyList<ShiftCashCount> Counts,
    Guid? RegisterId);
