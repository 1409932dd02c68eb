using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Finance;
using Valdarex.Inventory;
using Valdarex.Inventory.Abstractions;
using Valdarex.Inventory.Entities;
using Valdarex.Inventory.Enums;
using Valdarex.Purchasing.Abstractions;
using Valdarex.Purchasing.Entities;
using Valdarex.Purchasing.Enums;

namespace Valdarex.Purchasing;

public class PackageService : IPackageService
{
    private readonly IPackageRepository packages;
    private readonly ILotRepository lots;
    private readonly ILotMovementRepository movements;
    private readonly ILotOriginRepository origins;
    private readonly ICurrencyRepository currencies;
    private readonly IExchangeRateRepository exchangeRates;
    private readonly ILocationRepository? locations;

    public PackageService(
        IPackageRepository packages,
        ILotRepository lots,
        ILotMovementRepository movements,
        ILotOriginRepository origins,
        ICurrencyRepository currencies,
        IExchangeRateRepository exchangeRates,
        ILocationRepository? locations = null)
    {
        this.packages = packages;
        this.lots = lots;
        this.movements = movements;
        this.origins = origins;
        this.currencies = currencies;
        this.exchangeRates = exchangeRates;
        this.locations = locations;
    }

    public async Task<Package> CreateAsync(Package package, CancellationToken ct = default)
    {
        await packages.SaveAsync(package, ct);
        return package;
    }

    public async Task AddItemAsync(Guid packageId, PackageItem item, CancellationToken ct = default)
    {
        var package = await packages.GetByIdAsync(packageId, ct)
            ?? throw new InvalidOperationException($"Package {packageId} not found.");
        if (package.Status != PackageStatus.Draft)
        {
            throw new InvalidOperationException("Cannot add items to a confirmed package.");
        }

        package.Items.Add(item);
        await RecalculateTotalsAsync(package, ct);
        await packages.SaveAsync(package, ct);
    }

    public async Task RemoveItemAsync(Guid packageId, Guid itemId, CancellationToken ct = default)
    {
        var package = await packages.GetByIdAsync(packageId, ct)
            ?? throw new InvalidOperationException($"Package {packageId} not found.");
        if (package.Status != PackageStatus.Draft)
        {
            throw new InvalidOperationException("Cannot remove items from a confirmed package.");
        }

        var item = package.Items.FirstOrDefault(i => i.Id == itemId);
        if (item is null)
        {
            return;
        }

        package.Items.Remove(item);
        await RecalculateTotalsAsync(package, ct);
        await packages.SaveAsync(package, ct);
    }

    public async Task AddExpenseAsync(Guid packageId, PackageExpense expense, CancellationToken ct = default)
    {
        var package = await packages.GetByIdAsync(packageId, ct)
            ?? throw new InvalidOperationException($"Package {packageId} not found.");
        if (package.Status != PackageStatus.Draft)
        {
            throw new InvalidOperationException("Cannot add expenses to a confirmed package.");
        }

        package.Expenses.Add(expense);
        await RecalculateTotalsAsync(package, ct);
        await packages.SaveAsync(package, ct);
    }

    public async Task RemoveExpenseAsync(Guid packageId, Guid expenseId, CancellationToken ct = default)
    {
        var package = await packages.GetByIdAsync(packageId, ct)
            ?? throw new InvalidOperationException($"Package {packageId} not found.");
        if (package.Status != PackageStatus.Draft)
        {
            throw new InvalidOperationException("Cannot remove expenses from a confirmed package.");
        }

        var expense = package.Expenses.FirstOrDefault(e => e.Id == expenseId);
        if (expense is null)
        {
            return;
        }

        package.Expenses.Remove(expense);
        await RecalculateTotalsAsync(package, ct);
        await packages.SaveAsync(package, ct);
    }

    public async Task<Package> DuplicateAsync(Guid packageId, string name, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("A purchase needs a name.", nameof(name));
        }

        var source = await packages.GetByIdAsync(packageId, ct)
            ?? throw new InvalidOperationException($"Package {packageId} not found.");

        var copy = new Package
        {
            OrganizationId = source.OrganizationId,
            Name = name.Trim(),
            Description = source.Description,
            Status = PackageStatus.Draft,
            // A new purchase is for today, not inherited from the one
            // being copied.
            PurchaseDate = DateOnly.FromDateTime(DateTime.Now),
            LocationId = source.LocationId
        };

