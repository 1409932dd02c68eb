/*
 * Moves stock of products from one location to another. Each product's quantity is taken from its
 * lots at the origin, oldest first, and only out of what the origin holds: the ledger, not the
 * request, sets the ceiling. Every lot touched gives one document line and a pair of Transfer
 * movements (out of the origin, into the destination) that reference the transfer, and the
 * document and its movements go to the transfer repository in one call.
 */
using Valdarex.Inventory.Abstractions;
using Valdarex.Inventory.Entities;
using Valdarex.Inventory.Enums;

namespace Valdarex.Inventory;

public class TransferService
{
    private readonly ILocationRepository _locations;
    private readonly ILotRepository _lots;
    private readonly ILotMovementRepository _movements;
    private readonly IStockTransferRepository _transfers;

    public TransferService(ILocationRepository locations, ILotRepository lots, ILotMovementRepository movements, IStockTransferRepository transfers)
    {
        _locations = locations;
        _lots = lots;
        _movements = movements;
        _transfers = transfers;
    }

    /// <summary>
    /// Moves the given quantity of each product from <paramref name="fromLocationId"/> to
    /// <paramref name="toLocationId"/>. A product listed twice moves its summed quantity. Refused,
    /// with nothing written, when a quantity is not positive, the two places are the same, either
    /// place is unknown or inactive, or the origin holds less than is asked.
    /// </summary>
    public async Task<StockTransfer> TransferProductsAsync(
        Guid organizationId, Guid fromLocationId, Guid toLocationId,
        IReadOnlyList<(Guid ProductId, decimal Quantity)> lines, Guid userId,
        CancellationToken ct = default)
    {
        if (lines.Count == 0)
            throw new InvalidOperationException("A transfer needs at least one product.");
        if (lines.Any(l => l.Quantity <= 0m))
            throw new InvalidOperationException("Quantities must be positive.");
        if (fromLocationId == toLocationId)
            throw new InvalidOperationException("The origin and the destination must differ.");

        await RequireActiveAsync(organizationId, fromLocationId, ct);
        await RequireActiveAsync(organizationId, toLocationId, ct);

        // Movements stored with an empty LocationId belong to the organization's default location.
        var defaultId = DefaultLocation.IdFor(organizationId);
        var requests = new List<(Guid ProductId, TransferLineRequest Request)>();
        var origin = new Dictionary<Guid, decimal>();
        var destination = new Dictionary<Guid, decimal>();

        foreach (var group in lines.GroupBy(l => l.ProductId))
        {
            var quantity = group.Sum(l => l.Quantity);
            var productLots = await _lots.GetByProductAsync(organizationId, group.Key, ct);
            var movements = await _movements.GetByProductAsync(organizationId, group.Key, ct);

            foreach (var byLot in movements.GroupBy(m => m.LotId))
            {
                origin[byLot.Key] = byLot.Where(m => PlaceOf(m, defaultId) == fromLocationId).Sum(m => m.Quantity);
                destination[byLot.Key] = byLot.Where(m => PlaceOf(m, defaultId) == toLocationId).Sum(m => m.Quantity);
            }

            var held = productLots.Sum(l => origin.GetValueOrDefault(l.Id));
            if (productLots.Count == 0 || held < quantity)
                throw new InvalidOperationException(
                    $"The origin holds {held} of product {group.Key}; {quantity} cannot be moved.");

            // The origin covers the quantity, so the allocation never runs a lot below zero.
            var stocks = productLots.Select(l => new LotStock(l.Id, l.CreatedAt, origin.GetValueOrDefault(l.Id))).ToList();
            requests.AddRange(LotAllocation.Allocate(stocks, quantity)
                .Select(a => (group.Key, new TransferLineRequest(a.LotId, a.Quantity))));
        }

        var transfer = new StockTransfer
        {
            OrganizationId = organizationId,
            FromLocationId = fromLocationId,
            ToLocationId = toLocationId,
            UserId = userId,
        };
        transfer.Code = StockTransfer.CodeFor(transfer.Id);

        var moves = new List<LotMovement>();
        foreach (var (productId, request) in requests)
        {
            transfer.Lines.Add(new StockTransferLine
            {
                StockTransferId = transfer.Id,
                ProductId = productId,
                LotId = request.LotId,
                Quantity = request.Quantity,
            });

            var left = origin.GetValueOrDefault(request.LotId) - request.Quantity;
            var arrived = destination.GetValueOrDefault(request.LotId) + request.Quantity;
            moves.Add(Move(transfer, request.LotId, fromLocationId, -request.Quantity, left, userId));
            moves.Add(Move(transfer, request.LotId, toLocationId, request.Quantity, arrived, userId));
        }

        await _transfers.AddAsync(transfer, moves, ct);
        return transfer;
    }

    private async Task RequireActiveAsync(Guid organizationId, Guid locationId, CancellationToken ct)
    {
        var location = await _locations.GetByIdAsync(locationId, ct);
        if (location is null || location.OrganizationId != organizationId)
            throw new InvalidOperationException("Unknown location.");
        if (!location.Active)
            throw new InvalidOperationException($"{location.Name} is not active.");
    }

    private static Guid PlaceOf(LotMovement m, Guid defaultId) => m.LocationId == Guid.Empty ? defaultId : m.LocationId;

    private static LotMovement Move(StockTransfer transfer, Guid lotId, Guid locationId, decimal quantity, decimal resulting, Guid userId)
        => new()
        {
            LotId = lotId,
            LocationId = locationId,
            Type = LotMovementType.Transfer,
            Quantity = quantity,
            ReferenceId = transfer.Id,
            ReferenceType = nameof(StockTransfer),
            Note = transfer.Note,
            UserId = userId,
            ResultingStock = resulting,
        };
}
