// =============================================================================
// Valdarex — Hoja oficial
// -----------------------------------------------------------------------------
// Una partida de la hoja a dos columnas (base / nueva).
// =============================================================================

namespace Valdarex.Ui.Core.Views.CostSheets;

/// <summary>Una partida de la hoja. Los dos importes pueden ser
/// huecos.</summary>
public sealed record OfficialSheetLine(
    string Number,
    string Label,
    decimal? Base,
    decimal? New,
    bool IsTotal);
