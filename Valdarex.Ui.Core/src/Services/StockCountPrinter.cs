/*
 * Turns one stored stock count into a printable document. The count's lines are collapsed to one
 * row per product, sorted by product name and formatted with the current culture; the document
 * builder and print service then take over. An unknown count id prints nothing and returns
 * quietly.
 */
using Valdarex.Auth.Abstractions;
using Valdarex.Catalog.Abstractions;
using Valdarex.Inventory.Abstractions;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services.Printing;

namespace Valdarex.Ui.Core.Services;

/// <summary>
/// Prints one stock count as a local document — code, date, branch, user, free
/// note and product lines (one line per product over the whole count). Loads the
/// count, the org's product names, the user and the branch, renders, then hands the
/// document to <see cref="IPrintService"/>. Missing names print as "?" and a
/// missing user as "N/A".
/// </summary>
public class StockCountPrinter(
    IStockCountRepository countRepo,
    IProductRepository productRepo,
    IUserRepository userRepo,
    ILocationRepository locationRepo,
    IPrintService printService,
    ISessionService session,
    ILocalizationService loc)
{
    public async Task PrintAsync(Guid countId)
    {
        var count = await countRepo.GetByIdAsync(countId);
        if (count is null) return;

        // Names are loaded once for the whole organization and looked up by id per line.
        // ToDictionary throws if two products share an id.
        var products = (await productRepo.GetAllAsync(session.OrganizationId))
            .ToDictionary(p => p.Id, p => p.Name);
        var user = await userRepo.GetByIdAsync(count.UserId);

        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // For a product with several lines, the system and counted quantities come from its first
        // line, while the difference is summed over all of its lines. For example, lines with
        // differences -2 and 3 print a difference of 1.
        var lines = count.Lines
            .GroupBy(l => l.ProductId)
            .Select(g => new StockCountPrintLine(
                products.GetValueOrDefault(g.Key, "?"),
                CatalogTextFormat.Quantity(g.First().SystemQuantity, culture),
                CatalogTextFormat.Quantity(g.First().CountedQuantity, culture),
                CatalogTextFormat.Quantity(g.Sum(l => l.Difference), culture)))
            .OrderBy(l => l.Product)
            .ToList();

        var locationName = (await locationRepo.GetByIdAsync(count.LocationId))?.Name ?? "?";
        var document = StockCountPrintDocumentBuilder.Build(
            count.Code,
            LocalDay.ToLocal(count.CreatedAt),
            locationName,
            user?.Name ?? loc.Get("Str_Common_NA"),
            count.Note,
            lines,
            loc);
        // The localized title is a format string that receives the count code as its only
        // argument.
        var title = string.Format(culture, loc.Get("Str_Count_PrintTitle"), count.Code);
        printService.Print(document, title);
    }
}
