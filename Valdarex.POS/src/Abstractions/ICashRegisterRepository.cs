/*
 * Stores cash registers and fetches one by id or all of an organization's registers, leaving
 * inactive ones out unless includeInactive is set.
 */
using Valdarex.POS.Entities;
using Valdarex.POS.Enums;
using System.Threading;
using System.Threading.Tasks;
namespace Valdarex.POS.Abstractions;

public interface ICashRegisterRepository
{
    Task<CashRegister> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task<IReadOnlyList<CashRegister>> GetAllAsync(Guid organizationId, bool includeInactive = false, CancellationToken ct = default);
    Task SaveAsync(CashRegister cashRegister, CancellationToken ct = default);
}
