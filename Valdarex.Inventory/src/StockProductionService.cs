/*
 * Records goods the business makes itself and can undo them while nothing else has touched them.
 * ProduceAsync validates the request and loads the location, base currency and products. It then
 * builds one lot, one document line and one Entry movement per distinct product, and passes the
 * document, lots and movements to the production repository together. CancelAsync reverses a
 * document only if every lot it created still has its creating movement as its only movement, and
 * it adds one negative Entry per line. Move builds the movements for both paths, and IsUntouched
 * holds the rule that gates cancellation.
 */
using Valdarex.Catalog;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Inventory.Abstractions;
using Valdarex.Inventory.Entities;
using Valdarex.Inventory.Enums;

namespace Valdarex.Inventory;

/// <summary>
/// What is asked of the service for each finished product: what it is, how much of it and, optionally,
/// what each unit cost. When no cost is given, the service resolves a standard one.
/// </summary>
public sealed record ProductionRequestLine(Guid ProductId, decimal Quantity, decimal? UnitCost = null);

/// <summary>An elaboration that fails what the catalog requires before anything is written.</summary>
public sealed class StockProductionException : InvalidOperationException
{
    public StockProductionException(string message)
        : base(message)
    {
    }
}

/// <summary>
/// Entry of lots produced by the business itself — a bakery baking its breads. Each finished product
/// becomes a new lot with an entry movement in the location. The cost is the one given or, failing
/// that, the standard cost resolved by <see cref="IStandardCostResolver"/>.
/// </summary>
public class StockProductionService
{
    private readonly ILocationRepository _locations;
    private readonly IProductRepository _products;
    private readonly ICurrencyRepository _currencies;
    private readonly ILotMovementRepository _movements;
    private readonly IStockProductionRepository _productions;
    /// <summary>
    /// Optional. When it is absent, products given no cost are entered at zero.
    /// </summary>
    private readonly IStandardCostResolver? _standardCosts;

    public StockProductionService(
        ILocationRepository locations, IProductRepository products, ICurrencyRepository currencies,
        ILotMovementRepository movements, IStockProductionRepository productions,
        IStandardCostResolver? standardCosts = null)
    {
        _locations = locations;
        _products = products;
        _currencies = currencies;
        _movements = movements;
        _productions = productions;
        _standardCosts = standardCosts;
    }

    /// <returns>The elaboration, with a lot per finished product.</returns>
    public async Task<StockProduction> ProduceAsync(
        Guid organizationId, Guid locationId,
        IReadOnlyList<ProductionRequestLine> lines, Guid userId, DateOnly today,
        DateOnly? manufacturedOn = null, DateOnly? expiresOn = null, string? note = null,
        CancellationToken ct = default)
    {
        if (lines.Count == 0)
            throw new StockProductionException("An elaboration needs at least one product.");
        if (lines.Any(l => l.Quantity <= 0))
            throw new StockProductionException("Quantities must be positive.");
        // A line with no cost passes, since comparing a null cost with zero is false.
        if (lines.Any(l => l.UnitCost < 0))
            throw new StockProductionException("A cost cannot be negative.");
        // The same day is passed as both reference dates. Any issue other than None rejects the
        // request before the location is loaded.
        if (LotDateRules.Check(manufacturedOn, expiresOn, today, today) != LotDateCheck.Ok)
            throw new StockProductionException(
                "The manufacture day cannot be in the future nor after the expiry day.");

        var location = await _locations.GetByIdAsync(locationId, ct);
        if (location is null || location.OrganizationId != organizationId)
            throw new StockProductionException("Unknown location.");
        if (!location.Active)
            throw new StockProductionException("The location must be active.");

        // Every lot is costed in this currency with an applied rate of 1.
        var baseCurrency = await _currencies.GetBaseAsync(organizationId, ct)
            ?? throw new StockProductionException("The business has no base currency.");

        // Products are fetched once by distinct Id and looked up per group below.
        var byId = (await _products.GetByIdsAsync(lines.Select(l => l.ProductId).Distinct().ToList(), ct))
            .ToDictionary(p => p.Id);

        var doc = new StockProduction
        {
            OrganizationId = organizationId,
            LocationId = locationId,
            UserId = userId,
            Note = string.IsNullOrWhiteSpace(note) ? null : note.Trim(),
        };
        doc.Code = StockProduction.CodeFor(doc.Id);

        var lots = new List<Lot>();
        var moves = new List<LotMovement>();

        foreach (var group in lines.GroupBy(l => l.ProductId))
        {
            // A product from another organization is reported the same as a missing one.
            if (!byId.TryGetValue(group.Key, out var product) || product.OrganizationId != organizationId)
                throw new StockProductionException("Unknown product.");
            if (!product.HoldsStock)
                throw new StockProductionException($"{product.Name} holds no stock of its own.");

            // Several lines for one product become a single lot, and the unit check applies to
            // their sum, not to each line.
            var quantity = group.Sum(l => l.Quantity);
            if (QuantityRules.Check(quantity, product.UnitOfMeasure) != QuantityCheck.Valid)
                throw new StockProductionException($"The quantity of {product.Name} is not valid for its unit.");

            // Example: costs of 2 and none resolve to 2, costs of 2 and 2 collapse to one, and
            // costs of 2 and 3 are rejected.
            var costs = group.Where(l => l.UnitCost is not null).Select(l => l.UnitCost!.Value).Distinct().ToList();
            if (costs.Count > 1)
                throw new StockProductionException($"{product.Name} was given more than one cost.");

            // The order is a given cost, then the resolver's answer, then zero when there is no
            // resolver or it returns null.
            var unitCost = costs.Count == 1
                ? costs[0]
                : _standardCosts is null
                    ? 0m
                    : (await _standardCosts.ResolveUnitCostAsync(organizationId, group.Key, ct)) ?? 0m;

            // The lot code is a LOT- prefix followed by the first 8 hex characters of a new Guid,
            // uppercased. The line and movement below refer to the lot by its Id before it is
            // saved.
            var lot = new Lot
            {
                OrganizationId = organizationId,
                ProductId = group.Key,
                Code = "LOT-" + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant(),
                FinalUnitCost = unitCost,
                CostCurrencyId = baseCurrency.Id,
                AppliedRate = 1,
                ManufacturedOn = manufacturedOn,
                ExpiresOn = expiresOn,
                EnteredOn = today,
            };
            lots.Add(lot);

            doc.Lines.Add(new StockProductionLine
            {
                StockProductionId = doc.Id,
                ProductId = group.Key,
                LotId = lot.Id,
                Quantity = quantity,
                UnitCost = unitCost,
                ManufacturedOn = manufacturedOn,
                ExpiresOn = expiresOn,
            });
            // Example: 10 units at 1.5 add 15 to the total.
            doc.TotalCost += quantity * unitCost;

            // The resulting stock equals the quantity because the lot is new and this is its first
            // movement.
            moves.Add(Move(doc, lot.Id, quantity, quantity, userId));
        }

        await _productions.AddAsync(doc, lots, moves, ct);
        return doc;
    }

