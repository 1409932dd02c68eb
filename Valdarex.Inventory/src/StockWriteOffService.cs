using Valdarex.Inventory.Abstractions;
using Valdarex.Inventory.Entities;
using Valdarex.Inventory.Enums;

namespace Valdarex.Inventory;

/// <summary>One product on a write-off, with the quantity shrunk.</summary>
public readonly record struct WriteOffRequestLine(Guid ProductId, decimal Quantity);

/// <summary>A write-off that cannot be carried out.</summary>
public sealed class StockWriteOffException : InvalidOperationException
{
    public StockWriteOffException(string message) : base(message) { }
}

public class StockWriteOffService
{
    private readonly ILocationRepository _locations;
    private readonly IWriteOffReasonRepository _reasons;
    private readonly ILotRepository _lots;
    private readonly ILotMovementRepository _movements;
    private readonly IStockWriteOffRepository _writeOffs;
    private readonly IStandardCostResolver? _standardCosts;

    public StockWriteOffService(ILocationRepository locations, IWriteOffReasonRepository reasons, ILotRepository lots, ILotMovementRepository movements, IStockWriteOffRepository writeOffs, IStandardCostResolver? standardCosts = null)
    {
        _locations = locations;
        _reasons = reasons;
        _lots = lots;
        _movements = movements;
        _writeOffs = writeOffs;
        _standardCosts = standardCosts;
    }

    /// <summary>
    /// Writes stock off — scrapped, stolen, past its date, lost. One document per call, with
    /// one line per product; a product held in several lots is written off out of each in turn,
    /// oldest first, so no lot goes below nothing and the stock still re-adds into the lots it
    /// was drawn from. A product that is in <b>no</b> lot is written off at its standard cost
    /// and leaves the stock level untouched — the product article tracked a quantity without
    /// arriving, and scrapping what was never on the shelf must not invent a negative balance.
    /// Each unit is costed at what it cost to land — <c>FinalUnitCost × AppliedRate</c>; a
    /// product with no lot carries its standard cost.
    /// </summary>
    public async Task<StockWriteOff> WriteOffAsync(Guid organizationId, Guid locationId, Guid reasonId, IReadOnlyList<WriteOffRequestLine> lines, Guid userId, Guid? beneficiaryUserId = null, string? beneficiary = null, string? note = null, CancellationToken ct = default)
    {
        if (lines.Count == 0)
        {
            throw new StockWriteOffException("A write-off needs at least one line.");
        }

        if (lines.Any(l => l.Quantity <= 0m))
        {
            throw new StockWriteOffException("Quantities must be positive.");
        }

        var location = await _locations.GetByIdAsync(locationId, ct);
        if (location == null || location.OrganizationId != organizationId)
        {
            throw new StockWriteOffException("Unknown location.");
        }

        if (!location.Active)
        {
            throw new StockWriteOffException("The location must be active.");
        }

        var reason = await _reasons.GetByIdAsync(reasonId, ct);
        if (reason == null || reason.OrganizationId != organizationId || reason.IsDeleted)
        {
            throw new StockWriteOffException("Unknown reason.");
        }

        if (!reason.Active)
        {
            throw new StockWriteOffException("The reason is not active.");
        }

        var doc = new StockWriteOff
        {
            OrganizationId = organizationId,
            LocationId = locationId,
            ReasonId = reasonId,
            UserId = userId,
            BeneficiaryUserId = beneficiaryUserId,
            Beneficiary = string.IsNullOrWhiteSpace(beneficiary) ? null : beneficiary.Trim(),
            Note = string.IsNullOrWhiteSpace(note) ? null : note.Trim(),
        };
        doc.Code = StockWriteOff.CodeFor(doc.Id);

        var defaultId = DefaultLocation.IdFor(organizationId);
        var moves = new List<LotMovement>();

        foreach (var line in lines.GroupBy(l => l.ProductId))
        {
            var quantity = line.Sum(x => x.Quantity);

            // A product with no lot arrived nowhere, yet the article can still tell the
            // picker it has that many on the shelf — typed by hand, never bought. Write it off
            // at its standard cost and leave the stock level alone: there is nothing to scrap,
            // and the document line carries no lot, which is how it is told apart and how the
            // cancellation knows there is no stock to put back.
            var productLots = await _lots.GetByProductAsync(organizationId, line.Key, ct);
            if (productLots.Count == 0)
            {
                var unitCost = _standardCosts is not null
                    ? await _standardCosts.ResolveUnitCostAsync(organizationId, line.Key, ct)
                    : null;
                var lineUnitCost = unitCost ?? 0m;

                doc.Lines.Add(new StockWriteOffLine
                {
                    StockWriteOffId = doc.Id,
                    ProductId = line.Key,
                    LotId = null,
                    Quantity = quantity,
                    UnitCost = lineUnitCost,
                });
                doc.TotalCost += quantity * lineUnitCost;
                continue;
            }

            var movements = await _movements.GetByProductAsync(organizationId, line.Key, ct);
            var here = movements
                .Where(m => (m.LocationId == Guid.Empty ? defaultId : m.LocationId) == locationId)
                .GroupBy(m => m.LotId)
                .ToDictionary(g => g.Key, g => g.Sum(m => m.Quantity));
            var byId = productLots.ToDictionary(l => l.Id);
            var options = new List<LotStock>();
            options.AddRange(productLots.Select(l => new LotStock(l.Id, l.CreatedAt, here.GetValueOrDefault(l.Id))));

            foreach (var (lotId, amount) in LotAllocation.Allocate(options, quantity))
            {
                var lot = byId[lotId];

                // what the stock arrived having cost, converted at the rate the purchase was kept at
                var unitCost = lot.FinalUnitCost * lot.AppliedRate;

                doc.Lines.Add(new StockWriteOffLine
                {
                    StockWriteOffId = doc.Id,
                    ProductId = line.Key,
                    LotId = lotId,
                    Quantity = amount,
                    UnitCost = unitCost,
                });
                doc.TotalCost += amount * unitCost;

                moves.Add(Move(doc, lotId, -amount, here.GetValueOrDefault(lotId) - amount, userId));
            }
        }

        await _writeOffs.AddAsync(doc, moves, ct);
        return doc;
    }

