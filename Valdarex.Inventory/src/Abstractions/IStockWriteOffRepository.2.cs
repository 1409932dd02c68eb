namespace Valdarex.Inventory.Abstractions;

using Valdarex.Inventory.Entities;

/// <summary>
/// Persistence contract for <see cref="StockWriteOff"/> documents. Like the sale aggregate, a
/// write-off is one document + its child movements written/read as a unit.
/// </summary>
public interface IStockWriteOffRepository
{
    /// <summary>
    /// Persists the write-off and its movements as a unit. Implementations must write the
    /// movements together with the write-off.
    /// </summary>
    Task AddAsync(
        StockWriteOff writeOff,
        IReadOnlyList<LotMovement> movements,
        CancellationToken ct = default);

    /// <summary>
    /// Cancels a write-off as one unit: the document and its reversal movements.
    /// </summary>
    Task CancelAsync(
        StockWriteOff writeOff,
        IReadOnlyList<LotMovement> movements,
        CancellationToken ct = default);

    Task<StockWriteOff?> GetByIdAsync(Guid id, CancellationToken ct = default);

    Task<IReadOnlyList<StockWriteOff>> GetRecentAsync(
        Guid organizationId, int take, CancellationToken ct = default);

    Task<IReadOnlyList<StockWriteOff>> GetRangeAsync(
        Guid organizationId, DateTime fromUtc, DateTime toUtc, CancellationToken ct = default);
}
