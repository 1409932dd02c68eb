/*
 * Lists stock lots still on hand for an organization, one row per lot, with on-hand figures worked
 * out from lot movements rather than stored on the lot. BuildAsync loads products, lots and every
 * movement of those lots, sums signed movement quantities scoped to the optional location, and
 * drops lots, or whole products, whose sum is not positive. It then applies the product, category,
 * date-window and expiry filters, computes an expiry state per lot and, when asked, collapses rows
 * per product through Group. Sort orders the final rows. ProductChoicesAsync uses the same
 * movement sums, over all locations, to list products worth picking.
 */
using System.Globalization;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Inventory;
using Valdarex.Inventory.Abstractions;
using Valdarex.Inventory.Entities;
using Valdarex.Inventory.Enums;
using Valdarex.Ui.Core.Formatting;

namespace Valdarex.Ui.Core.Views.Reports;

/// <summary>
/// The <b>Product Control</b> listing — a reusable, UI-agnostic query that answers
/// <i>which lots are still around, where, and when do they expire?</i>. It is the only
/// report that lists <b>lots</b> rather than products: every row is one lot, and the same
/// product appears once per lot, so when several lots are stocked (a batch and a fresh
/// delivery side by side) each one is its own row with its own date. FIFO, the first lot
/// in being the first out, is exactly what this report needs to point at.
/// <para/>
/// Lots carry no current quantity — that lives on location movements (the ledger)
/// — so the on-hand figure is folded the same way stock is taken: signed movements scoped
/// to the selected location/warehouse, summed per lot. Fully consumed and fully removed
/// lots drop off the listing. The query takes the scope as parameters and owns no UI state.
/// </summary>
public class ProductControlReport
{
    private readonly IProductRepository _products;
    private readonly ILotRepository _lots;
    private readonly ILotMovementRepository _movements;

    public ProductControlReport(IProductRepository productRepo,
        ILotRepository lotRepo, ILotMovementRepository movementRepo)
    {
        _products = productRepo;
        _lots = lotRepo;
        _movements = movementRepo;
    }

    /// <summary>
    /// Orders <paramref name="rows"/> for the listing, nulls always last whatever the
    /// direction. Pure and static so the ordering is testable without an organization. An
    /// unknown or empty <paramref name="sortBy"/> falls back to expiry date.
    /// </summary>
    public static IReadOnlyList<ProductControlRow> Sort(
        IEnumerable<ProductControlRow> rows, string? sortBy, bool descending, CultureInfo culture)
    {
        // Case-insensitive and culture-aware, the way the screen displays text.
        var text = StringComparer.Create(culture, ignoreCase: true);

        // Rows with no date for the key sort after dated ones in both directions, because false
        // orders before true. Ties fall back to description, then code.
        IEnumerable<ProductControlRow> Dated(Func<ProductControlRow, DateOnly?> key) =>
            (descending
                ? rows.OrderBy(r => key(r) is null).ThenByDescending(r => key(r))
                : rows.OrderBy(r => key(r) is null).ThenBy(r => key(r)))
            .ThenBy(r => r.Description, text)
            .ThenBy(r => r.Code, text);

        // Any value not listed here, including null or empty, sorts by expiry date.
        return sortBy switch
        {
            "entry" => new List<ProductControlRow>(Dated(r => r.EntryDate)),
            "manufactured" => new List<ProductControlRow>(Dated(r => r.ManufacturedOn)),
            "code" => new List<ProductControlRow>(
                (descending ? rows.OrderByDescending(r => r.Code, text) : rows.OrderBy(r => r.Code, text))
                .ThenBy(r => r.Description, text)),
            "description" => new List<ProductControlRow>(
                (descending ? rows.OrderByDescending(r => r.Description, text) : rows.OrderBy(r => r.Description, text))
                .ThenBy(r => r.Code, text)),
            _ => new List<ProductControlRow>(Dated(r => r.ExpiresOn)),
        };
    }

