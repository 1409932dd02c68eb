using Valdarex.Catalog.Abstractions;
using Valdarex.Inventory;
using Valdarex.Inventory.Abstractions;
using Valdarex.Inventory.Entities;
using Valdarex.Inventory.Enums;
using Valdarex.Ui.Core.Formatting;

namespace Valdarex.Ui.Core.Views.Reports;

/// <summary>One bound row of the product-control report. Each date is kept both typed and as display text.</summary>
/// <param name="LotId">The lot, for navigation.</param>
/// <param name="Code">Product barcode (may be empty).</param>
/// <param name="Description">Product name.</param>
/// <param name="Unit">Unit of measure (may be empty).</param>
/// <param name="EntryDate">Local date of the lot's first entry movement, nullable.</param>
/// <param name="ManufacturedOn">Manufacture date, nullable.</param>
/// <param name="ExpiresOn">Expiry date, nullable.</param>
/// <param name="Quantity">Quantity of the counted movements.</param>
/// <param name="QuantityText">Culture-formatted quantity.</param>
/// <param name="State">Expiry state of <see cref="ExpiresOn"/>.</param>
/// <param name="EntryText">Culture short date, or empty.</param>
/// <param name="ManufacturedText">Culture short date, or empty.</param>
/// <param name="ExpiresText">Culture short date, or empty.</param>
public sealed record ProductControlRow(
    Guid LotId,
    string Code,
    string Description,
    string Unit,
    DateOnly? EntryDate,
    DateOnly? ManufacturedOn,
    DateOnly? ExpiresOn,
    decimal Quantity,
    string QuantityText,
    ExpiryState State,
    string EntryText,
    string ManufacturedText,
    string ExpiresText);

/// <summary>Per-lot product control built from local data.
/// <para><i>By entry date:</i> a lot is listed when it has entry movements whose local date falls in the range;
/// the quantity is the sum of those entries and the entry date is the earliest of them.</para>
/// <para><i>By expiry date:</i> a lot is listed when its movements sum to a positive quantity; the entry date is
/// its earliest entry movement.</para>
/// <para>Both modes apply the location, the search (name / barcode / category) and the expiry filter.</para></summary>
public class ProductControlReport
{
    private readonly IProductRepository products;
    private readonly ILotRepository lots;
    private readonly ILotMovementRepository movements;

    public ProductControlReport(IProductRepository productRepo, ILotRepository lotRepo,
        ILotMovementRepository movementRepo)
    {
        products = productRepo;
        lots = lotRepo;
        movements = movementRepo;
    }

    /// <summary>Returns the rows in the requested order.
    /// <para><i>entry</i>, <i>manufactured</i> and anything else (expiry date): dated rows in date order, undated
    /// after them, ties by description then code. <i>code</i> and <i>description</i> break ties by each other.
    /// Text compares case-insensitively in <paramref name="culture"/>.</para></summary>
    public static IReadOnlyList<ProductControlRow> Sort(IEnumerable<ProductControlRow> rows, string sortBy,
        bool descending, System.Globalization.CultureInfo culture)
    {
        var text = StringComparer.Create(culture, true);
        IEnumerable<ProductControlRow> Dated(Func<ProductControlRow, DateOnly?> key)
            => (descending
                    ? rows.OrderBy(r => key(r) is null).ThenByDescending(r => key(r))
                    : (IOrderedEnumerable<ProductControlRow>)rows.OrderBy(r => key(r) is null).ThenBy(r => key(r)))
                .ThenBy(r => r.Description, text).ThenBy(r => r.Code, text);

        return sortBy switch
        {
            "entry" => new List<ProductControlRow>(Dated(r => r.EntryDate)),
            "manufactured" => new List<ProductControlRow>(Dated(r => r.ManufacturedOn)),
            "code" => new List<ProductControlRow>((descending
                    ? rows.OrderByDescending(r => r.Code, text)
                    : rows.OrderBy(r => r.Code, text))
                .ThenBy(r => r.Description, text)),
            "description" => new List<ProductControlRow>((descending
                    ? rows.OrderByDescending(r => r.Description, text)
                    : rows.OrderBy(r => r.Description, text))
                .ThenBy(r => r.Code, text)),
            _ => new List<ProductControlRow>(Dated(r => r.ExpiresOn)),
        };
    }

