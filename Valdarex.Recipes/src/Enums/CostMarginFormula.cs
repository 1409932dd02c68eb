namespace Valdarex.Recipes.Enums;

public enum CostMarginFormula
{
	// La planilla original: Precio = (Costo × (1+M)) + GS. La M es
	// siempre markup sobre costo.
	MarkupOnCost,

	// Verdad de costeo: GNA = (P − Costo) / P. La M es margen sobre el precio;
	// siempre respetada, a costa del precio efectivo.
	MarginOnPrice,

	// Other names callers use for the same stored value (the fallback when nothing is set).
	CostPlusMargin = MarkupOnCost,
	Default = MarkupOnCost
}