    /// <summary>
    /// Builds the listing: one <see cref="ProductControlRow"/> per lot, scoped and
    /// expiry-filtered, optionally category-filtered and rolled up per product.
    /// A lot with nothing on hand is omitted.
    /// <para/>
    /// <paramref name="dateFrom"/> / <paramref name="dateTo"/> bound the chosen
    /// <paramref name="dateKind"/> date inclusively (the screen keeps <c>From ≤ To</c>);
    /// both unset leaves every date in. A lot with no date for the chosen kind fails a
    /// bound and is dropped.
    /// </summary>
    public async Task<IReadOnlyList<ProductControlRow>> BuildAsync(
        Guid organizationId,
        Guid? locationId,
        Guid? categoryId,
        Guid? productId,
        ProductControlExpiryFilter expiry,
        int days,
        DateOnly today,
        CultureInfo culture,
        string sortBy = "expires",
        bool descending = false,
        int soonDays = 7,
        bool groupByProduct = false,
        string? lotCountFormat = null,
        ProductControlDateKind dateKind = ProductControlDateKind.Entry,
        DateOnly? dateFrom = null,
        DateOnly? dateTo = null,
        CancellationToken ct = default)
    {
        // Keyed by product id so each lot can find its product. A lot whose product is missing
        // here is skipped below.
        var products = (await _products.GetAllAsync(organizationId, true, ct))
            .ToDictionary(p => p.Id);

        var lots = await _lots.GetAllAsync(organizationId, ct);
        var allMovements = await _movements.GetByLotsAsync(organizationId,
            lots.Select(l => l.Id).ToList(), ct);
        // Lots with no movements have no entry here, so every lookup falls back to an empty list.
        var movements = allMovements.GroupBy(m => m.LotId)
            .ToDictionary(g => g.Key, g => g.ToList());

        // Besides the row, each candidate keeps what Group needs: the product id, the lot's
        // creation time and its location-scoped on-hand sum.
        var candidates = new List<(ProductControlRow Row, Guid ProductId, DateTime CreatedAt, decimal Net)>();
        // For each product, the signed movement sum over all of its lots, limited to the selected
        // location when one is given. A product whose total is zero or negative has no lot listed,
        // even if one of its lots is positive.
        var net = lots.GroupBy(l => l.ProductId).ToDictionary(g => g.Key,
            g => g.Sum(l => (movements.GetValueOrDefault(l.Id) ?? new List<LotMovement>())
                .Where(m => !locationId.HasValue || m.LocationId == locationId.Value)
                .Sum(m => m.Quantity)));
        foreach (var lot in lots)
        {
            if (!products.TryGetValue(lot.ProductId, out var product)
                || !product.TracksStock
                || productId.HasValue && product.Id != productId.Value
                || categoryId.HasValue && product.CategoryId != categoryId.Value)
                continue;

            var lotMovements = movements.GetValueOrDefault(lot.Id)
                ?? new List<LotMovement>();
            var atLocation = locationId.HasValue
                ? lotMovements.Where(m => m.LocationId == locationId.Value).ToList()
                : lotMovements;
            // The lot is dropped when its own scoped sum is zero or negative. For example, an
            // entry of 10 and a withdrawal of 10 at this location give 0.
            if (atLocation.Sum(m => m.Quantity) <= 0 || net.GetValueOrDefault(lot.ProductId, 0) <= 0)
                continue;

            // Falls back to the earliest Entry-type movement, converted with ToLocal, when the lot
            // has no entry date. With neither, the entry date stays null.
            DateOnly? entryDate = lot.EnteredOn ?? (lotMovements
                .Where(m => m.Type == LotMovementType.Entry)
                .Select(m => (DateTime?)m.CreatedAt)
                .Min() is { } firstIn
                ? DateOnly.FromDateTime(firstIn.ToLocal())
                : (DateOnly?)null);

            // The inclusive window over whichever date the control column shows. A lot
            // with no date for that kind is outside the window.
            if (dateFrom.HasValue || dateTo.HasValue)
            {
                // Any kind other than Manufactured or Expires uses the entry date, including the
                // fallback above.
                var kind = dateKind switch
                {
                    ProductControlDateKind.Manufactured => lot.ManufacturedOn,
                    ProductControlDateKind.Expires => lot.ExpiresOn,
                    _ => entryDate,
                };
                if (kind is not { } at
                    || dateFrom.HasValue && at < dateFrom.Value
                    || dateTo.HasValue && at > dateTo.Value)
                    continue;
            }

            // Example with soonDays = 7: a result of −1 is Expired, 0 to 7 is ExpiringSoon, and 8
            // or more is Ok. A null result, meaning no expiry date, is Ok.
            var daysUntilExpiry = LotDateRules.DaysToExpiry(lot.ExpiresOn, today);
            var state = daysUntilExpiry switch
            {
                { } d when d < 0 => ExpiryState.Expired,
                { } d when d <= soonDays => ExpiryState.Soon,
                _ => ExpiryState.None,
            };
            if (expiry == ProductControlExpiryFilter.Expired && state != ExpiryState.Expired)
                continue;
            // Only an upper bound is checked, so lots already past expiry pass this filter. For
            // example, with days = 30, a result of −5 is kept, while a lot with no expiry date is
            // dropped.
            if (expiry == ProductControlExpiryFilter.WithinDays
                && (daysUntilExpiry is not { } within || within > days))
                continue;

            // The row quantity is the scoped on-hand sum, the same figure that travels as the
            // candidate's Net.
            var quantity = atLocation.Sum(m => m.Quantity);
            // Every row starts as a single lot. LotCount and the product fields let Group and the
            // screen relate rows back to their product.
            candidates.Add((new ProductControlRow(
                lot.Id,
                product.Barcode ?? string.Empty,
                product.Name,
                product.UnitOfMeasure?.Name ?? string.Empty,
                entryDate,
                lot.ManufacturedOn,
                lot.ExpiresOn,
                quantity,
                CatalogTextFormat.Quantity(quantity, culture),
                state,
                Show(entryDate, culture),
                Show(lot.ManufacturedOn, culture),
                Show(lot.ExpiresOn, culture),
                LotCount: 1,
                ProductId: product.Id,
                ProductName: product.Name), product.Id, lot.CreatedAt, quantity));
        }

        // Sorting runs after grouping, so a grouped row sorts by the dates of the lot it shows.
        return Sort(
            groupByProduct
                ? Group(candidates, net, lotCountFormat, culture)
                : candidates.Select(c => c.Row).ToList(),
            sortBy, descending, culture);
    }

