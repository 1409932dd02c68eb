using Valdarex.Recipes.Entities;

namespace Valdarex.Recipes;

/// <summary>Línea de una expansión con su posición relativa a la ficha padre.</summary>
public sealed record ExpandedLine(
    CostSheetLine Line,
    string Path,
    Guid TopComponentLineId,
    Guid SourceLineId = default,
    bool IsExcluded = false);