    /// <summary>Builds the report. <paramref name="from"/>/<paramref name="to"/> bound the entry dates in
    /// <see cref="ProductControlMode.ByEntryDate"/>; <paramref name="locationId"/> (null = every location) restricts
    /// the movements that count; <paramref name="search"/> matches name / barcode / category;
    /// <paramref name="expiry"/> with <paramref name="days"/> filters by days to expiry, and lots expiring within
    /// <paramref name="soonDays"/> are marked as expiring soon. Entry dates are local, date-only.</summary>
    public async Task<IReadOnlyList<ProductControlRow>> BuildAsync(
        Guid organizationId,
        ProductControlMode mode,
        DateOnly? from,
        DateOnly? to,
        Guid? locationId,
        string? search,
        ProductControlExpiryFilter expiry,
        int days,
        DateOnly today,
        System.Globalization.CultureInfo culture,
        string sortBy = "expires",
        bool descending = false,
        int soonDays = 7,
        CancellationToken ct = default)
    {
        var productsList = await products.GetAllAsync(organizationId, true, ct);
        var productsMap = productsList.ToDictionary(p => p.Id);
        var lotsList = await lots.GetAllAsync(organizationId, ct);
        var allMovements = await movements.GetByLotsAsync(organizationId, lotsList.Select(l => l.Id).ToList(), ct);
        var movementsByLot = allMovements.GroupBy(m => m.LotId).ToDictionary(g => g.Key, g => g.ToList());

        var text = search?.Trim();
        var rows = new List<ProductControlRow>();

        foreach (var lot in lotsList)
        {
            if (!productsMap.TryGetValue(lot.ProductId, out var product))
                continue;

            if (!string.IsNullOrEmpty(text)
                && !product.Name.Contains(text, StringComparison.CurrentCultureIgnoreCase)
                && !(product.Barcode?.Contains(text, StringComparison.CurrentCultureIgnoreCase) ?? false)
                && !(product.Category?.Name.Contains(text, StringComparison.CurrentCultureIgnoreCase) ?? false))
                continue;

            var lotMovements = movementsByLot.GetValueOrDefault(lot.Id) ?? new List<LotMovement>();
            var locMovements = locationId is null
                ? lotMovements
                : lotMovements.Where(m => m.LocationId == locationId.Value).ToList();

            DateOnly? entryDate;
            decimal quantity;
            if (mode == ProductControlMode.ByEntryDate)
            {
                var qualifying = locMovements
                    .Where(m => m.Type == LotMovementType.Entry)
                    .Where(m =>
                    {
                        var d = DateOnly.FromDateTime(LocalDay.ToLocal(m.CreatedAt));
                        return (!from.HasValue || d >= from) && (!to.HasValue || d <= to);
                    })
                    .ToList();
                if (qualifying.Count == 0) continue;
                quantity = qualifying.Sum(m => m.Quantity);
                entryDate = DateOnly.FromDateTime(LocalDay.ToLocal(qualifying.Min(m => m.CreatedAt)));
            }
            else
            {
                quantity = locMovements.Sum(m => m.Quantity);
                if (quantity <= 0m) continue;
                var firstEntry = lotMovements.Where(m => m.Type == LotMovementType.Entry).Select(m => (DateTime?)m.CreatedAt).Min();
                entryDate = firstEntry.HasValue ? DateOnly.FromDateTime(LocalDay.ToLocal(firstEntry.Value)) : null;
            }

            var daysLeft = LotDateRules.DaysToExpiry(lot.ExpiresOn, today);
            var state = daysLeft switch
            {
                < 0 => ExpiryState.Expired,
                var n when n <= soonDays => ExpiryState.ExpiringSoon,
                _ => ExpiryState.Fresh,
            };

            if (expiry == ProductControlExpiryFilter.Expired) { if (state != ExpiryState.Expired) continue; }
            else if (expiry == ProductControlExpiryFilter.WithinDays) { if (daysLeft is null || daysLeft > days) continue; }

            rows.Add(new ProductControlRow(
                lot.Id,
                product.Barcode ?? string.Empty,
                product.Name,
                product.UnitOfMeasure?.Name ?? string.Empty,
                EntryDate: entryDate,
                ManufacturedOn: lot.ManufacturedOn,
                ExpiresOn: lot.ExpiresOn,
                Quantity: quantity,
                QuantityText: CatalogTextFormat.Quantity(quantity, culture),
                State: state,
                EntryText: Show(entryDate, culture),
                ManufacturedText: Show(lot.ManufacturedOn, culture),
                ExpiresText: Show(lot.ExpiresOn, culture)));
        }

        return Sort(rows, sortBy, descending, culture);
    }

    /// <summary>A dated cell as text, or empty for a null date.</summary>
    private static string Show(DateOnly? d, System.Globalization.CultureInfo culture)
        => d?.ToString("d", culture) ?? string.Empty;
}

/// <summary>One expiry-filter entry: value + label.</summary>
public sealed record ExpiryChoice(ProductControlExpiryFilter Value, string Label);