        // Each currency is taken at today's rate to the base currency,
        // falling back to the rate it was used at in the source purchase.
        var baseCurrency = await currencies.GetBaseAsync(source.OrganizationId, ct);
        var rates = new Dictionary<Guid, decimal>();
        foreach (var currencyId in source.Items.Select(i => i.PurchaseCurrencyId)
                     .Concat(source.Expenses.Select(e => e.CurrencyId))
                     .Distinct())
        {
            decimal? toBase;
            if (baseCurrency is not null && currencyId == baseCurrency.Id)
            {
                toBase = 1m;
            }
            else
            {
                decimal? latest = baseCurrency is null
                    ? null
                    : (await exchangeRates.GetCurrentAsync(source.OrganizationId, currencyId, baseCurrency.Id, ct))?.Rate;
                toBase = latest is > 0m ? latest : RateOf(source, currencyId);
            }

            if (toBase is > 0)
            {
                rates[currencyId] = toBase.Value;
            }
        }

        foreach (var source1 in source.Items)
        {
            var itemId = Guid.NewGuid();
            var item = new PackageItem
            {
                Id = itemId,
                PackageId = copy.Id,
                ProductId = source1.ProductId,
                Quantity = source1.Quantity,
                PurchaseCost = source1.PurchaseCost,
                FormatId = source1.FormatId,
                FormatName = source1.FormatName,
                UnitsPerFormat = source1.UnitsPerFormat,
                PurchaseCurrencyId = source1.PurchaseCurrencyId,
                SupplierId = source1.SupplierId,
                LocationId = source1.LocationId,
                AppliedRate = rates.GetValueOrDefault(source1.PurchaseCurrencyId, source1.AppliedRate)
            };
            copy.Items.Add(item);
        }

        foreach (var source2 in source.Expenses)
        {
            var expense = new PackageExpense
            {
                PackageId = copy.Id,
                ConceptId = source2.ConceptId,
                Amount = source2.Amount,
                CurrencyId = source2.CurrencyId,
                AppliedRate = rates.GetValueOrDefault(source2.CurrencyId, source2.AppliedRate)
            };
            copy.Expenses.Add(expense);
        }

