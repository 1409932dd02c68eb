using Valdarex.Catalog.Entities;
using Valdarex.Recipes.Entities;

namespace Valdarex.Ui.Core.Views.CostSheets;

/// <summary>Insumo sugerido por la escaneadora, con la ficha que le da su costo.</summary>
public sealed record IngredientSuggestion(CostSheetLine Line, string SheetName);
