using Valdarex.Audit.Entities;

namespace Valdarex.Audit.Abstractions;

/// <summary>
/// Reads an organization's audit entries.
/// </summary>
public interface IAuditLogRepository
{
    /// <summary>One page of the entries that match <paramref name="filter"/>, sorted as it asks.</summary>
    Task<IReadOnlyList<AuditLogEntry>> QueryAsync(Guid organizationId, AuditLogFilter filter, CancellationToken ct = default);

    /// <summary>How many entries match <paramref name="filter"/>, ignoring its paging.</summary>
    Task<int> CountAsync(Guid organizationId, AuditLogFilter filter, CancellationToken ct = default);
}
