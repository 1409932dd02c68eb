/*
 * Pairs a cost sheet line type value with the label shown for it.
 */
using Valdarex.Recipes.Enums;

namespace Valdarex.Ui.Core.Views.CostSheets;

public record CostSheetLineTypeOption(CostSheetLineType Value, string Label);
