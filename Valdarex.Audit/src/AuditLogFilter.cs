namespace Valdarex.Audit;

/// <summary>
/// One page of an audit log query: optional user, category, entity type and date range, then
/// paging and sort ("createdAt" or "category"; newest first when no sort is given).
/// </summary>
public class AuditLogFilter
{
    public Guid? UserId { get; init; }
    public AuditCategory? Category { get; init; }
    public string? EntityType { get; init; }

    /// <summary>Inclusive lower bound on CreatedAt (UTC).</summary>
    public DateTime? From { get; init; }

    /// <summary>Inclusive upper bound on CreatedAt (UTC).</summary>
    public DateTime? To { get; init; }

    public int Skip { get; init; }
    public int Take { get; init; } = 50;
    public string? SortBy { get; init; }
    public bool SortDescending { get; init; }
}
