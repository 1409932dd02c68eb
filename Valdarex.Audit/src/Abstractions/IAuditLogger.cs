namespace Valdarex.Audit.Abstractions;

/// <summary>
/// Writes audit entries. Writing never throws into the caller's job.
/// </summary>
public interface IAuditLogger
{
    /// <summary>
    /// Audits an action of the signed-in user; without a session nothing is written.
    /// <paramref name="metadata"/> is stored as JSON.
    /// </summary>
    Task LogAsync(
        string action,
        AuditCategory category,
        string summary,
        string? entityType = null,
        Guid? entityId = null,
        object? metadata = null,
        CancellationToken ct = default);

    /// <summary>
    /// Audits an event without a signed-in session, attributed to the given organization,
    /// device and optional user.
    /// </summary>
    Task LogSystemAsync(Guid organizationId, Guid deviceId, Guid? userId,
        string action, AuditCategory category, string summary, CancellationToken ct = default);
}
