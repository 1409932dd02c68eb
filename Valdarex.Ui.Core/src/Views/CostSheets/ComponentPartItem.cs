using Valdarex.Recipes;
using System.Windows.Input;

namespace Valdarex.Ui.Core.Views.CostSheets;

/// <summary>
/// One part of the composition of a sale row, as the grid shows it.
/// </summary>
/// <param name="Text">What this part is.</param>
/// <param name="AmountText">Its amount, as display text.</param>
public sealed record ComponentPartItem(string Text, string AmountText)
{
    /// <summary>The expansion node behind this part.</summary>
    public ExpandedLine? Expanded { get; init; }

    /// <summary>The sale row whose machine this part exposes — what every management button acts on.</summary>
    public Guid TopLineId { get; init; }

    /// <summary>The machine's own line this part reads.</summary>
    public Guid SourceLineId { get; init; }

    /// <summary>Whether this part has been removed from the costing of the line.</summary>
    public bool IsExcluded { get; init; }

    /// <summary>Whether the part's management buttons may act.</summary>
    public bool CanAct { get; init; }

    public bool IsActive => !IsExcluded;

    public bool CanRemove => CanAct && !IsExcluded;

    public bool CanRestore => CanAct && IsExcluded;

    public bool CanAdopt => CanAct && !IsExcluded;

    /// <summary>What a removed part shows instead of its components, so removing one is seen at once.</summary>
    public string RemovedText { get; init; } = string.Empty;

    public ICommand? RemoveCommand { get; init; }

    public ICommand? RestoreCommand { get; init; }

    public ICommand? AdoptCommand { get; init; }
}