    /// <summary>
    /// Undoes a write-off. Each lot's stock is put back in exactly what the undone movements
    /// took out of it — the same figure though the lots have been worked since, because the
    /// balance is taken from the movements, not from the stock that is there now. A document
    /// that is already cancelled is refused.
    /// </summary>
    public async Task<StockWriteOff> CancelAsync(Guid organizationId, Guid writeOffId, Guid userId, CancellationToken ct = default)
    {
        var doc = await _writeOffs.GetByIdAsync(writeOffId, ct);
        if (doc == null || doc.OrganizationId != organizationId)
        {
            throw new StockWriteOffException("Unknown write-off.");
        }

        if (doc.IsCancelled)
        {
            throw new StockWriteOffException("The write-off is already cancelled.");
        }

        var defaultId = DefaultLocation.IdFor(organizationId);
        var moves = new List<LotMovement>();

        // No-lot lines scrapped a product that was never on any shelf — there is no lot stock
        // to put back, so they are left out here.
        foreach (var lotGroup in doc.Lines.Where(l => l.LotId is not null).GroupBy(l => l.LotId!.Value))
        {
            var lotId = lotGroup.Key;
            var lotMovements = (await _movements.GetByLotAsync(lotId, ct))
                .Where(m => (m.LocationId == Guid.Empty ? defaultId : m.LocationId) == doc.LocationId);
            var balance = lotMovements.Sum(m => m.Quantity);

            var quantity = lotGroup.Sum(l => l.Quantity);
            moves.Add(Move(doc, lotId, quantity, balance + quantity, userId));
        }

        doc.CancelledAt = DateTime.UtcNow;
        doc.CancelledByUserId = userId;
        doc.UpdatedAt = DateTime.UtcNow;

        await _writeOffs.CancelAsync(doc, moves, ct);
        return doc;
    }

    private static LotMovement Move(StockWriteOff doc, Guid lotId, decimal quantity, decimal resulting, Guid userId)
        => new()
        {
            LotId = lotId,
            LocationId = doc.LocationId,
            Type = LotMovementType.WriteOff,
            Quantity = quantity,
            ReferenceId = doc.Id,
            ReferenceType = "StockWriteOff",
            Note = doc.Note,
            UserId = userId,
            ResultingStock = resulting,
        };
}
