/*
 * Keeps one set of tag ids for each instance.
 */
namespace Valdarex.Ui.Core.Views.CostSheets;

public sealed class CostSheetListMemory
{
    /// <summary>
    /// The property is get-only, so callers change this one set in place, and duplicate ids are
    /// stored once.
    /// </summary>
    public HashSet<System.Guid> TagIds { get; } = new();
}
