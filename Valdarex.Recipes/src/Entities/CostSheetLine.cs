using Valdarex.Recipes.Enums;

namespace Valdarex.Recipes.Entities;

/// <summary>
/// One line of a cost sheet: a material, a labour line (by time norm or by salary), an expense or
/// a component (another sheet). Lives inside its <see cref="CostSheet"/>.
/// </summary>
public class CostSheetLine
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public Guid CostSheetId { get; init; }

    public CostSheetLineType Type { get; set; }
    public CostSheetLineSource Source { get; set; }
    public Guid? SourceId { get; set; }
    public Guid? ProductId { get; set; }

    /// <summary>The sheet version a Component line brings in.</summary>
    public Guid? ComponentSheetId { get; set; }

    public string Description { get; set; } = string.Empty;
    public Guid? UnitOfMeasureId { get; set; }
    public Guid CurrencyId { get; set; }

    /// <summary>The quantity per product (the norm) of a material line.</summary>
    public decimal? Quantity { get; set; }

    /// <summary>How many products <see cref="TotalCost"/> is spread over (an expense's monthly volume).</summary>
    public decimal Yield { get; set; } = 1m;

    public decimal? UnitPrice { get; set; }
    public decimal UnitCostInLineCurrency { get; set; }

    /// <summary>The line's cost in its currency before <see cref="Yield"/> and <see cref="AllocationPercent"/>.</summary>
    public decimal TotalCost { get; set; }

    public decimal? PackagePrice { get; set; }
    public decimal? PackageContent { get; set; }
    public string? PurchaseUnitLabel { get; set; }

    public decimal? Workers { get; set; }
    public decimal? TimeNormHours { get; set; }
    public decimal? HourlyWage { get; set; }
    public decimal? ExtraPayPerHour { get; set; }
    public decimal? MonthlySalary { get; set; }
    public decimal? MonthlyHours { get; set; }

    /// <summary>The share of <see cref="TotalCost"/> that falls on this product; null is all of it.</summary>
    public decimal? AllocationPercent { get; set; }

    /// <summary>The user changed the figures the system filled in.</summary>
    public bool IsAdjusted { get; set; }

    /// <summary>Base line ids a Component line leaves out (see <see cref="CostSheetComposition.ExcludedIds"/>).</summary>
    public string? ExcludedBaseLineIds { get; set; }

    public int SortOrder { get; set; }

    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>A labour line costed by its time norm.</summary>
    public bool IsNorm => Type == CostSheetLineType.Labor && TimeNormHours is not null;

    /// <summary>A labour line costed by a monthly salary.</summary>
    public bool IsSalary => Type == CostSheetLineType.Labor && !IsNorm;

    /// <summary>Cost per product in the line's currency: the allocated share of the total over the yield.</summary>
    public decimal UnitCost => Yield > 0 ? TotalCost * (AllocationPercent ?? 100m) / 100m / Yield : 0m;

    /// <summary>
    /// Derives the total from the inputs the line's kind carries (package price over its content,
    /// quantity by unit price, the labour norm or the salary) and stores the unit cost. A line whose
    /// inputs are missing keeps the total it was given.
    /// </summary>
    public void Normalize()
    {
        if (PackagePrice is { } packagePrice && PackageContent is > 0)
            UnitPrice = packagePrice / PackageContent.Value;

        if (Type == CostSheetLineType.Labor)
        {
            if (MonthlySalary is { } salary && MonthlyHours is > 0 && TimeNormHours is not null)
                HourlyWage ??= salary / MonthlyHours.Value;

            if (IsNorm)
                TotalCost = (Workers ?? 1m) * TimeNormHours!.Value * ((HourlyWage ?? 0m) + (ExtraPayPerHour ?? 0m));
            else if (MonthlySalary is { } monthly)
                TotalCost = (Workers ?? 1m) * monthly;
        }
        else if (Type != CostSheetLineType.Component && Quantity is { } quantity && UnitPrice is { } price)
        {
            TotalCost = quantity * price;
        }

        UnitCostInLineCurrency = UnitCost;
    }
}
