namespace Valdarex.Ui.Core.Views.Settings;

/// <summary>
/// One option of the margin formula selector: the persisted value and its
/// translated label.
/// </summary>
public record CostMarginFormulaOption(string Value, string Label);
