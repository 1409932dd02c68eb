/*
 * Pairs a product name with its id, which may be null.
 */
namespace Valdarex.Ui.Core.Views.CostSheets;

public record CostSheetProductOption(Guid? Id, string Name);