    /// <summary>
    /// Collapses the per-lot rows into one per product: one lot shows as is — quantity
    /// recomputed over the now inclusive movement set — and several keep surfacing the
    /// nearest-dated but carry the product's ROLLED TOTAL relabelled "{product} ({n} lots)",
    /// the count also in <see cref="ProductControlRow.LotCount"/> for the badge.
    /// </summary>
    private static List<ProductControlRow> Group(
        List<(ProductControlRow Row, Guid ProductId, DateTime CreatedAt, decimal Net)> candidates,
        Dictionary<Guid, decimal> net, string? lotCountFormat, CultureInfo culture)
    {
        // Rows come out in order of the first occurrence of each product among the candidates.
        // Sort reorders them afterwards.
        var result = new List<ProductControlRow>();
        foreach (var group in candidates.GroupBy(c => c.ProductId))
        {
            var lots = group.ToList();

            // Concurrent withdrawals can strand a lot below zero — too late to be the
            // nearest-dated, and it would read as stock nobody can act on.
            var byLot = lots.ToDictionary(m => m.Row.LotId);
            // Lots are ordered by LotAllocation.FifoOrder, which is given each lot's id, creation
            // time and scoped on-hand sum.
            var fifo = LotAllocation.FifoOrder(lots.Select(m =>
                new LotStock(m.Row.LotId, m.CreatedAt, m.Net))).ToList();
            // The row shown is the first lot in that order with positive stock. If there is none,
            // it is the first lot in the order.
            var strip = fifo.FirstOrDefault(l => l.Stock > 0) is var front && front.LotId != Guid.Empty
                ? front
                : fifo[0];

            var top = byLot[strip.LotId].Row;
            // The product's shown quantity is the sum of its candidates' scoped on-hand sums, not
            // their entry totals.
            var total = lots.Sum(m => m.Net);
            if (lots.Count == 1)
            {
                // With one lot, only the quantity is replaced when it differs. For example,
                // entries of 10 and a withdrawal of 4 show 6.
                result.Add(total == top.Quantity
                    ? top
                    : top with { Quantity = total, QuantityText = CatalogTextFormat.Quantity(total, culture) });
            }
            else
            {
                // The format is applied with the given culture and receives the lot count as {0}.
                // With the default format and 3 lots, "Milk" becomes "Milk (3 lots)".
                var description = $"{top.Description} ({string.Format(culture, lotCountFormat ?? "{0} lots", lots.Count)})";
                result.Add(top with { Description = description, Quantity = total,
                    LotCount = lots.Count, QuantityText = CatalogTextFormat.Quantity(total, culture) });
            }
        }
        return result;
    }

    /// <summary>
    /// The products that have at least one saleable lot: not fully consumed, with stock
    /// somewhere in the organization — the picker's contents, so it never offers a product
    /// that would only yield an empty report. Name-ordered and culture-aware.
    /// </summary>
    public async Task<IReadOnlyList<(Guid Id, string Name)>> ProductChoicesAsync(
        Guid organizationId, Guid? categoryId, CancellationToken ct = default)
    {
        // Unlike BuildAsync, these sums are not limited to a location. A product qualifies if the
        // total over all of its lots is positive.
        var lots = await _lots.GetAllAsync(organizationId, ct);
        var lotMovements = await _movements.GetByLotsAsync(organizationId,
            lots.Select(l => l.Id).ToList(), ct);
        // Summed per lot, so a lot with no movements reads as 0 through GetValueOrDefault.
        var byLot = lotMovements.GroupBy(m => m.LotId)
            .ToDictionary(g => g.Key, g => g.Sum(m => m.Quantity));
        var withLots = lots.GroupBy(l => l.ProductId)
            .Where(g => g.Sum(l => byLot.GetValueOrDefault(l.Id)) > 0)
            .Select(g => g.Key).ToHashSet();

        var products = await _products.GetAllAsync(organizationId, true, ct);
        // Sorted with the current culture, since this method takes no culture parameter.
        return products.Where(p => p.TracksStock && withLots.Contains(p.Id)
                && (!categoryId.HasValue || p.CategoryId == categoryId.Value))
            .OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(p => (p.Id, Name: p.Name)).ToList();
    }

    // The control-date label is the calendar day the lot carries (or that a timestamp this
    // report read — the first movement's — holds in the business's zone), so it formats as
    // one: the culture's short date "d" on either path.
    private static string Show(DateOnly? d, CultureInfo culture) => d?.ToString("d", culture) ?? string.Empty;
}
