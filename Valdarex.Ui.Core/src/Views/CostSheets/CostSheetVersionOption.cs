/*
 * Holds a version's id, number, whether it is current, and its display label.
 */
namespace Valdarex.Ui.Core.Views.CostSheets;

public record CostSheetVersionOption(Guid Id, int VersionNumber, bool IsCurrent, string Label);
