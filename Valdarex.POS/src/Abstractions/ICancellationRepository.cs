/*
 * Stores the cancellation of a sale and retrieves it by the sale's id.
 */
using Valdarex.POS.Entities;
using Valdarex.POS.Enums;
using System.Threading;
using System.Threading.Tasks;

namespace Valdarex.POS.Abstractions;

public interface ICancellationRepository
{
    Task SaveAsync(Cancellation cancellation, CancellationToken ct = default);
    Task<Cancellation> GetBySaleIdAsync(Guid saleId, CancellationToken ct = default);
}
