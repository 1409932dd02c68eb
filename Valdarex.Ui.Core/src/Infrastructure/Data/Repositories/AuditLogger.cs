/*
 * Records audit entries in the application database. LogAsync attributes each entry to the
 * signed-in session and does nothing when there is none. LogSystemAsync takes the organization,
 * device and optional user from its arguments, and also queues a sync ChangeLog copy of the entry.
 * Both methods log a warning on any failure instead of throwing to their caller.
 */
using System.Text.Json;
using Valdarex.Audit;
using Valdarex.Audit.Abstractions;
using Valdarex.Audit.Entities;
using Valdarex.Sync; // SyncOperation
using Valdarex.Ui.Core.Services;
using Microsoft.Extensions.Logging;

namespace Valdarex.Ui.Core.Infrastructure.Data.Repositories;

public class AuditLogger : IAuditLogger
{
    private readonly ValdarexDbContext _db;
    private readonly ISessionService _session;
    private readonly ILogger<AuditLogger> _logger;

    public AuditLogger(ValdarexDbContext db, ISessionService session, ILogger<AuditLogger> logger)
    {
        _db = db;
        _session = session;
        _logger = logger;
    }

    public async Task LogAsync(
        string action,
        AuditCategory category,
        string summary,
        string? entityType = null,
        Guid? entityId = null,
        object? metadata = null,
        CancellationToken ct = default)
    {
        // No session = nothing to attribute the entry to.
        if (!_session.IsAuthenticated)
            return;

        // Every exception is caught and logged here, cancellation included, so a failed save never
        // surfaces in the caller's operation.
        try
        {
            // Metadata is serialized to JSON as an object graph, and a null argument leaves the
            // column null rather than storing the text null.
            var entry = new AuditLogEntry
            {
                OrganizationId = _session.OrganizationId,
                UserId = _session.UserId,
                DeviceId = _session.DeviceId,
                Action = action,
                Category = category,
                Summary = summary,
                EntityType = entityType,
                EntityId = entityId,
                Metadata = metadata is null ? null : JsonSerializer.Serialize(metadata),
            };

            _db.AuditLogEntries.Add(entry);

            // SaveChangesAsync commits everything tracked by the shared context, not just this
            // entry.
            await _db.SaveChangesAsync(ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to write audit log entry for action {Action}", action);
        }
    }

    /// <summary>
    /// Audits an event without a signed-in session: attribution comes from the
    /// caller's organization, device and optional user.
    /// </summary>
    public async Task LogSystemAsync(Guid organizationId, Guid deviceId, Guid? userId,
        string action, AuditCategory category, string summary, CancellationToken ct = default)
    {
        try
        {
            // A missing user is stored as Guid.Empty, the same value that is written on the
            // ChangeLog row.
            var entry = new AuditLogEntry
            {
                OrganizationId = organizationId,
                UserId = userId ?? Guid.Empty,
                DeviceId = deviceId,
                Action = action,
                Category = category,
                Summary = summary,
            };

            // The ChangeLog payload is the JSON of the entry as built here, and both rows go out
            // in the single save below, so they succeed or fail together.
            _db.AuditLogEntries.Add(entry);

            // Mirror the entry for sync, in the same save.
            _db.ChangeLogs.Add(new Valdarex.Sync.ChangeLog
            {
                OrganizationId = organizationId,
                EntityType = nameof(AuditLogEntry),
                EntityId = entry.Id,
                Operation = SyncOperation.Create,
                Payload = JsonSerializer.Serialize(entry),
                DeviceId = deviceId,
                UserId = userId ?? Guid.Empty,
            });

            await _db.SaveChangesAsync(ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to write system audit log entry for action {Action}", action);
        }
    }
}
