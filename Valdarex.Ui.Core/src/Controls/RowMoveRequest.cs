namespace Valdarex.Ui.Core.Controls;

/// <summary>A drag-to-reorder request identified by the dragged row and its drop target.</summary>
public record RowMoveRequest(object Moved, object Target);
