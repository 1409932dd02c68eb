using Valdarex.Inventory.Abstractions;
using Valdarex.Inventory.Entities;
using Valdarex.Inventory.Enums;

namespace Valdarex.Inventory;

/// <summary>
/// A count the system rejected. The message is meant to be shown as is.
/// </summary>
public sealed class StockCountException : InvalidOperationException
{
    public StockCountException(string message) : base(message)
    {
    }
}

/// <summary>Product with its counted quantity at the location.</summary>
public readonly record struct CountedProduct(Guid ProductId, decimal Quantity);

/// <summary>One product of the count: what the system says and what was counted.</summary>
public readonly record struct StockCountDifference(
    Guid ProductId,
    decimal SystemQuantity,
    decimal CountedQuantity,
    bool HasLot)
{
    public decimal Difference => CountedQuantity - SystemQuantity;
}

public class StockCountService
{
    private readonly ILocationRepository _locations;
    private readonly ILotRepository _lots;
    private readonly ILotMovementRepository _movements;
    private readonly IStockCountRepository _counts;

    public StockCountService(
        ILocationRepository locations,
        ILotRepository lots,
        ILotMovementRepository movements,
        IStockCountRepository counts)
    {
        _locations = locations;
        _lots = lots;
        _movements = movements;
        _counts = counts;
    }

    /// <summary>
    /// Lay out what the count will fix, without touching anything. Products
    /// that were not counted are NOT here: an absence means nothing.
    /// </summary>
    public async Task<IReadOnlyList<StockCountDifference>> PreviewAsync(
        Guid organizationId,
        Guid locationId,
        IReadOnlyList<CountedProduct> counted,
        CancellationToken ct = default)
    {
        var merged = Merge(counted);
        var ids = merged.Select(c => c.ProductId).ToList();
        var systemQty = await _movements.SumQuantityByProductsInLocationAsync(organizationId, ids, locationId, ct);

        var result = new List<StockCountDifference>();
        foreach (var c in merged)
        {
            var lots = await _lots.GetByProductAsync(organizationId, c.ProductId, ct);
            result.Add(new StockCountDifference(
                c.ProductId,
                systemQty.GetValueOrDefault(c.ProductId),
                c.Quantity,
                HasLot: lots.Count > 0));
        }
        return result;
    }

    /// <summary>
    /// Apply the count. For each product it moves the difference and only that
    /// difference: what the count observes and what the count changes are the
    /// same thing. Products without a difference get no movement.
    /// </summary>
    public async Task<StockCount> ApplyAsync(
        Guid organizationId,
        Guid locationId,
        IReadOnlyList<CountedProduct> counted,
        Guid userId,
        string? note = null,
        CancellationToken ct = default)
    {
        if (counted.Count == 0)
            throw new StockCountException("A count needs at least one product.");

        if (counted.Any(c => c.Quantity < 0))
            throw new StockCountException("Counted quantities cannot be negative.");

        var location = await _locations.GetByIdAsync(locationId, ct);
        if (location is null || location.OrganizationId != organizationId)
            throw new StockCountException("Unknown location.");
        if (!location.Active)
            throw new StockCountException("The location must be active.");

        var count = new StockCount
        {
            OrganizationId = organizationId,
            LocationId = locationId,
            UserId = userId,
            Note = string.IsNullOrWhiteSpace(note) ? null : note.Trim()
        };
        count.Code = StockCount.CodeFor(count.Id);

        var defaultId = DefaultLocation.IdFor(organizationId);
        var moves = new List<LotMovement>();

        foreach (var c in Merge(counted))
        {
            var productLots = await _lots.GetByProductAsync(organizationId, c.ProductId, ct);
            var movements = await _movements.GetByProductAsync(organizationId, c.ProductId, ct);

            var here = movements
                .Where(m => (m.LocationId == Guid.Empty ? defaultId : m.LocationId) == locationId)
                .GroupBy(m => m.LotId)
                .ToDictionary(g => g.Key, g => g.Sum(m => m.Quantity));

            var systemTotal = here.Values.Sum();
            var difference = c.Quantity - systemTotal;

            if (difference == 0)
                continue;

            if (productLots.Count == 0)
                throw new StockCountException(
                    $"Product {c.ProductId} has no lot to take the difference: receive it first.");

            // What goes away is taken from the lots as the allocation decides.
            // What shows up but was not there goes onto its newest lot: there is
            // no source to account for it and the newest is the freshest.
            IReadOnlyList<(Guid LotId, decimal Delta)> positions;
            if (difference > 0)
            {
                var newest = productLots
                    .OrderBy(l => l.CreatedAt)
                    .ThenBy(l => l.Id)
                    .Last();
                positions = [(newest.Id, difference)];
            }
            else
            {
                positions = [.. LotAllocation.Allocate(
                        productLots.Select(l => new LotStock(
                            l.Id,
                            l.CreatedAt,
                            here.GetValueOrDefault(l.Id))).ToList(),
                        -difference)
                    .Select(p => (p.Item1, -p.Item2))];
            }

            foreach (var (lotId, delta) in positions)
            {
                count.Lines.Add(new StockCountLine
                {
                    StockCountId = count.Id,
                    ProductId = c.ProductId,
                    LotId = lotId,
                    SystemQuantity = systemTotal,
                    CountedQuantity = c.Quantity,
                    Difference = delta
                });

                moves.Add(new LotMovement
                {
                    LotId = lotId,
                    LocationId = locationId,
                    Type = LotMovementType.Correction,
                    Quantity = delta,
                    ReferenceId = count.Id,
                    ReferenceType = "StockCount",
                    Note = count.Note,
                    UserId = userId,
                    ResultingStock = here.GetValueOrDefault(lotId) + delta
                });
            }
        }

        if (moves.Count == 0)
            throw new StockCountException("Nothing differs: there is nothing to apply.");

        await _counts.AddAsync(count, moves, ct);
        return count;
    }

    private static List<CountedProduct> Merge(IReadOnlyList<CountedProduct> counted)
    {
        return counted
            .GroupBy(c => c.ProductId)
            .Select(g => new CountedProduct(g.Key, g.Sum(x => x.Quantity)))
            .ToList();
    }
}
