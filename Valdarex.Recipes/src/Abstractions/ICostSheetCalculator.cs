namespace Valdarex.Recipes.Abstractions;

using Valdarex.Recipes.Entities;
using Valdarex.Recipes.Enums;
using Valdarex.Recipes.ValueObjects;

public interface ICostSheetCalculator
{
	/// <summary>Cálculo OEE: CostoUnitario (overheads sobre M.O.D) → Subtotal →
	/// Total → Utilidad y/o Margen y Precio. <paramref name="formula"/> es el origen
	/// del margen (markup / margen en precio). Las ventas se resuelven con el padrón
	/// interno (sin proveedores externos).</summary>
	Task<CostSheetCalculationResult> CalculateAsync(
		CostSheet costSheet,
		CostMarginFormula formula,
		CancellationToken ct = default);

	/// <summary>Igual que arriba, pero resolviendo las líneas tipo Componente contra
	/// <paramref name="components"/> (ficha-versión id → ficha resuelta). Costear un
	/// complemento bajo demanda = ficha del complemento en curso + las publicadas.</summary>
	Task<CostSheetCalculationResult> CalculateAsync(
		CostSheet costSheet,
		CostMarginFormula formula,
		IReadOnlyDictionary<Guid, CostSheet> components,
		CancellationToken ct = default);

	// Inversa #2: el margen implícito cuando precio y costo se registran a mano.
	decimal? DeriveMarginPercent(decimal totalUnitCost, decimal price, CostMarginFormula formula);
}
