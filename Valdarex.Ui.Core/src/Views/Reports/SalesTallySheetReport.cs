/*
 * Builds current-stock rows for one organization. It loads the products and keeps the active,
 * stock-holding, non-supply ones, optionally only those in one category. It then resolves category
 * names and sums lot-movement quantities for all kept product ids in a single repository call,
 * either for one location or across every location. Each row gets stock text with an optional unit
 * abbreviation. Rows may then be dropped when stock is not positive, and are sorted by category
 * and then by name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Inventory.Abstractions;
using Valdarex.Ui.Core.Formatting;

namespace Valdarex.Ui.Core.Views.Reports;

/// <summary>
/// One row of the sales tally sheet: a product, its category, and its CURRENT stock.
/// </summary>
public sealed record SalesTallyRow(Guid ProductId, string Name, string Category,
                                   decimal Stock, string StockText);

/// <summary>
/// A printable stock sheet: one row per active, stocked, non-supply product, with its
/// CURRENT stock.
///
/// This is not a sales report. It reads no sale item at all.
/// </summary>
public class SalesTallySheetReport
{
    private readonly IProductRepository      _productRepo;
    private readonly ICategoryRepository     _categoryRepo;
    private readonly ILotMovementRepository  _movementRepo;

    public SalesTallySheetReport(IProductRepository productRepo,
                                 ICategoryRepository categoryRepo,
                                 ILotMovementRepository movementRepo)
    {
        _productRepo  = productRepo;
        _categoryRepo = categoryRepo;
        _movementRepo = movementRepo;
    }

    /// <summary>
    /// One row per product. <paramref name="locationId"/> null reports the whole
    /// organization. <paramref name="includeWithoutStock"/> false drops the products with
    /// nothing left to tally.
    /// </summary>
    public async Task<IReadOnlyList<SalesTallyRow>> BuildAsync(Guid organizationId,
                                                               Guid? locationId,
                                                               Guid? categoryId,
                                                               bool includeWithoutStock,
                                                               CultureInfo culture,
                                                               CancellationToken ct = default)
    {
        // Products are filtered in memory after loading, not by the repository.
        var products = (await _productRepo.GetAllAsync(organizationId, false, ct));
        products = products
                  .Where(p => p.Active && !p.IsSupply && p.HoldsStock)
                  .Where(p => !categoryId.HasValue || p.CategoryId == categoryId)
                  .ToList();

        // The names map is keyed by id, so ToDictionary throws if the repository returns the same
        // category id twice.
        var categories = (await _categoryRepo.GetAllAsync(organizationId, true, ct))
                        .ToDictionary(c => c.Id, c => c.Name);

        // One query for every product at once.
        var ids = products.Select(p => p.Id).ToList();
        // A null location sums movements across the whole organization.
        var stock = locationId is { } loc
                    ? await _movementRepo.SumQuantityByProductsInLocationAsync(organizationId, ids, loc, ct)
                    : await _movementRepo.SumQuantityByProductsAsync(organizationId, ids, ct);

        var byCulture = StringComparer.Create(culture, ignoreCase: true);
        var rows = products
                  .Select(p =>
                  {
                      // A product with no entry in the stock result counts as zero stock.
                      var quantity = stock.GetValueOrDefault(p.Id);
                      // When the unit is missing or its abbreviation is empty, the stock text gets
                      // no suffix.
                      var unit     = p.UnitOfMeasure?.Abbreviation;

                      // A product with no category, or with an id not in the names map, gets an
                      // empty category name, which the sort below places last.
                      var category = p.CategoryId is { } id && categories.TryGetValue(id, out var name)
                                    ? name
                                    : string.Empty;

                      return new SalesTallyRow(
                          p.Id, p.Name, category, quantity,
                          CatalogTextFormat.Quantity(quantity, culture) +
                          (string.IsNullOrEmpty(unit) ? string.Empty : " " + unit));
                  })
                  .Where(r => includeWithoutStock || r.Stock > 0m)
                  .OrderBy(r => r.Category.Length == 0)
                  .ThenBy(r => r.Category, byCulture)
                  .ThenBy(r => r.Name, byCulture)
                  .ToList();

        return new AddOnlyList<SalesTallyRow>(rows);
    }
}
