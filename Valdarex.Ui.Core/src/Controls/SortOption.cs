namespace Valdarex.Ui.Core.Controls;

/// <summary>
/// One selectable entry of a sort combo.
/// </summary>
/// <param name="Descending">False sorts the field's values upward, true downward.</param>
public record SortOption(string Value, string Label, bool Descending = false);
