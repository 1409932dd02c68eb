namespace Valdarex.Recipes.Entities;

/// <summary>A tag put on a cost sheet.</summary>
public class CostSheetTagLink
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public Guid OrganizationId { get; init; }
    public Guid CostSheetId { get; init; }
    public Guid TagId { get; init; }
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
}
