/*
 * Builds audit-log queries for one organization, narrowed by an AuditLogFilter. QueryAsync and
 * CountAsync both start from Filtered, so a page and its total count use the same conditions. Only
 * QueryAsync adds ordering through Sorted and then paging.
 */
using Valdarex.Audit;
using Valdarex.Audit.Abstractions;
using Valdarex.Audit.Entities;
using Microsoft.EntityFrameworkCore;

namespace Valdarex.Ui.Core.Infrastructure.Data.Repositories;

public class AuditLogRepository : IAuditLogRepository
{
    private readonly ValdarexDbContext _db;

    public AuditLogRepository(ValdarexDbContext db)
    {
        _db = db;
    }

    public async Task<IReadOnlyList<AuditLogEntry>> QueryAsync(Guid organizationId, AuditLogFilter filter, CancellationToken ct = default)
    {
        // Paging runs after sorting, so Skip 20 with Take 10 returns rows 21 to 30 of the ordered,
        // filtered set.
        return await Sorted(Filtered(organizationId, filter), filter)
            .Skip(filter.Skip)
            .Take(filter.Take)
            .ToListAsync(ct);
    }

    private static IQueryable<AuditLogEntry> Sorted(IQueryable<AuditLogEntry> q, AuditLogFilter filter)
    {
        // A null or unrecognised SortBy ignores SortDescending and lists the newest entries first.
        IOrderedQueryable<AuditLogEntry> ordered = filter.SortBy switch
        {
            "createdAt" => filter.SortDescending
                ? q.OrderByDescending(a => a.CreatedAt)
                : q.OrderBy(a => a.CreatedAt),
            "category" => filter.SortDescending
                ? q.OrderByDescending(a => a.Category)
                : q.OrderBy(a => a.Category),
            _ => q.OrderByDescending(a => a.CreatedAt)
        };
        return ordered;
    }

    public Task<int> CountAsync(Guid organizationId, AuditLogFilter filter, CancellationToken ct = default)
    {
        return Filtered(organizationId, filter).CountAsync(ct);
    }

    private IQueryable<AuditLogEntry> Filtered(Guid organizationId, AuditLogFilter filter)
    {
        // Each filter that is set adds another Where, so all conditions combine with AND inside
        // the organization.
        var q = _db.AuditLogEntries.Where(a => a.OrganizationId == organizationId);

        if (filter.UserId.HasValue)
            q = q.Where(a => a.UserId == filter.UserId);
        if (filter.Category.HasValue)
            q = q.Where(a => a.Category == filter.Category);
        if (!string.IsNullOrWhiteSpace(filter.EntityType))
            q = q.Where(a => a.EntityType == filter.EntityType);
        // Both bounds are inclusive, so an entry created exactly at From or To matches.
        if (filter.From.HasValue)
            q = q.Where(a => a.CreatedAt >= filter.From);
        if (filter.To.HasValue)
            q = q.Where(a => a.CreatedAt <= filter.To);

        return q;
    }
}
