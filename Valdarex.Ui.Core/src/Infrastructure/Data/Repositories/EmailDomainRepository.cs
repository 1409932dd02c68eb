/*
 * Reads and writes an organization's email domains through the EF Core context, soft-deleting by
 * id rather than removing rows.
 */
using Valdarex.Auth.Abstractions;
using Valdarex.Auth.Entities;
using Microsoft.EntityFrameworkCore;

namespace Valdarex.Ui.Core.Infrastructure.Data.Repositories;

/// <summary>
/// Repositorio EF Core de EmailDomain con scope por organización.
/// </summary>
public class EmailDomainRepository : IEmailDomainRepository
{
    private readonly ValdarexDbContext _db;

    public EmailDomainRepository(ValdarexDbContext db) => _db = db;

    public async Task<IReadOnlyList<EmailDomain>> GetAllAsync(Guid organizationId, bool includeInactive = false, CancellationToken ct = default)
    {
        var q = _db.Set<EmailDomain>().Where(d => d.OrganizationId == organizationId);
        // Without includeInactive, only Active rows are returned.
        if (!includeInactive) q = q.Where(d => d.Active);

        return await q.OrderBy(d => d.Domain).ToListAsync(ct);
    }

    /// <summary>
    /// A given exceptId excludes that row, so an edited domain is not reported as its own
    /// duplicate.
    /// </summary>
    public Task<bool> ExistsAsync(Guid organizationId, string domain, Guid? exceptId = null, CancellationToken ct = default)
        => _db.Set<EmailDomain>().AnyAsync(d => d.OrganizationId == organizationId
                                             && d.Domain == domain
                                             && (exceptId == null || d.Id != exceptId), ct);

    public async Task SaveAsync(EmailDomain domain, CancellationToken ct = default)
    {
        // Detached instances are queued for insert; an entity this context already tracks just has
        // its changes saved.
        if (_db.Entry(domain).State == EntityState.Detached)
            _db.Set<EmailDomain>().Add(domain);

        await _db.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        var entity = await _db.Set<EmailDomain>().FindAsync([id], ct);
        // An unknown id does nothing; otherwise the row stays and only DeletedAt is stamped in
        // UTC.
        if (entity is not null)
        {
            entity.DeletedAt = DateTime.UtcNow;
            await _db.SaveChangesAsync(ct);
        }
    }
}
