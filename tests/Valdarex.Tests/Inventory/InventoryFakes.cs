/*
 * Implements seven inventory repository interfaces over public in-memory lists, so services under
 * test and assertions read and write one shared state. Every document repository appends its
 * movements to the single Movements list, so stock is rebuilt by summing signed quantities, and
 * StockOf filters that ledger by location and by the lots of a product. Interfaces that declare
 * the same GetByIdAsync or GetAllAsync signature are implemented explicitly to keep them apart.
 * Members the tests do not reach throw NotSupportedException.
 */
using Valdarex.Inventory.Abstractions;
using Valdarex.Inventory.Entities;
using Valdarex.Inventory.Enums;
using Valdarex.Sync;

namespace Valdarex.Tests.Inventory;

/// <summary>
/// In-memory stand-in for the inventory repositories (the EF Core ones in Ui.Core do not compile
/// yet). Each document repository writes its movements into the same ledger.
/// </summary>
internal sealed class InventoryFakes :
    ILocationRepository, ILotRepository, ILotMovementRepository,
    IStockTransferRepository, IStockCountRepository, IStockWriteOffRepository, IWriteOffReasonRepository
{
    public List<Location> Locations { get; } = [];
    public List<Lot> Lots { get; } = [];
    /// <summary>
    /// The one ledger for entries, transfers, counts, write-offs and cancellations; nothing here
    /// edits or removes an entry.
    /// </summary>
    public List<LotMovement> Movements { get; } = [];
    public List<WriteOffReason> Reasons { get; } = [];
    public List<StockTransfer> Transfers { get; } = [];
    public List<StockCount> Counts { get; } = [];
    public List<StockWriteOff> WriteOffs { get; } = [];

    /// <summary>
    /// Sums movements at the location whose lot belongs to the product. For example, lots received
    /// with 6 and 4, then a correction of -3 on the first, give 7.
    /// </summary>
    public decimal StockOf(Guid productId, Guid locationId)
        => Movements.Where(m => m.LocationId == locationId && Lots.Any(l => l.Id == m.LotId && l.ProductId == productId))
            .Sum(m => m.Quantity);

    /// <summary>
    /// FirstOrDefault yields null for an unknown id; the null-forgiving operator lets that null
    /// through the non-nullable return type.
    /// </summary>
    Task<Location> ILocationRepository.GetByIdAsync(Guid id, CancellationToken ct)
        => Task.FromResult(Locations.FirstOrDefault(l => l.Id == id)!);
    Task<IReadOnlyList<Location>> ILocationRepository.GetAllAsync(Guid organizationId, CancellationToken ct)
        => Task.FromResult<IReadOnlyList<Location>>(Locations.Where(l => l.OrganizationId == organizationId).ToList());
    /// <summary>
    /// Adds only when the object is not already listed, so a second save keeps one entry. Later
    /// changes need no write, because callers hold the listed instance.
    /// </summary>
    public Task SaveAsync(Location location, CancellationToken ct = default) { if (!Locations.Contains(location)) Locations.Add(location); return Task.CompletedTask; }

    Task<Lot> ILotRepository.GetByIdAsync(Guid id, CancellationToken ct) => Task.FromResult(Lots.FirstOrDefault(l => l.Id == id)!);
    /// <summary>
    /// Returns null when no lot of the organization has that code.
    /// </summary>
    public Task<Lot> GetByCodeAsync(Guid organizationId, string code, CancellationToken ct = default)
        => Task.FromResult(Lots.FirstOrDefault(l => l.OrganizationId == organizationId && l.Code == code)!);
    public Task<IReadOnlyList<Lot>> GetByProductAsync(Guid organizationId, Guid productId, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<Lot>>(Lots.Where(l => l.OrganizationId == organizationId && l.ProductId == productId).ToList());
    Task<IReadOnlyList<Lot>> ILotRepository.GetAllAsync(Guid organizationId, CancellationToken ct)
        => Task.FromResult<IReadOnlyList<Lot>>(Lots.Where(l => l.OrganizationId == organizationId).ToList());
    public Task SaveAsync(Lot lot, CancellationToken ct = default) { if (!Lots.Contains(lot)) Lots.Add(lot); return Task.CompletedTask; }

    /// <summary>
    /// Appends with no duplicate check, so adding the same movement twice counts its quantity
    /// twice.
    /// </summary>
    public Task AddAsync(LotMovement movement, CancellationToken ct = default) { Movements.Add(movement); return Task.CompletedTask; }
    public Task<IReadOnlyList<LotMovement>> GetByLotAsync(Guid lotId, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<LotMovement>>(Movements.Where(m => m.LotId == lotId).ToList());
    /// <summary>
    /// Movements carry no product, so each is joined to its lot to filter by organization and
    /// product; a movement whose lot is not in Lots is dropped.
    /// </summary>
    Task<IReadOnlyList<LotMovement>> ILotMovementRepository.GetByProductAsync(Guid organizationId, Guid productId, CancellationToken ct)
        => Task.FromResult<IReadOnlyList<LotMovement>>(Movements
            .Where(m => Lots.Any(l => l.Id == m.LotId && l.OrganizationId == organizationId && l.ProductId == productId)).ToList());
    /// <summary>
    /// Stock of one lot summed over every location.
    /// </summary>
    public Task<decimal> SumQuantityAsync(Guid lotId, CancellationToken ct = default)
        => Task.FromResult(Movements.Where(m => m.LotId == lotId).Sum(m => m.Quantity));
    public Task<decimal> SumQuantityByProductAsync(Guid organizationId, Guid productId, CancellationToken ct = default)
        => Task.FromResult(Movements.Where(m => Lots.Any(l => l.Id == m.LotId && l.ProductId == productId)).Sum(m => m.Quantity));
    public Task<IReadOnlyDictionary<Guid, decimal>> SumQuantityByProductsAsync(Guid organizationId, IReadOnlyList<Guid> productIds, CancellationToken ct = default)
        => throw new NotSupportedException();
    public Task<PagedResult<LotMovement>> GetPageAsync(Guid organizationId, int skip, int take, LotMovementType? type = null,
        DateTime? fromDate = null, DateTime? toDate = null, string? sortBy = null, bool sortDescending = false, CancellationToken ct = default)
        => throw new NotSupportedException();

    /// <summary>
    /// Stores the document and its movements in one call, so a service that throws before calling
    /// it leaves both lists untouched, as the refusal tests check.
    /// </summary>
    public Task AddAsync(StockTransfer transfer, IReadOnlyList<LotMovement> movements, CancellationToken ct = default)
    { Transfers.Add(transfer); Movements.AddRange(movements); return Task.CompletedTask; }
    Task<StockTransfer?> IStockTransferRepository.GetByIdAsync(Guid id, CancellationToken ct) => Task.FromResult(Transfers.FirstOrDefault(t => t.Id == id));
    Task<IReadOnlyList<StockTransfer>> IStockTransferRepository.GetRecentAsync(Guid organizationId, int take, CancellationToken ct) => throw new NotSupportedException();

    public Task AddAsync(StockCount count, IReadOnlyList<LotMovement> movements, CancellationToken ct = default)
    { Counts.Add(count); Movements.AddRange(movements); return Task.CompletedTask; }
    /// <summary>
    /// First throws InvalidOperationException for an unknown id, unlike the other GetByIdAsync
    /// members here, which return null.
    /// </summary>
    Task<StockCount> IStockCountRepository.GetByIdAsync(Guid id, CancellationToken ct) => Task.FromResult(Counts.First(c => c.Id == id));
    Task<IReadOnlyList<StockCount>> IStockCountRepository.GetRecentAsync(Guid organizationId, int take, CancellationToken ct) => throw new NotSupportedException();

    public Task AddAsync(StockWriteOff writeOff, IReadOnlyList<LotMovement> movements, CancellationToken ct = default)
    { WriteOffs.Add(writeOff); Movements.AddRange(movements); return Task.CompletedTask; }
    /// <summary>
    /// Only appends the reversing movements. The lookup hands back the stored instance, so a
    /// cancelled flag the service sets on it is visible to tests without another write.
    /// </summary>
    public Task CancelAsync(StockWriteOff writeOff, IReadOnlyList<LotMovement> movements, CancellationToken ct = default)
    { Movements.AddRange(movements); return Task.CompletedTask; }
    Task<StockWriteOff?> IStockWriteOffRepository.GetByIdAsync(Guid id, CancellationToken ct) => Task.FromResult(WriteOffs.FirstOrDefault(w => w.Id == id));
    Task<IReadOnlyList<StockWriteOff>> IStockWriteOffRepository.GetRecentAsync(Guid organizationId, int take, CancellationToken ct) => throw new NotSupportedException();
    public Task<IReadOnlyList<StockWriteOff>> GetRangeAsync(Guid organizationId, DateTime fromUtc, DateTime toUtc, CancellationToken ct = default) => throw new NotSupportedException();

    Task<WriteOffReason?> IWriteOffReasonRepository.GetByIdAsync(Guid id, CancellationToken ct) => Task.FromResult(Reasons.FirstOrDefault(r => r.Id == id));
    /// <summary>
    /// Soft-deleted reasons are left out of this list.
    /// </summary>
    Task<IReadOnlyList<WriteOffReason>> IWriteOffReasonRepository.GetAllAsync(Guid organizationId, CancellationToken ct)
        => Task.FromResult<IReadOnlyList<WriteOffReason>>(Reasons.Where(r => r.OrganizationId == organizationId && !r.IsDeleted).ToList());
    public Task<IReadOnlyList<WriteOffReason>> GetAllIncludingDeletedAsync(Guid organizationId, CancellationToken ct = default) => throw new NotSupportedException();
    public Task SaveAsync(WriteOffReason reason, CancellationToken ct = default) { if (!Reasons.Contains(reason)) Reasons.Add(reason); return Task.CompletedTask; }
}
