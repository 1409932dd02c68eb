using Valdarex.Sync;

namespace Valdarex.Recipes.Entities;

/// <summary>A tag of the cost-sheet list (rules in <see cref="CostSheetTagRules"/>).</summary>
public class CostSheetTag : SyncableEntity
{
    public string Name { get; set; } = string.Empty;
    public string? Color { get; set; }
    public int SortOrder { get; set; }
}
