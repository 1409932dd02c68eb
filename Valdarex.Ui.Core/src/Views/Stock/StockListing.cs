/*
 * Turns raw stock balances into the rows the stock screens list. Build folds the balance records
 * into a per-product, per-location map. It then drops products by stock-holding, search, category
 * and activity, and works out each kept row's quantity, total and per-place figures. It counts the
 * three stock bands over all kept rows before applying the band filter. Order then sorts the
 * survivors by the chosen column, breaking ties by product name, and nothing is kept between
 * calls.
 */
using Valdarex.Catalog.Entities;
using Valdarex.Inventory.Abstractions;

namespace Valdarex.Ui.Core.Views.Stock;

/// <summary>A selectable stock <b>place</b> — a warehouse, a branch, the virtual
/// chefs' location — as the stock screens name it. It is a projection, not the
/// taxonomy's <c>ProductPlace</c> record, so the shared view holds no reference
/// to the inventory store.</summary>
public sealed record StockListingPlace(Guid Id, string Name);

/// <summary>The fields the stock screens filter by. <see cref="Search"/> matches
/// the product name or barcode; either id narrows it to exact matches; a blank
/// <see cref="Search"/> keeps everything.</summary>
public sealed record StockListingFilter(
    string Search,
    Guid? CategoryId,
    Guid? PlaceId,
    StockState State
);

/// <summary>The chosen sort column and direction. <see cref="By"/> is one of
/// <c>name</c>, <c>code</c>, <c>category</c> or <c>quantity</c>, which the
/// constants below name.</summary>
public sealed record StockListingSort(string By, bool Descending);

/// <summary>One product's place in the listing: its <see cref="Quantity"/> is
/// the stock available at the filtered place, its <see cref="Total"/> the stock
/// held across every place.</summary>
public sealed record StockListingRow(
    Product Product,
    string CategoryName,
    decimal Quantity,
    decimal Total,
    IReadOnlyList<decimal> PerPlace
);

/// <summary>A listing page: the rows still to show, and a count of every row the
/// filter matched in each stock band. The counts ignore the stock-band filter,
/// so the summary reads the same whichever band is shown.</summary>
public sealed record StockListingResult(
    IReadOnlyList<StockListingRow> Rows,
    int InStock,
    int OutOfStock,
    int Negative
);

/// <summary>The stock listing's search-and-sort logic, apart from either
/// screen's window: building the rows, filtering them, and ordering them. It is
/// plain and framework-light, so it is unit-testable and both screens share it
/// unchanged.</summary>
public static class StockListing
{
    /// <summary>
    /// Order matches these keys by exact string comparison, so any other value, even one differing
    /// only in case, falls back to sorting by name.
    /// </summary>
    public const string SortName = "name";
    public const string SortCode = "code";
    public const string SortCategory = "category";
    public const string SortQuantity = "quantity";

