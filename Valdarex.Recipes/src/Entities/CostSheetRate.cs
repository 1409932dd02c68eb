namespace Valdarex.Recipes.Entities;

/// <summary>A fixed exchange rate a cost sheet holds for one currency (see <see cref="CostSheetRates"/>).</summary>
public class CostSheetRate
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public Guid CostSheetId { get; init; }
    public Guid CurrencyId { get; init; }
    public decimal Rate { get; set; }
    public DateOnly RateDate { get; set; }
}
