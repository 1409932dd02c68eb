using Valdarex.Recipes.Enums;

namespace Valdarex.Recipes.Entities;

/// <summary>The official row an organization's expense category goes to on cost sheets.</summary>
public class CostSheetExpenseRow
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public Guid OrganizationId { get; init; }
    public Guid ExpenseCategoryId { get; init; }
    public OfficialRow? Row { get; set; }
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
