using Valdarex.Inventory.Abstractions;
using Valdarex.Inventory.Entities;
using Valdarex.Inventory.Enums;

namespace Valdarex.Inventory;

/// <summary>One line a write-off is asked for.</summary>
public readonly record struct WriteOffRequestLine(Guid ProductId, decimal Quantity);

/// <summary>Says no to a write-off.</summary>
public sealed class StockWriteOffException : InvalidOperationException
{
    public StockWriteOffException(string message) : base(message)
    {
    }
}

/// <summary>
///     Takes stock out without selling it, filed under a reason.
/// </summary>
public class StockWriteOffService
{
    ILocationRepository locationRepository;
    ILotRepository lotRepository;
    ILotMovementRepository movementRepository;
    IStockWriteOffRepository writeOffRepository;
    IWriteOffReasonRepository reasonRepository;

    public StockWriteOffService(
        ILocationRepository locations,
        IWriteOffReasonRepository reasons,
        ILotRepository lots,
        ILotMovementRepository movements,
        IStockWriteOffRepository writeOffs)
    {
        locationRepository = locations;
        reasonRepository = reasons;
        lotRepository = lots;
        movementRepository = movements;
        writeOffRepository = writeOffs;
    }

    /// <summary>
    ///     Writes stock off, lot by lot.
    /// </summary>
    /// <remarks>
    ///     A product with no lot has nothing to take out and is refused.
    /// </remarks>
    public async Task<StockWriteOff> WriteOffAsync(
        Guid organizationId,
        Guid locationId,
        Guid reasonId,
        IReadOnlyList<WriteOffRequestLine> lines,
        Guid userId,
        Guid? beneficiaryUserId = null,
        string? beneficiary = null,
        string? note = null,
        CancellationToken ct = default)
    {
        if (lines.Count == 0)
        {
            throw new StockWriteOffException("A write-off needs at least one line.");
        }

        if (lines.Any(l => l.Quantity <= 0m))
        {
            throw new StockWriteOffException("Quantities must be positive.");
        }

        Location? location = await locationRepository.GetByIdAsync(locationId, ct);
        if (location is null || location.OrganizationId != organizationId)
        {
            throw new StockWriteOffException("Unknown location.");
        }

        if (!location.Active)
        {
            throw new StockWriteOffException("The location must be active.");
        }

        WriteOffReason? reason = await reasonRepository.GetByIdAsync(reasonId, ct);
        if (reason is null || reason.OrganizationId != organizationId || reason.IsDeleted)
        {
            throw new StockWriteOffException("Unknown reason.");
        }

        if (!reason.Active)
        {
            throw new StockWriteOffException("The reason is not active.");
        }

        StockWriteOff doc = new()
        {
            OrganizationId = organizationId,
            LocationId = locationId,
            ReasonId = reasonId,
            UserId = userId,
            BeneficiaryUserId = beneficiaryUserId,
            Beneficiary = string.IsNullOrWhiteSpace(beneficiary) ? null : beneficiary.Trim(),
            Note = string.IsNullOrWhiteSpace(note) ? null : note.Trim()
        };

        doc.Code = StockWriteOff.CodeFor(doc.Id);

        Guid defaultId = DefaultLocation.IdFor(organizationId);
        List<LotMovement> moves = new();

        // One line per product and lot, no matter how many request lines name the product.
        foreach (var group in lines.GroupBy(l => l.ProductId))
        {
            decimal quantity = group.Sum(x => x.Quantity);

            IReadOnlyList<Lot> productLots = await lotRepository.GetByProductAsync(organizationId, group.Key, ct);
            if (productLots.Count == 0)
            {
                throw new StockWriteOffException(
                    $"Product {group.Key} has no lot: there is nothing to take out.");
            }

            // What this location holds, lot by lot.
            IReadOnlyList<LotMovement> stock = await movementRepository.GetByProductAsync(organizationId, group.Key, ct);
            Dictionary<Guid, decimal> here = stock
                .Where(m => (m.LocationId == Guid.Empty ? defaultId : m.LocationId) == locationId)
                .GroupBy(m => m.LotId)
                .ToDictionary(x => x.Key, x => x.Sum(m => m.Quantity));

            Dictionary<Guid, Lot> byId = productLots.ToDictionary(l => l.Id);
            List<LotStock> available = new();
            available.AddRange(productLots.Select(l => new LotStock(l.Id, l.CreatedAt, here.GetValueOrDefault(l.Id))));

            foreach ((Guid lotId, decimal amount) in LotAllocation.Allocate(available, quantity))
            {
                Lot lot = byId[lotId];
                decimal unitCost = lot.FinalUnitCost * lot.AppliedRate;

                doc.Lines.Add(new StockWriteOffLine
                {
                    StockWriteOffId = doc.Id,
                    ProductId = group.Key,
                    LotId = lotId,
                    Quantity = amount,
                    UnitCost = unitCost
                });

                doc.TotalCost += amount * unitCost;
                moves.Add(Move(doc, lotId, -amount, here.GetValueOrDefault(lotId) - amount, userId));
            }
        }

        await writeOffRepository.AddAsync(doc, moves, ct);
        return doc;
    }

    /// <summary>
    ///     Cancels a write-off, returning the stock it took out.
    /// </summary>
    /// <remarks>
    ///     Stock moves only add up, so a cancellation puts it back the same way it was taken — an inverse
    ///     movement, one per lot put back — and never deletes the one it corrects.
    ///     What returns in a lot is measured like what left it: by this location's balance for that lot, so
    ///     what the lot holds somewhere else stays out of it.
    /// </remarks>
    public async Task<StockWriteOff> CancelAsync(
        Guid organizationId,
        Guid writeOffId,
        Guid userId,
        CancellationToken ct = default)
    {
        StockWriteOff? doc = await writeOffRepository.GetByIdAsync(writeOffId, ct);
        if (doc is null || doc.OrganizationId != organizationId)
        {
            throw new StockWriteOffException("Unknown write-off.");
        }

        if (doc.IsCancelled)
        {
            throw new StockWriteOffException("The write-off is already cancelled.");
        }

        Guid defaultId = DefaultLocation.IdFor(organizationId);
        List<LotMovement> moves = new();

        foreach (var lotGroup in doc.Lines.GroupBy(l => l.LotId))
        {
            IReadOnlyList<LotMovement> lotMovements = await movementRepository.GetByLotAsync(lotGroup.Key, ct);

            decimal resulting = lotMovements
                .Where(m => (m.LocationId == Guid.Empty ? defaultId : m.LocationId) == doc.LocationId)
                .Sum(m => m.Quantity);

            decimal toReturn = lotGroup.Sum(l => l.Quantity);

            moves.Add(Move(doc, lotGroup.Key, toReturn, resulting + toReturn, userId));
        }

        doc.CancelledAt = DateTime.UtcNow;
        doc.CancelledByUserId = userId;
        doc.UpdatedAt = DateTime.UtcNow;

        await writeOffRepository.CancelAsync(doc, moves, ct);

        return doc;
    }

    static LotMovement Move(
        StockWriteOff doc,
        Guid lotId,
        decimal quantity,
        decimal resulting,
        Guid userId)
    {
        return new LotMovement
        {
            LotId = lotId,
            LocationId = doc.LocationId,
            Type = LotMovementType.WriteOff,
            Quantity = quantity,
            ReferenceId = doc.Id,
            ReferenceType = nameof(StockWriteOff),
            Note = doc.Note,
            UserId = userId,
            ResultingStock = resulting
        };
    }
}