    /// <summary>Builds the rows from the stock balances: each product's
    /// quantity and the total across <paramref name="places"/>, keyed by place
    /// <b>id</b> rather than position.</summary>
    public static StockListingResult Build(
        IReadOnlyList<Product> products,
        IReadOnlyList<ProductPlaceQuantity> sums,
        IReadOnlyList<StockListingPlace> places,
        IReadOnlyDictionary<Guid, string> categoryNames,
        Guid defaultLocationId,
        StockListingFilter filter,
        StockListingSort sort,
        StringComparer comparer
    )
    {
        // Balances are kept per location; a row with no location counts
        // against the default location.
        var byProduct = new Dictionary<Guid, Dictionary<Guid, decimal>>();
        // Several balance records for one product and location add together; for example, 5 and -2
        // at one warehouse give 3.
        foreach (var balance in sums)
        {
            var location =
                balance.LocationId == Guid.Empty ? defaultLocationId : balance.LocationId;
            if (!byProduct.TryGetValue(balance.ProductId, out var perLocation))
                byProduct[balance.ProductId] = perLocation = [];
            perLocation[location] =
                perLocation.GetValueOrDefault(location) + balance.Quantity;
        }

        // Computed once rather than per product; null means no search filter applies.
        var matchingParent = MatchingParents(products, filter.Search);
        var rows = new List<StockListingRow>();
        foreach (var product in products)
        {
            // Products that do not hold stock never get a row, even when balances exist for them.
            if (!product.HoldsStock)
                continue;
            // Only ids in the set pass, and a matching sub-product adds its pack parent's id
            // rather than its own, so the parent's row is what appears for it.
            if (matchingParent is not null && !matchingParent.Contains(product.Id))
                continue;
            if (filter.CategoryId is { } categoryId && product.CategoryId != categoryId)
                continue;

            // A product with no balances gets an empty map, so its total and quantity come out as
            // zero instead of failing.
            byProduct.TryGetValue(product.Id, out var perLocation);
            perLocation ??= [];
            var total = perLocation.Values.Sum();
            // With a place chosen, the quantity is that place's balance alone while the total
            // still sums every location. For example, 4 at the branch and 6 at the warehouse give
            // quantity 4 and total 10 when the branch is chosen. Rows with nothing at that place
            // are kept, not dropped.
            var quantity =
                filter.PlaceId is Guid placeId
                    ? perLocation.GetValueOrDefault(placeId)
                    : total;
            // An inactive product stays listed while its quantity is non-zero, negative included.
            if (!product.Active && quantity == 0)
                continue;

            // One figure per place, in the order of places, with zero where nothing is held;
            // locations absent from places still count in the total.
            var perPlace = places.Select(pl => perLocation.GetValueOrDefault(pl.Id)).ToList();
            // A missing category, or an id absent from the name map, gives an empty name, which
            // Text sorts last.
            var category =
                product.CategoryId is { } categoryKey
                && categoryNames.TryGetValue(categoryKey, out var name)
                    ? name
                    : string.Empty;
            rows.Add(new StockListingRow(product, category, quantity, total, perPlace));
        }

        // The band counts span every matched product, so the summary above the
        // list is the same whichever stock band is shown.
        var inStock = rows.Count(r => r.Quantity > 0);
        var outOfStock = rows.Count(r => r.Quantity == 0);
        var negative = rows.Count(r => r.Quantity < 0);

        // Any other state value shows every row.
        var shown = filter.State switch
        {
            StockState.InStock => rows.Where(r => r.Quantity > 0),
            StockState.OutOfStock => rows.Where(r => r.Quantity == 0),
            StockState.Negative => rows.Where(r => r.Quantity < 0),
            _ => rows.AsEnumerable(),
        };

        return new StockListingResult(Order(shown, sort, comparer), inStock, outOfStock, negative);
    }

    /// <summary>The products whose name or barcode matches the text (the product
    /// itself or, for a sub-product, its pack parent — the name the till shows),
    /// or <see langword="null"/> when the filter is blank.</summary>
    private static HashSet<Guid>? MatchingParents(IReadOnlyList<Product> products, string search)
    {
        // Surrounding spaces are trimmed, so a search of only spaces counts as blank.
        var text = search.Trim();
        if (text.Length == 0)
            return null;
        var parents = new HashSet<Guid>();
        // Matching uses current-culture case-insensitive comparison; a product with no barcode can
        // match on its name alone.
        foreach (
            var p in products.Where(p =>
                p.Name.Contains(text, StringComparison.CurrentCultureIgnoreCase)
                || (
                    p.Barcode?.Contains(text, StringComparison.CurrentCultureIgnoreCase) ?? false
                )
            )
        )
            parents.Add(p.PackOfProductId ?? p.Id);
        return parents;
    }

    private static List<StockListingRow> Order(
        IEnumerable<StockListingRow> rows,
        StockListingSort sort,
        StringComparer comparer
    )
    {
        var descending = sort.Descending;
        // Quantity compares numerically, so negative balances come first ascending and last
        // descending.
        IOrderedEnumerable<StockListingRow> primary = sort.By switch
        {
            SortCode => Text(rows, r => r.Product.Barcode ?? string.Empty, descending, comparer),
            SortCategory => Text(rows, r => r.CategoryName, descending, comparer),
            SortQuantity => descending
                ? rows.OrderByDescending(r => r.Quantity)
                : rows.OrderBy(r => r.Quantity),
            _ => descending
                ? rows.OrderByDescending(r => r.Product.Name, comparer)
                : rows.OrderBy(r => r.Product.Name, comparer),
        };
        // The name tie-break is always ascending whatever the direction, so rows with equal keys
        // keep a steady order.
        return primary.ThenBy(r => r.Product.Name, comparer).ToList();
    }

    /// <summary>A text key, ordered directionally and pushing blanks last in
    /// either direction, so a product with no category or code does not open
    /// on a hundred identical rows.</summary>
    private static IOrderedEnumerable<StockListingRow> Text(
        IEnumerable<StockListingRow> rows,
        Func<StockListingRow, string> key,
        bool descending,
        StringComparer comparer
    )
    {
        // Ordering by the boolean puts non-empty keys (false) before empty ones (true), and the
        // direction applies only to the second key, so blanks stay last either way.
        var banded = rows.OrderBy(r => key(r).Length == 0);
        return descending
            ? banded.ThenByDescending(key, comparer)
            : banded.ThenBy(key, comparer);
    }
}
