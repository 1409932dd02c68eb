/*
 * Stores an organization's payment accounts. They are fetched by Id, or listed for the
 * organization with inactive ones only when includeInactive is true.
 */
using Valdarex.POS.Entities;

namespace Valdarex.POS.Abstractions;

public interface IPaymentAccountRepository
{
    /// <summary>
    /// Null when no account has this Id.
    /// </summary>
    Task<PaymentAccount?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task<IReadOnlyList<PaymentAccount>> GetAllAsync(Guid organizationId, bool includeInactive = false, CancellationToken ct = default);
    Task SaveAsync(PaymentAccount account, CancellationToken ct = default);
    Task DeleteAsync(Guid id, CancellationToken ct = default);
}
