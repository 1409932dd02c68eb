namespace Valdarex.Ui.Core.Views.Reports;

/// <summary>The periods one can report on, and how they are named.</summary>
public sealed record GrowthGranularityChoice(GrowthGranularity Value, string Label);
