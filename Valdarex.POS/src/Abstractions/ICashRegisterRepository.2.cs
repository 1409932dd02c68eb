/*
 * Loads and saves cash registers; an id lookup may yield null, and listing is per organization
 * with includeInactive defaulting to false.
 */
using Valdarex.POS.Entities;

namespace Valdarex.POS.Abstractions;

public interface ICashRegisterRepository
{
    Task<CashRegister?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task<IReadOnlyList<CashRegister>> GetAllAsync(Guid organizationId, bool includeInactive = false, CancellationToken ct = default);
    Task SaveAsync(CashRegister cashRegister, CancellationToken ct = default);
}
