/*
 * Persists cancellations and looks one up by sale id, yielding null when none is found.
 */
using Valdarex.POS.Entities;

namespace Valdarex.POS.Abstractions;

public interface ICancellationRepository
{
    Task SaveAsync(Cancellation cancellation, CancellationToken ct = default);
    Task<Cancellation?> GetBySaleIdAsync(Guid saleId, CancellationToken ct = default);
}
