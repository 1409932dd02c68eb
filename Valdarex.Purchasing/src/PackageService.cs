/*
 * Keeps a purchase package's lines, expenses and per-currency totals while it is a draft, then
 * turns each line into a stock lot with an entry movement and an origin row that links the lot to
 * its line. Each method that changes a package follows the same steps: load it from the
 * repository, check its status, change it in memory, run the private recalculation, and save it
 * once. The recalculation prorates expenses first, then computes unit costs, then totals. Exchange
 * rates are stored as units of the organization's base currency per one unit of the line's or
 * expense's currency, and the prorating and unit-cost math depend on that direction. After
 * confirmation, lots are found again only through their origin rows, and both reversal and
 * destination change are refused once any of those lots has been touched.
 */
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

/// <summary>
/// The purchase package: lines and expenses come in while it is a draft,
/// until <see cref="ConfirmAsync"/> turns its lines into lots.
/// </summary>
public class PackageService(
    IPackageRepository packages,
    ILotRepository lots,
    ILotMovementRepository movements,
    ILotOriginRepository origins,
    ICurrencyRepository currencies,
    IExchangeRateRepository exchangeRates,
    ILocationRepository? locations = null)
    : IPackageService
{
    /// <summary>
    /// Saves the package as given, with no status check and no recalculation, so any totals it
    /// already carries are stored unchanged.
    /// </summary>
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
            throw new InvalidOperationException("Cannot add items to a confirmed package.");

        package.Items.Add(item);
        // Recalculating before saving keeps every line's assigned expense cost, final unit cost
        // and the totals in step with the new line, because adding value to one line shifts the
        // other lines' expense shares.
        await RecalculateTotalsAsync(package, ct);
        await packages.SaveAsync(package, ct);
    }

    public async Task RemoveItemAsync(Guid packageId, Guid itemId, CancellationToken ct = default)
    {
        var package = await packages.GetByIdAsync(packageId, ct)
            ?? throw new InvalidOperationException($"Package {packageId} not found.");

        if (package.Status != PackageStatus.Draft)
            throw new InvalidOperationException("Cannot remove items from a confirmed package.");

        var item = package.Items.FirstOrDefault(i => i.Id == itemId);
        // An unknown item id is ignored: nothing is recalculated or saved.
        if (item is null)
            return;

        package.Items.Remove(item);
        await RecalculateTotalsAsync(package, ct);
        await packages.SaveAsync(package, ct);
    }

    public async Task AddExpenseAsync(Guid packageId, PackageExpense expense, CancellationToken ct = default)
    {
        var package = await packages.GetByIdAsync(packageId, ct)
            ?? throw new InvalidOperationException($"Package {packageId} not found.");

        if (package.Status != PackageStatus.Draft)
            throw new InvalidOperationException("Cannot add expenses to a confirmed package.");

        package.Expenses.Add(expense);
        // A new expense changes only the prorated costs on the lines, not the totals, which count
        // line values alone.
        await RecalculateTotalsAsync(package, ct);
        await packages.SaveAsync(package, ct);
    }

    public async Task RemoveExpenseAsync(Guid packageId, Guid expenseId, CancellationToken ct = default)
    {
        var package = await packages.GetByIdAsync(packageId, ct)
            ?? throw new InvalidOperationException($"Package {packageId} not found.");

        if (package.Status != PackageStatus.Draft)
            throw new InvalidOperationException("Cannot remove expenses from a confirmed package.");

        var expense = package.Expenses.FirstOrDefault(e => e.Id == expenseId);
        if (expense is null)
            return;

        package.Expenses.Remove(expense);
        await RecalculateTotalsAsync(package, ct);
        await packages.SaveAsync(package, ct);
    }

    /// <summary>
    /// A new purchase from an old one — its lines, its expenses and its
    /// currencies — named by the person. The rates are resolved here, when
    /// the copy comes to be: the organization's current rate to its base
    /// currency, else the rate the source purchase already applied.
    /// </summary>
    public async Task<Package> DuplicateAsync(Guid packageId, string name, CancellationToken ct = default)
    {
        // A blank or whitespace-only name is refused before the source is even loaded, and the
        // stored name is trimmed.
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("A purchase needs a name.", nameof(name));

        var source = await packages.GetByIdAsync(packageId, ct)
            ?? throw new InvalidOperationException($"Package {packageId} not found.");

        // The copy is always a new draft dated today by the local clock, whatever the source's
        // status. Its lines and expenses below take copy.Id as their PackageId.
        var copy = new Package
        {
            OrganizationId = source.OrganizationId,
            Name = name.Trim(),
            Description = source.Description,
            Status = PackageStatus.Draft,
            PurchaseDate = DateOnly.FromDateTime(DateTime.Now),
            LocationId = source.LocationId,
        };

        // Read once for the source's organization, which the copy also belongs to.
        var baseCurrency = await currencies.GetBaseAsync(source.OrganizationId, ct);

        // One rate per currency: the organization's current rate to its base,
        // else the one the source already applies. `baseCurrency` may be null
        // when the organization has no base — then only the source's rates count.
        Dictionary<Guid, decimal> rates = new();
        // The currencies of lines and expenses are merged and de-duplicated, so each one is
        // resolved once and the same rate lands on every line and expense priced in it.
        foreach (var currencyId in source.Items.Select(i => i.PurchaseCurrencyId)
            .Concat(source.Expenses.Select(e => e.CurrencyId)).Distinct())
        {
            decimal? rate;
            if (baseCurrency is not null && currencyId == baseCurrency.Id)
            {
                // Own base: 1, and so is every amount in it — no row is needed.
                rate = 1m;
            }
            else
            {
                // "How many <base> to one <currency>", asked of the organization.
                var current = baseCurrency is null
                    ? null
                    : (await exchangeRates.GetCurrentAsync(
                        source.OrganizationId, currencyId, baseCurrency.Id, ct))?.Rate;
                // A missing current rate compares as not greater than zero, so it falls back to
                // RateOf. For example, a source with lines at 0.9 gets 0.95 when the
                // organization's current rate is 0.95, and keeps 0.9 when no current row exists.
                rate = current > 0 ? current : RateOf(source, currencyId);
            }
            // A currency with no positive rate from either place stays out of the map, and each
            // copied line or expense then keeps its own applied rate.
            if (rate is { } r && r > 0) rates[currencyId] = r;
        }

        foreach (var item in source.Items)
        {
            // Each copied line gets a fresh Id, so origin rows of the source's lots never point at
            // the copy's lines.
            var copyItem = new PackageItem
            {
                Id = Guid.NewGuid(),
                PackageId = copy.Id,
                ProductId = item.ProductId,
                Quantity = item.Quantity,
                PurchaseCost = item.PurchaseCost,
                FormatId = item.FormatId,
                FormatName = item.FormatName,
                UnitsPerFormat = item.UnitsPerFormat,
                PurchaseCurrencyId = item.PurchaseCurrencyId,
                SupplierId = item.SupplierId,
                LocationId = item.LocationId,
                AppliedRate = rates.GetValueOrDefault(item.PurchaseCurrencyId, item.AppliedRate),
            };
            copy.Items.Add(copyItem);
        }

        foreach (var expense in source.Expenses)
        {
            copy.Expenses.Add(new PackageExpense
            {
                PackageId = copy.Id,
                ConceptId = expense.ConceptId,
                Amount = expense.Amount,
                CurrencyId = expense.CurrencyId,
                AppliedRate = rates.GetValueOrDefault(expense.CurrencyId, expense.AppliedRate),
            });
        }

        // Totals and prorated costs are computed afresh from the resolved rates rather than copied
        // from the source.
        await RecalculateTotalsAsync(copy, ct);
        await packages.SaveAsync(copy, ct);
        return copy;
    }

    /// <summary>
    /// Unlike the edits above, this runs on a package of any status, then recomputes and saves it.
    /// </summary>
    public async Task RecalculateTotalsAsync(Guid packageId, CancellationToken ct = default)
    {
        var package = await packages.GetByIdAsync(packageId, ct)
            ?? throw new InvalidOperationException($"Package {packageId} not found.");
        await RecalculateTotalsAsync(package, ct);
        await packages.SaveAsync(package, ct);
    }

    /// <summary>
    /// There is no status check here, so a confirmed or reverted package's date can also change.
    /// </summary>
    public async Task SetPurchaseDateAsync(Guid packageId, DateOnly purchaseDate, CancellationToken ct = default)
    {
        var package = await packages.GetByIdAsync(packageId, ct)
            ?? throw new InvalidOperationException($"Package {packageId} not found.");
        package.PurchaseDate = purchaseDate;
        package.UpdatedAt = DateTime.UtcNow;
        await packages.SaveAsync(package, ct);
    }

    /// <summary>
    /// The name is required and trimmed; a blank description is stored as null rather than as
    /// whitespace.
    /// </summary>
    public async Task SetDetailsAsync(Guid packageId, string name, string? description, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("A purchase needs a name.", nameof(name));

        var package = await packages.GetByIdAsync(packageId, ct)
            ?? throw new InvalidOperationException($"Package {packageId} not found.");
        package.Name = name.Trim();
        package.Description = string.IsNullOrWhiteSpace(description) ? null : description.Trim();
        package.UpdatedAt = DateTime.UtcNow;
        await packages.SaveAsync(package, ct);
    }

    /// <summary>
    /// A currency's rate, for the whole purchase: every line and every cost
    /// priced in it carry the same one.
    /// </summary>
    public async Task SetRateAsync(Guid packageId, Guid currencyId, decimal rateToBase, CancellationToken ct = default)
    {
        // A zero or negative rate is refused, because the unit-cost math divides by the rate and
        // treats non-positive rates as missing.
        if (rateToBase <= 0)
            throw new ArgumentOutOfRangeException(nameof(rateToBase), rateToBase,
                "An exchange rate must be greater than zero.");

        var package = await packages.GetByIdAsync(packageId, ct)
            ?? throw new InvalidOperationException($"Package {packageId} not found.");

        if (package.Status != PackageStatus.Draft)
            throw new InvalidOperationException("Cannot change the exchange rate of a confirmed package.");

        // Lines and expenses in other currencies keep their rates; only the given currency is
        // overwritten, on both lines and expenses.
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

        // Changing one currency's rate shifts every line's share of the expenses, because shares
        // are weighed by value in the base currency, so the costs of all lines are recomputed.
        await RecalculateTotalsAsync(package, ct);
        await packages.SaveAsync(package, ct);
    }

    /// <summary>The rate a <paramref name="package"/> already applies to a currency, if it has one.</summary>
    public static decimal? RateOf(Package package, Guid currencyId)
    {
        // First, the most recent LINE in that currency with a rate.
        var fromLine = package.Items
            .Where(i => i.PurchaseCurrencyId == currencyId && i.AppliedRate > 0)
            .OrderByDescending(i => i.CreatedAt)
            .FirstOrDefault();
        // Lines win over expenses even when an expense in that currency is more recent. A rate of
        // zero or less is never returned, and null means neither has one.
        if (fromLine is not null)
            return fromLine.AppliedRate;

        // No line carries it — the most recent expense in that currency.
        return package.Expenses
            .Where(e => e.CurrencyId == currencyId && e.AppliedRate > 0)
            .OrderByDescending(e => e.CreatedAt)
            .FirstOrDefault()?.AppliedRate;
    }

    private async Task RecalculateTotalsAsync(Package package, CancellationToken ct)
    {
        // Prorating must come first, because CalculateFinalUnitCost reads the AssignedExpenseCost
        // that it sets.
        ProrateExpenses(package);

        var total = new MultiCurrencyTotal();
        foreach (var item in package.Items)
        {
            // Totals count only line values, in each line's purchase currency and without
            // conversion; expenses never enter them.
            total.Add(item.PurchaseCurrencyId, item.PurchaseCost * item.Quantity);
            item.FinalUnitCost = CalculateFinalUnitCost(item);
        }

        // The change flag returned by SyncTotals is not used here, and the caller saves the
        // package either way.
        SyncTotals(package, total.GetAll());
    }

    /// <summary>
    /// Brings a package's cached totals to the <paramref name="wanted"/> ones,
    /// one row per currency: a row whose currency is no longer wanted is
    /// removed, a row with a different amount is updated, and a missing
    /// currency gets a new row.
    /// <para>
    /// Returns whether anything changed.
    /// </para>
    /// </summary>
    public static bool SyncTotals(Package package,
        IEnumerable<KeyValuePair<Guid, decimal>> wanted)
    {
        // ToDictionary throws on a repeated currency key, so the wanted totals must list each
        // currency once.
        var wantedByCurrency = wanted.ToDictionary(w => w.Key, w => w.Value);

        var changed = false;
        // Looping over a snapshot lets rows be removed from package.Totals inside the loop without
        // breaking the enumeration.
        foreach (var total in package.Totals.ToList())
            if (!wantedByCurrency.TryGetValue(total.CurrencyId, out var wantedTotal))
            {
                package.Totals.Remove(total);
                changed = true;
            }
            else if (total.Total != wantedTotal)
            {
                // Amounts are compared exactly as decimals, so a row whose total is unchanged
                // keeps its UpdatedAt.
                total.Total = wantedTotal;
                total.UpdatedAt = DateTime.UtcNow;
                changed = true;
            }

        // Runs after the removals and updates, so only a currency with no row at all gets a new
        // one.
        foreach (var (currencyId, wantedTotal) in wantedByCurrency)
            if (!package.Totals.Any(t => t.CurrencyId == currencyId))
            {
                package.Totals.Add(new PackageTotal
                {
                    PackageId = package.Id,
                    CurrencyId = currencyId,
                    Total = wantedTotal,
                });
                changed = true;
            }

        return changed;
    }

    /// <summary>
    /// What a package's lines say its totals are, one per currency: the
    /// purchase cost times the quantity of every line, summed by currency.
    /// </summary>
    public static IEnumerable<KeyValuePair<Guid, decimal>> TotalsOf(Package package)
    {
        var total = new MultiCurrencyTotal();
        foreach (var item in package.Items)
            total.Add(item.PurchaseCurrencyId, item.PurchaseCost * item.Quantity);

        // Sums the lines the same way as the recalculation, but without prorating or touching the
        // lines. GetAll runs now; the Select runs when the result is enumerated.
        return total.GetAll().Select(t => KeyValuePair.Create(t.Key, t.Value));
    }

    /// <summary>
    /// Charges every expense to the lines — by the VALUE in the lines (each
    /// at its own rate), else by the STOCK they put in hand, else an equal
    /// share per line — as a cost per base unit.
    /// </summary>
    private static void ProrateExpenses(Package package)
    {
        // The sum is in the base currency, with each amount converted by its own applied rate.
        var expensesTotal = package.Expenses.Sum(e => e.Amount * e.AppliedRate);

        // With expenses worth nothing in total, or no lines, every line's assigned cost is cleared
        // to null rather than left over from an earlier run.
        if (expensesTotal == 0 || package.Items.Count == 0)
        {
            foreach (var item in package.Items)
                item.AssignedExpenseCost = null;
            return;
        }

        var totalValue = package.Items.Sum(i => i.PurchaseCost * i.AppliedRate * i.Quantity);
        var totalStock = package.Items.Sum(i => i.BaseQuantity);

        foreach (var item in package.Items)
        {
            // For example, take 100 base of expenses and two lines worth 300 and 100 in base,
            // holding 10 and 4 base units. The first line's share is 0.75, a cost of 75 / 10 = 7.5
            // per unit; the second's share is 0.25, giving 25 / 4 = 6.25. Stock weights apply only
            // when the lines are worth zero in total, and the equal split only when they hold no
            // stock either.
            var share = totalValue > 0
                ? item.PurchaseCost * item.AppliedRate * item.Quantity / totalValue
                : totalStock > 0
                    ? item.BaseQuantity / totalStock
                    : 1m / package.Items.Count;
            // The result is per base unit and still in the base currency, rounded to four places;
            // a line with no base quantity gets 0.
            item.AssignedExpenseCost = item.BaseQuantity > 0
                ? Math.Round(expensesTotal * share / item.BaseQuantity, 4)
                : 0m;
        }
    }

    public async Task<Package> ConfirmAsync(Guid packageId, Guid userId, CancellationToken ct = default)
    {
        var package = await packages.GetByIdAsync(packageId, ct)
            ?? throw new InvalidOperationException($"Package {packageId} not found.");

        if (package.Status != PackageStatus.Draft)
            throw new InvalidOperationException("Package is already confirmed.");

        // Each line becomes its own lot, saved together with its entry movement and origin row
        // before the next line is handled.
        foreach (var item in package.Items)
        {
            // The lot code is the "LOT-" prefix followed by the first eight characters of a new
            // Guid's text, upper-cased. A line whose FinalUnitCost was never computed gets it
            // computed here from its current fields.
            var lot = new Lot
            {
                OrganizationId = package.OrganizationId,
                ProductId = item.ProductId,
                Code = "LOT-" + Guid.NewGuid().ToString()[..8].ToUpperInvariant(),
                FinalUnitCost = item.FinalUnitCost ?? CalculateFinalUnitCost(item),
                CostCurrencyId = item.PurchaseCurrencyId,
                AppliedRate = item.AppliedRate,
                ManufacturedOn = item.ManufacturedOn,
                ExpiresOn = item.ExpiresOn,
            };
            await lots.SaveAsync(lot, ct);

            // The stock enters at the line's location, else the package's, else Guid.Empty.
            // Quantity and resulting stock are both the line's base quantity, since the lot is
            // new.
            await movements.AddAsync(new LotMovement
            {
                LotId = lot.Id,
                LocationId = item.LocationId ?? package.LocationId ?? Guid.Empty,
                Type = LotMovementType.Entry,
                Quantity = item.BaseQuantity,
                ResultingStock = item.BaseQuantity,
                UserId = userId,
            }, ct);

            // This row is the only link from a lot back to its line; RevertAsync and the
            // destination methods find the lots through it.
            await origins.AddAsync(new LotOrigin
            {
                OrganizationId = package.OrganizationId,
                LotId = lot.Id,
                PackageItemId = item.Id,
            }, ct);
        }

        package.Status = PackageStatus.Confirmed;
        package.ConfirmedAt = DateTime.UtcNow;
        // The package turns Confirmed only after every line's lot, movement and origin row has
        // been written; ConfirmedAt is taken in UTC.
        await packages.SaveAsync(package, ct);
        return package;
    }

    /// <summary>
    /// Reverses a confirmed purchase: one compensating movement per lot and
    /// location where its stock <i>currently</i> is — moved stock included —
    /// and the package marked as reverted. Refuses once <b>any</b> lot has
    /// other stock movements.
    /// </summary>
    public async Task<IReadOnlyList<LotMovement>> RevertAsync(
        Guid packageId, Guid userId, string? note = null,
        CancellationToken ct = default)
    {
        var package = await packages.GetByIdAsync(packageId, ct)
            ?? throw new InvalidOperationException($"Package {packageId} not found.");

        if (package.Status != PackageStatus.Confirmed)
            throw new InvalidOperationException("Only a confirmed package can be reverted.");

        // Every lot is checked before any reversal is written, so a refusal on a later lot leaves
        // no earlier lot reversed.
        var toReverse = new List<(Guid LotId, Guid LocationId, decimal Quantity)>();
        foreach (var item in package.Items)
        {
            // A line may have several origin rows; each lot found is checked and collected in
            // turn.
            foreach (var origin in await origins.GetByPackageItemAsync(item.Id, ct))
            {
                var history = await movements.GetByLotAsync(origin.LotId, ct);
                if (!PurchaseLotRules.IsUntouched(history, package.Id))
                    throw new InvalidOperationException(
                        "Cannot revert: one or more lots from this purchase already have other stock movements.");

                // The net stock of the lot at each location is what gets reversed.
                foreach (var (locationId, quantity) in
                    PurchaseLotRules.StockByLocation(history, package.OrganizationId))
                    toReverse.Add((origin.LotId, locationId, quantity));
            }
        }

        var reversals = new List<LotMovement>();
        foreach (var (lotId, locationId, quantity) in toReverse)
        {
            // Each reversal takes out the lot's whole net stock at that location, so the resulting
            // stock there is 0. A lot spread over two locations gets two reversals.
            var reversal = new LotMovement
            {
                LotId = lotId,
                LocationId = locationId,
                Type = LotMovementType.Correction,
                Quantity = -quantity,
                ResultingStock = 0,
                UserId = userId,
                Note = note,
            };
            await movements.AddAsync(reversal, ct);
            reversals.Add(reversal);
        }

        package.Status = PackageStatus.Reverted;
        // Only the status changes and ConfirmedAt stays as it was; the written reversals are
        // returned.
        await packages.SaveAsync(package, ct);
        return reversals;
    }
    /// <inheritdoc />
    public async Task<DestinationChangeCheck> CheckDestinationChangeAsync(
        Guid packageId, CancellationToken ct = default)
    {
        var package = await packages.GetByIdAsync(packageId, ct)
            ?? throw new InvalidOperationException($"Package {packageId} not found.");
        // Uses the same private check that SetDestinationAsync runs again on the package it is
        // about to change.
        return await CheckDestinationChangeAsync(package, ct);
    }

    private async Task<DestinationChangeCheck> CheckDestinationChangeAsync(
        Package package, CancellationToken ct)
    {
        // Drafts have no stock: the destination is only what confirming will use.
        if (package.Status == PackageStatus.Draft)
            return DestinationChangeCheck.Yes;

        // A reverted package is blocked before any lot is read.
        if (package.Status == PackageStatus.Reverted)
            return new DestinationChangeCheck(false, DestinationChangeBlock.Reverted);

        // The first touched lot ends the search. Any status other than Draft and Reverted goes
        // through this lot check.
        foreach (var item in package.Items)
            foreach (var origin in await origins.GetByPackageItemAsync(item.Id, ct))
            {
                var history = await movements.GetByLotAsync(origin.LotId, ct);
                // Same rule as Revert: any other stock movement on any lot of
                // the purchase blocks the change.
                if (!PurchaseLotRules.IsUntouched(history, package.Id))
                    return new DestinationChangeCheck(false, DestinationChangeBlock.LotsTouched);
            }

        return DestinationChangeCheck.Yes;
    }

    /// <inheritdoc />
    public async Task SetDestinationAsync(
        Guid packageId, Guid? locationId, Guid userId, string? note = null,
        CancellationToken ct = default)
    {
        var package = await packages.GetByIdAsync(packageId, ct)
            ?? throw new InvalidOperationException($"Package {packageId} not found.");

        // Re-checked here: the state may have changed since the screen's check.
        var check = await CheckDestinationChangeAsync(package, ct);
        // The reason for the block travels with the exception.
        if (!check.Allowed)
            throw new DestinationChangeBlockedException(check.Reason);

        // A target location must exist, belong to the organization and be
        // active. Only validated when targeting (not clearing) and the
        // location repository is there.
        if (locationId.HasValue && locations is not null)
        {
            var target = await locations.GetByIdAsync(locationId.Value, ct);
            // A location from another organization is refused with the same message as one that
            // does not exist.
            if (target is null || target.OrganizationId != package.OrganizationId
                || !target.Active)
                throw new InvalidOperationException("Unknown or inactive location.");
        }

        // No location means the organization's default one.
        if (package.Status == PackageStatus.Confirmed)
        {
            // A null target sends the stock to DefaultLocation.IdFor the organization, while the
            // package itself stores null below. Draft packages skip this block and change only the
            // stored destination.
            var target = locationId ?? DefaultLocation.IdFor(package.OrganizationId);
            var moves = new List<LotMovement>();
            foreach (var item in package.Items)
                foreach (var origin in await origins.GetByPackageItemAsync(item.Id, ct))
                {
                    var here = PurchaseLotRules.StockByLocation(
                        await movements.GetByLotAsync(origin.LotId, ct), package.OrganizationId);
                    // The moved amount starts at the stock already at the target and grows as each
                    // other location is emptied, so each inbound move records the target's running
                    // stock.
                    var moved = here.GetValueOrDefault(target);
                    foreach (var (from, quantity) in here.Where(kv => kv.Key != target))
                    {
                        // For example, a lot with 6 at A, 4 at B and 2 at the target yields A −6
                        // then target +6 (resulting 8), then B −4 and target +4 (resulting 12).
                        moves.Add(DestinationMove(origin.LotId, from, -quantity, 0, package, userId, note));
                        moved += quantity;
                        moves.Add(DestinationMove(origin.LotId, target, quantity, moved, package, userId, note));
                    }
                }
            // Movements for every lot are gathered first and written only afterwards, so a failing
            // read adds none of them.
            foreach (var move in moves)
                await movements.AddAsync(move, ct);
        }

        package.LocationId = locationId;
        package.UpdatedAt = DateTime.UtcNow;
        // The lines prefill from the package — their own overrides would
        // contradict it.
        foreach (var item in package.Items.Where(PackageItem.LocationDiffers))
        {
            // The line's location is cleared rather than set to the new one, so at confirmation
            // these lines fall back to the package's LocationId.
            item.LocationId = null;
            item.UpdatedAt = DateTime.UtcNow;
        }
        // One save stores the package and its lines, after the movements have already been
        // written.
        await packages.SaveAsync(package, ct);
    }

    /// <summary>
    /// Every destination move carries the package as its reference, with ReferenceType "Package";
    /// the purchase entry and the reversals set no reference.
    /// </summary>
    private static LotMovement DestinationMove(
        Guid lotId, Guid locationId, decimal quantity, decimal resulting, Package package,
        Guid userId, string? note) => new()
    {
        LotId = lotId,
        LocationId = locationId,
        Type = LotMovementType.Transfer,
        Quantity = quantity,
        ResultingStock = resulting,
        ReferenceId = package.Id,
        ReferenceType = "Package",
        Note = note,
        UserId = userId,
    };

    private static decimal CalculateFinalUnitCost(PackageItem item)
    {
        // The assigned cost is a base-currency amount per base unit. Dividing it by the rate, in
        // base per one purchase-currency unit, converts it into the line's purchase currency. For
        // example, 7.5 base at a rate of 0.5 becomes 15, and with a UnitPurchaseCost of 20 the
        // final unit cost is 35. Without a positive rate the expense part is left out.
        var expensePerBaseUnit = item.AppliedRate > 0
            ? (item.AssignedExpenseCost ?? 0) / item.AppliedRate
            : 0;
        return Math.Round(item.UnitPurchaseCost + expensePerBaseUnit, 4);
    }
}