        await RecalculateTotalsAsync(copy, ct);
        await packages.SaveAsync(copy, ct);
        return copy;
    }

    public async Task RecalculateTotalsAsync(Guid packageId, CancellationToken ct = default)
    {
        var package = await packages.GetByIdAsync(packageId, ct)
            ?? throw new InvalidOperationException($"Package {packageId} not found.");
        await RecalculateTotalsAsync(package, ct);
        await packages.SaveAsync(package, ct);
    }

    public async Task SetPurchaseDateAsync(Guid packageId, DateOnly purchaseDate, CancellationToken ct = default)
    {
        var package = await packages.GetByIdAsync(packageId, ct)
            ?? throw new InvalidOperationException($"Package {packageId} not found.");

        package.PurchaseDate = purchaseDate;
        package.UpdatedAt = DateTime.UtcNow;
        await packages.SaveAsync(package, ct);
    }

    public async Task SetDetailsAsync(Guid packageId, string name, string? description, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("A purchase needs a name.", nameof(name));
        }

        var package = await packages.GetByIdAsync(packageId, ct)
            ?? throw new InvalidOperationException($"Package {packageId} not found.");

        package.Name = name.Trim();
        package.Description = string.IsNullOrWhiteSpace(description) ? null : description.Trim();
        package.UpdatedAt = DateTime.UtcNow;
        await packages.SaveAsync(package, ct);
    }

    public async Task SetRateAsync(Guid packageId, Guid currencyId, decimal rateToBase, CancellationToken ct = default)
    {
        if (rateToBase <= 0m)
        {
            throw new ArgumentOutOfRangeException(nameof(rateToBase), rateToBase, "An exchange rate must be greater than zero.");
        }

        var package = await packages.GetByIdAsync(packageId, ct)
            ?? throw new InvalidOperationException($"Package {packageId} not found.");
        if (package.Status != PackageStatus.Draft)
        {
            throw new InvalidOperationException("Cannot change the exchange rate of a confirmed package.");
        }

        foreach (var item in package.Items.Where(i => i.PurchaseCurrencyId == currencyId))
        {
            item.AppliedRate = rateToBase;
            item.UpdatedAt = DateTime.UtcNow;
        }

        foreach (var expense in package.Expenses.Where(e => e.CurrencyId == currencyId))
        {
            expense.AppliedRate = rateToBase;
            expense.UpdatedAt = DateTime.UtcNow;
        }

        await RecalculateTotalsAsync(package, ct);
        await packages.SaveAsync(package, ct);
    }

    /// <summary>
    /// The rate a currency was used at in a purchase: the items' latest,
    /// the expenses' when there are none.
    /// </summary>
    public static decimal? RateOf(Package package, Guid currencyId)
    {
        var item = package.Items
            .Where(i => i.PurchaseCurrencyId == currencyId && i.AppliedRate > 0m)
            .OrderByDescending(i => i.CreatedAt).FirstOrDefault();
        if (item is not null)
        {
            return item.AppliedRate;
        }

        return package.Expenses
            .Where(e => e.CurrencyId == currencyId && e.AppliedRate > 0m)
            .OrderByDescending(e => e.CreatedAt).FirstOrDefault()?.AppliedRate;
    }

    private async Task RecalculateTotalsAsync(Package package, CancellationToken ct)
    {
        ProrateExpenses(package);

        var totals = new MultiCurrencyTotal();
        foreach (var item in package.Items)
        {
            totals.Add(item.PurchaseCurrencyId, item.PurchaseCost * item.Quantity);
            // Computed up front and persisted with the item.
            item.FinalUnitCost = CalculateFinalUnitCost(item);
        }

        package.Totals.Clear();
        foreach (var (currencyId, total) in totals.GetAll())
        {
            package.Totals.Add(new PackageTotal { PackageId = package.Id, CurrencyId = currencyId, Total = total });
        }
    }

    /// <summary>
    /// Distributes the purchase expenses among the items, in the base
    /// currency and pro rata by the value of each one. The items'
    /// <see cref="PackageItem.AssignedExpenseCost"/> — in the package base
    /// currency, the currency of <see cref="PackageItem.AppliedRate"/> —
    /// is a product of the expenses and the items and is always
    /// recalculated from them, never loaded.
    /// </summary>
    /// <remarks>
    /// The value of an item is its cost times the quantity, all in the base
    /// currency: a unit's 3000 ARS weigh as much as 3 units' 1000 ARS.
    /// Valuing only the base quantity instead would weigh every separable
    /// unit of a piece equally, as if a whole could be bought apart — the
    /// coffees of a box must not each carry an equal share.
    /// </remarks>
    private static void ProrateExpenses(Package package)
    {
        var expenseTotalBase = package.Expenses.Sum(e => e.Amount * e.AppliedRate);
        if (expenseTotalBase == 0m || package.Items.Count == 0)
        {
            foreach (var item in package.Items)
            {
                item.AssignedExpenseCost = null;
            }

            return;
        }

        var costTotalBase = package.Items.Sum(i => i.PurchaseCost * i.AppliedRate * i.Quantity);
        var quantityTotal = package.Items.Sum(i => i.BaseQuantity);

        foreach (var item in package.Items)
        {
            var share = costTotalBase > 0m
                ? item.PurchaseCost * item.AppliedRate * item.Quantity / costTotalBase
                : quantityTotal > 0m ? item.BaseQuantity / quantityTotal : 1m / package.Items.Count;

            // Dividing the whole over the stock does not end where the
            // share does: the increment per unit is rounded like the
            // final cost, so the units do not add back up to exactly
            // the share.
            item.AssignedExpenseCost = item.BaseQuantity > 0m
                ? Math.Round(expenseTotalBase * share / item.BaseQuantity, 4)
                : 0m;
        }
    }

    public async Task<Package> ConfirmAsync(Guid packageId, Guid userId, CancellationToken ct = default)
    {
        var package = await packages.GetByIdAsync(packageId, ct)
            ?? throw new InvalidOperationException($"Package {packageId} not found.");
        if (package.Status != PackageStatus.Draft)
        {
            throw new InvalidOperationException("Package is already confirmed.");
        }

        foreach (var item in package.Items)
        {
            var lot = new Lot
            {
                OrganizationId = package.OrganizationId,
                ProductId = item.ProductId,
                Code = $"LOT-{Guid.NewGuid().ToString().Substring(0, 8).ToUpperInvariant()}",
                // The lot costs what the arriving stock costs.
                FinalUnitCost = item.FinalUnitCost ?? CalculateFinalUnitCost(item),
                CostCurrencyId = item.PurchaseCurrencyId,
                AppliedRate = item.AppliedRate,
                ManufacturedOn = item.ManufacturedOn,
                ExpiresOn = item.ExpiresOn
            };
            await lots.SaveAsync(lot, ct);

            await movements.AddAsync(new LotMovement
            {
                LotId = lot.Id,
                LocationId = item.LocationId ?? package.LocationId ?? Guid.Empty,
                Type = LotMovementType.Entry,
                // In the product's base unit: the lot's stock adds up to
                // the product's balance whatever format it arrived in.
                Quantity = item.BaseQuantity,
                ResultingStock = item.BaseQuantity,
                UserId = userId
            }, ct);

            await origins.AddAsync(new LotOrigin
            {
                OrganizationId = package.OrganizationId,
                LotId = lot.Id,
                PackageItemId = item.Id
            }, ct);
        }

        package.Status = PackageStatus.Confirmed;
        package.ConfirmedAt = DateTime.UtcNow;
        await packages.SaveAsync(package, ct);
        return package;
    }

    /// <summary>
    /// Reverses a confirmed purchase's stock entry. Allowed only while
    /// the lots are untouched: once any of them has another movement on
    /// record, whatever built on top of them stands, and the purchase
    /// cannot be taken to pieces underneath it.
    /// </summary>
    public async Task<IReadOnlyList<LotMovement>> RevertAsync(
        Guid packageId, Guid userId, string? note = null, CancellationToken ct = default)
    {
        var package = await packages.GetByIdAsync(packageId, ct)
            ?? throw new InvalidOperationException($"Package {packageId} not found.");

        if (package.Status != PackageStatus.Confirmed)
        {
            throw new InvalidOperationException("Only a confirmed package can be reverted.");
        }

        var toReverse = new List<(Guid LotId, Guid LocationId, decimal Quantity)>();
        foreach (var item in package.Items)
        {
            foreach (var origin in await origins.GetByPackageItemAsync(item.Id, ct))
            {
                var history = await movements.GetByLotAsync(origin.LotId, ct);

                // Read from the movements: the lot's stock field records
                // only the initial warehouse, but a lot that has been
                // through a move must come back where it is — and one
                // that has any other movement on record stays, whatever
                // built on top of it.
                if (!PurchaseLotRules.IsUntouched(history, package.Id))
                {
                    throw new InvalidOperationException(
                        "Cannot revert: one or more lots from this purchase already have other stock movements.");
                }

                foreach (var (locationId, stock) in PurchaseLotRules.StockByLocation(history, package.OrganizationId))
                {
                    toReverse.Add((origin.LotId, locationId, stock));
                }
            }
        }

        var reversals = new List<LotMovement>();
        foreach (var (lotId, locationId, stock) in toReverse)
        {
            var reversal = new LotMovement
            {
                LotId = lotId,
                LocationId = locationId,
                Type = LotMovementType.Adjustment,
                Quantity = -stock,
                ResultingStock = 0m,
                UserId = userId,
                Note = note
            };
            await movements.AddAsync(reversal, ct);
            reversals.Add(reversal);
        }

        package.Status = PackageStatus.Reverted;
        await packages.SaveAsync(package, ct);
        return reversals;
    }

    public async Task<DestinationChangeCheck> CheckDestinationChangeAsync(Guid packageId, CancellationToken ct = default)
    {
        var package = await packages.GetByIdAsync(packageId, ct)
            ?? throw new InvalidOperationException($"Package {packageId} not found.");

        return await CheckDestinationChangeAsync(package, ct);
    }

    // The same check as above, with the package already in hand:
    // SetDestinationAsync needs both the check's answer and the
    // package's lots, and a public method does not return the package.
    private async Task<DestinationChangeCheck> CheckDestinationChangeAsync(Package package, CancellationToken ct)
    {
        if (package.Status == PackageStatus.Draft)
        {
            return DestinationChangeCheck.Yes;
        }

        if (package.Status == PackageStatus.Reverted)
        {
            return new DestinationChangeCheck(false, DestinationChangeBlock.Reverted);
        }

        foreach (var item in package.Items)
        {
            foreach (var origin in await origins.GetByPackageItemAsync(item.Id, ct))
            {
                var history = await movements.GetByLotAsync(origin.LotId, ct);
                if (!PurchaseLotRules.IsUntouched(history, package.Id))
                {
                    return new DestinationChangeCheck(false, DestinationChangeBlock.LotsTouched);
                }
            }
        }

        return DestinationChangeCheck.Yes;
    }

    public async Task SetDestinationAsync(
        Guid packageId, Guid? locationId, Guid userId, string? note = null, CancellationToken ct = default)
    {
        var package = await packages.GetByIdAsync(packageId, ct)
            ?? throw new InvalidOperationException($"Package {packageId} not found.");

        // The check's own answer, not a restatement of its rule.
        var check = await CheckDestinationChangeAsync(package, ct);
        if (!check.Allowed)
        {
            throw new DestinationChangeBlockedException(check.Reason);
        }

        if (locationId is { } id && locations is not null)
        {
            var location = await locations.GetByIdAsync(id, ct);
            // A location of another organization is as unknown as a
            // missing one.
            if (location is null || location.OrganizationId != package.OrganizationId || !location.Active)
            {
                throw new InvalidOperationException("Unknown or inactive location.");
            }
        }

        // A confirmed package already has stock in its warehouse: to
        // change it is to take that stock out of one and into the other,
        // with a movement of each. The check above guaranteed the lots
        // are untouched — nothing else has ever counted against them.
        if (package.Status == PackageStatus.Confirmed)
        {
            var target = locationId ?? DefaultLocation.IdFor(package.OrganizationId);
            var moves = new List<LotMovement>();
            foreach (var item in package.Items)
            {
                foreach (var origin in await origins.GetByPackageItemAsync(item.Id, ct))
                {
                    var stock = PurchaseLotRules.StockByLocation(
                        await movements.GetByLotAsync(origin.LotId, ct), package.OrganizationId);

                    var targetStock = stock.GetValueOrDefault(target);
                    foreach (var (from, quantity) in stock.Where(kv => kv.Key != target))
                    {
                        moves.Add(DestinationMove(origin.LotId, from, -quantity, 0m, package, userId, note));
                        targetStock += quantity;
                        moves.Add(DestinationMove(origin.LotId, target, quantity, targetStock, package, userId, note));
                    }
                }
            }

            foreach (var move in moves)
            {
                await movements.AddAsync(move, ct);
            }
        }

        package.LocationId = locationId;
        package.UpdatedAt = DateTime.UtcNow;

        // Every item of a package is in the header's warehouse: a
        // per-item warehouse that survived a change of the header would
        // move the stock back to where it came from.
        foreach (var item in package.Items.Where(i => i.LocationId is not null))
        {
            item.LocationId = null;
            item.UpdatedAt = DateTime.UtcNow;
        }

        await packages.SaveAsync(package, ct);
    }

    private static LotMovement DestinationMove(
        Guid lotId, Guid locationId, decimal quantity, decimal resulting, Package package, Guid userId, string? note) =>
        new()
        {
            LotId = lotId,
            LocationId = locationId,
            Type = LotMovementType.Transfer,
            Quantity = quantity,
            ResultingStock = resulting,
            ReferenceId = package.Id,
            ReferenceType = "Package",
            Note = note,
            UserId = userId
        };

    /// <summary>
    /// The real cost of one unit of the product once the purchase's
    /// expenses are spread over it, in the purchase currency: the item's
    /// unit purchase cost plus its share of the expenses converted back
    /// from the base currency. Assumes the expenses have already been
    /// distributed.
    /// </summary>
    /// <remarks>
    /// The point where the purchase's format stops existing: from here the
    /// cost is the product's, and whether the unit comes from a box or out
    /// of a bag no longer shows in it.
    /// </remarks>
    private static decimal CalculateFinalUnitCost(PackageItem item)
    {
        var shareCost = item.AppliedRate > 0m ? (item.AssignedExpenseCost ?? 0m) / item.AppliedRate : 0m;
        return Math.Round(item.UnitPurchaseCost + shareCost, 4);
    }
}
