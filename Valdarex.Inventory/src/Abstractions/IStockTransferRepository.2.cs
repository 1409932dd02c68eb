namespace Valdarex.Inventory.Abstractions;

using Valdarex.Inventory.Entities;

/// <summary>
/// Persistence contract for <see cref="StockTransfer"/> documents. Like the sale
/// aggregate, a transfer is one document + its child movements written/read as a unit;
/// adding a transfer persists the source + destination movements under one identity.
/// </summary>
public interface IStockTransferRepository
{
    /// <summary>
    /// Persists the transfer and its movements as a unit. Implementations must write the
    /// movements together with the transfer.
    /// </summary>
    Task AddAsync(
        StockTransfer transfer,
        IReadOnlyList<LotMovement> movements,
        CancellationToken ct = default);

    Task<StockTransfer?> GetByIdAsync(Guid id, CancellationToken ct = default);

    Task<IReadOnlyList<StockTransfer>> GetRecentAsync(
        Guid organizationId, int take, CancellationToken ct = default);
}
