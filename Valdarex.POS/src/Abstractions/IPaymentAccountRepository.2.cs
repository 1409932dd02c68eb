using Valdarex.POS.Entities;

namespace Valdarex.POS.Abstractions;

public interface IPaymentAccountRepository
{
    Task<PaymentAccount?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task<IReadOnlyList<PaymentAccount>> GetAllAsync(Guid organizationId, bool includeInactive = false, CancellationToken ct = default);
    Task SaveAsync(PaymentAccount account, CancellationToken ct = default);
    Task DeleteAsync(Guid id, CancellationToken ct = default);
}