    /// <summary>
    /// Undoes an elaboration — only while nothing of it has moved:
    /// a lot that has left or been damaged is a business fact, not a setting.
    /// </summary>
    public async Task<StockProduction> CancelAsync(
        Guid organizationId, Guid productionId, Guid userId, CancellationToken ct = default)
    {
        // Missing and foreign documents throw the same message.
        var doc = await _productions.GetByIdAsync(productionId, ct)
            ?? throw new StockProductionException("Unknown elaboration.");
        if (doc.OrganizationId != organizationId)
            throw new StockProductionException("Unknown elaboration.");
        if (doc.IsCancelled)
            throw new StockProductionException("The elaboration is already cancelled.");

        var moves = new List<LotMovement>();
        // All lines are checked before the document is changed, so one touched lot leaves the
        // whole elaboration as it was.
        foreach (var line in doc.Lines)
        {
            var lotMovements = await _movements.GetByLotAsync(line.LotId, ct);
            if (!IsUntouched(lotMovements, doc.Id))
                throw new StockProductionException("Part of what was made has already been sold, corrected or moved.");
            // The reversal is an Entry of the negative quantity, which leaves the lot at zero.
            moves.Add(Move(doc, line.LotId, -line.Quantity, 0, userId));
        }

        doc.CancelledAt = DateTime.UtcNow;
        doc.CancelledByUserId = userId;
        doc.UpdatedAt = DateTime.UtcNow;

        // The cancelled document and its reversing movements go to the repository in one call.
        await _productions.CancelAsync(doc, moves, ct);
        return doc;
    }

    /// <summary>
    /// Only the lot's own creation, and it is this document: nothing has been sold, corrected or moved.
    /// </summary>
    public static bool IsUntouched(IReadOnlyList<LotMovement> lotMovements, Guid productionId) =>
        lotMovements.Count == 1
        && lotMovements[0] is { Type: LotMovementType.Entry } m
        && m.ReferenceId == productionId;

    /// <summary>
    /// Shared by production and cancellation. Both post an Entry that references the document, told
    /// apart only by the sign of the quantity and the resulting stock passed in. After a
    /// cancellation the lot has two movements, so IsUntouched no longer holds for it.
    /// </summary>
    private static LotMovement Move(
        StockProduction doc, Guid lotId, decimal quantity, decimal resulting, Guid userId) =>
        new()
        {
            LotId = lotId,
            LocationId = doc.LocationId,
            Type = LotMovementType.Entry,
            Quantity = quantity,
            ReferenceId = doc.Id,
            ReferenceType = "StockProduction",
            Note = doc.Note,
            UserId = userId,
            ResultingStock = resulting,
        };
}
