/*
 * Manages payment accounts per organization, listing the default account first. SaveAsync inserts
 * or updates an account. When that account is flagged as default, it also clears the flag on the
 * organization's other defaults in the same commit. DeleteAsync soft deletes by setting DeletedAt.
 */
using Valdarex.POS.Abstractions;
using Valdarex.POS.Entities;
using Microsoft.EntityFrameworkCore;

namespace Valdarex.Ui.Core.Infrastructure.Data.Repositories;

public class PaymentAccountRepository : IPaymentAccountRepository
{
    private readonly ValdarexDbContext _db;

    public PaymentAccountRepository(ValdarexDbContext db) => _db = db;

    public async Task<PaymentAccount?> GetByIdAsync(Guid id, CancellationToken ct = default)
        => await _db.Set<PaymentAccount>().FindAsync([id], ct);

    public async Task<IReadOnlyList<PaymentAccount>> GetAllAsync(Guid organizationId, bool includeInactive = false, CancellationToken ct = default)
    {
        var query = _db.Set<PaymentAccount>().Where(a => a.OrganizationId == organizationId);
        if (!includeInactive) query = query.Where(a => a.Active);
        // The order is descending on a boolean, so IsDefault true comes before false. Ties are
        // broken by Alias.
        return await query.OrderByDescending(a => a.IsDefault).ThenBy(a => a.Alias).ToListAsync(ct);
    }

    public async Task SaveAsync(PaymentAccount account, CancellationToken ct = default)
    {
        // Detached accounts are added as new. Tracked ones keep their pending edits.
        if (_db.Entry(account).State == Microsoft.EntityFrameworkCore.EntityState.Detached)
            _db.Set<PaymentAccount>().Add(account);

        // Si esta cuenta se marca como default, desmarcar las demás de la misma organización
        if (account.IsDefault)
        {
            // This query reads stored rows, so the account itself is excluded by Id. A new account
            // is not stored yet and cannot match anyway.
            var othersDefault = await _db.Set<PaymentAccount>()
                .Where(a => a.OrganizationId == account.OrganizationId && a.IsDefault && a.Id != account.Id)
                .ToListAsync(ct);
            foreach (var other in othersDefault)
            {
                other.IsDefault = false;
                // Each cleared account gets an UpdatedAt stamp in UTC.
                other.UpdatedAt = DateTime.UtcNow;
            }
        }

        // One SaveChangesAsync commits this account and every cleared flag together.
        await _db.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        var account = await _db.Set<PaymentAccount>().FindAsync([id], ct);
        // Soft delete that sets only DeletedAt. An unknown id does nothing.
        if (account is not null) { account.DeletedAt = DateTime.UtcNow; await _db.SaveChangesAsync(ct); }
    }
}
