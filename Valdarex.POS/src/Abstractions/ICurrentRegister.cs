/*
 * Resolves which cash register this client uses in an organization and that register's open shift,
 * if there is one. It also lists the registers the client may choose from and lets one be assigned
 * by id.
 */
using Valdarex.POS.Entities;
using System.Threading;
using System.Threading.Tasks;

namespace Valdarex.POS.Abstractions;

public interface ICurrentRegister
{
    Task<CashRegister> GetAsync(
        Guid organizationId, CancellationToken ct = default);
    Task<Shift?> GetOpenShiftAsync(
        Guid organizationId, CancellationToken ct = default);

    Task<IReadOnlyList<CashRegister>> GetChoicesAsync(
        Guid organizationId, CancellationToken ct = default);

    Task<CashRegister?> GetFreeChoiceAsync(
        Guid organizationId, CancellationToken ct = default);

    void Assign(Guid registerId);
}
