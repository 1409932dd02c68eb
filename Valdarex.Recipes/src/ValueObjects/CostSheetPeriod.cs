namespace Valdarex.Recipes.ValueObjects;

/// <summary>
/// Periodo de costeo: mes(es) calendario completo(s). El rango cerrado es
/// siempre el verdadero; <see cref="Months"/> es derivado, nunca fuente de verdad.
/// </summary>
public readonly record struct CostSheetPeriod(DateOnly From, DateOnly To)
{
    public const int MinMonths = 1;
    public const int MaxMonths = 24;
    public const int DefaultMonths = 3;

    public int Months => Math.Max(1, (To.Year - From.Year) * 12 + To.Month - From.Month + 1);

    public bool Contains(DateOnly day) => day >= From && day <= To;

    /// <summary>
    /// Los <paramref name="months"/> meses calendario completos inmediatamente
    /// anteriores al mes en curso: del día 1 de <paramref name="months"/> meses
    /// atrás al último día del mes anterior. El mes en curso nunca se incluye.
    /// </summary>
    public static CostSheetPeriod LastCompleteMonths(DateOnly today, int months)
    {
        months = Math.Clamp(months, MinMonths, MaxMonths);
        var firstCurrent = new DateOnly(today.Year, today.Month, 1);
        return new CostSheetPeriod(firstCurrent.AddMonths(-months), firstCurrent.AddDays(-1));
    }
}
