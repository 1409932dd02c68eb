/*
 * Two levels for a gap in a cost sheet: missing outright, or needing review.
 */
namespace Valdarex.Ui.Core.Views.CostSheets;

public enum CostSheetMissingLevel
{
    Missing,
    Review
}
