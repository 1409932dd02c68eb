using Valdarex.Sync;

namespace Valdarex.Recipes.Entities;

/// <summary>A job position whose salary and hours price the labour lines of cost sheets.</summary>
public class JobPosition : SyncableEntity
{
    public string Name { get; set; } = string.Empty;
    public decimal MonthlySalary { get; set; }
    public decimal MonthlyHours { get; set; }
    public Guid CurrencyId { get; set; }

    public decimal HourlyWage => CostSheetAutoFill.HourlyWage(MonthlySalary, MonthlyHours);
}
