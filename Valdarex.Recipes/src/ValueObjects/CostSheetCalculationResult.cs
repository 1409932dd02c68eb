using Valdarex.Recipes.Enums;

namespace Valdarex.Recipes.ValueObjects;

/// <summary>
/// Resultado de calcular una ficha de costo.
/// </summary>
public record CostSheetCalculationResult(
    IReadOnlyList<CostSheetLineResult> Lines,
    decimal TotalUnitCost,
    decimal? SuggestedPrice,
    decimal DirectUnitCost,
    decimal AddedValueUnitCost,
    OfficialCostRows Rows)
{
    /// <summary>An expenses sheet's lines per month, each at its allocated share, in the base currency.</summary>
    public decimal MonthlyTotal { get; init; }
}

/// <summary>Resultado de calcular una linea de la ficha.</summary>
public record CostSheetLineResult(
    Guid LineId,
    CostSheetLineType Type,
    decimal UnitCostInLineCurrency,
    decimal UnitCostInBaseCurrency)
{
    public int ComponentVersionNumber { get; init; }
    public string ComponentName { get; init; } = string.Empty;
    public decimal ComponentMaterial { get; init; }
    public decimal ComponentSalary { get; init; }
    public decimal ComponentExpenses { get; init; }
    public IReadOnlyList<ComponentPartResult> Parts { get; init; } = Array.Empty<ComponentPartResult>();
}

/// <summary>Resultado de calcular una hoja de un compuesto.</summary>
public record ComponentPartResult(
    ExpandedLine Expanded,
    decimal CostInBaseCurrency)
{
    public bool IsSalary => Expanded.Line.Type == CostSheetLineType.Labor;
    public bool IsExpense => CostSheetComposition.IsExpenseType(Expanded.Line.Type);
}
