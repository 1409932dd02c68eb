using Valdarex.Recipes.ValueObjects;

namespace Valdarex.Recipes;

/// <summary>
/// Comprobaciones de la oficialización: los gastos de fabricación y comercialización no deben
/// superar un porcentaje del sueldo directo, y el margen no debe pasar del tope de referencia.
/// </summary>
public static class CostSheetChecks
{
    public static readonly decimal DefaultMaxOverheadPercentProduction = 150m;
    public static readonly decimal DefaultMaxOverheadPercentServices = 100m;
    public static readonly decimal DefaultMaxProfitPercent = 30m;

    /// <summary>Gastos de fabricación + comercialización, en valor absoluto.</summary>
    public static decimal OverheadSum(OfficialCostRows rows)
    {
        return rows.ProductionOverhead + rows.AdminOverhead + rows.Distribution;
    }

    /// <summary>Cierto cuando los gastos de fabricación + comercialización no superan el porcentaje indicado del sueldo directo.</summary>
    public static bool OverheadWithinLimit(OfficialCostRows rows, decimal maxOverheadPercent)
    {
        return OverheadSum(rows) <= rows.DirectSalary * maxOverheadPercent / 100m;
    }

    /// <summary>Cierto cuando el margen está dentro del máximo de referencia (un margen sin calcular no cuenta).</summary>
    public static bool MarginWithinReference(decimal? marginPercent, decimal maxProfitPercent)
    {
        if (marginPercent.HasValue)
        {
            decimal value = marginPercent.Value;

            return value <= maxProfitPercent;
        }

        return true;
    }
}
