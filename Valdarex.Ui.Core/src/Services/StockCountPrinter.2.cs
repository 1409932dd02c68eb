/*
 * Prints a stock count. PrintAsync loads the count and looks up product names, the user and the
 * location as they stand when printing. It folds the lines into one row per product, sorted by
 * product name, and passes them to StockCountPrintDocumentBuilder and then to the print service
 * under a localized title.
 */
using System.Globalization;
using Valdarex.Auth.Abstractions;
using Valdarex.Catalog.Abstractions;
using Valdarex.Inventory.Abstractions;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services.Printing;

namespace Valdarex.Ui.Core.Services;

/// <summary>
/// Imprime el documento de un conteo a través del servicio de impresión genérico.
/// </summary>
public class StockCountPrinter
{
    private readonly IStockCountRepository _countRepo;
    private readonly IProductRepository _productRepo;
    private readonly IUserRepository _userRepo;
    private readonly ILocationRepository _locationRepo;
    private readonly IPrintService _printService;
    private readonly ISessionService _session;
    private readonly ILocalizationService _loc;

    public StockCountPrinter(
        IStockCountRepository countRepo,
        IProductRepository productRepo,
        IUserRepository userRepo,
        ILocationRepository locationRepo,
        IPrintService printService,
        ISessionService session,
        ILocalizationService loc)
    {
        _countRepo = countRepo;
        _productRepo = productRepo;
        _userRepo = userRepo;
        _locationRepo = locationRepo;
        _printService = printService;
        _session = session;
        _loc = loc;
    }

    public async Task PrintAsync(Guid countId)
    {
        var count = await _countRepo.GetByIdAsync(countId);
        // An unknown id prints nothing and raises no error.
        if (count is null) return;

        // Only non-deleted products of the session's organization are loaded, so a line whose
        // product was deleted prints its name as "?".
        var products = (await _productRepo.GetAllAsync(_session.OrganizationId, includeDeleted: false))
            .ToDictionary(p => p.Id, p => p.Name);
        var user = await _userRepo.GetByIdAsync(count.UserId);
        var culture = CultureInfo.CurrentCulture;

        // Lines that share a product become one row. System and counted quantities come from the
        // group's first line, while the difference is summed over all its lines. For example,
        // lines with differences -2 and +1 print -1.
        var lines = count.Lines
            .GroupBy(l => l.ProductId)
            .Select(g => new StockCountPrintLine(
                products.GetValueOrDefault(g.Key, "?"),
                CatalogTextFormat.Quantity(g.First().SystemQuantity, culture),
                CatalogTextFormat.Quantity(g.First().CountedQuantity, culture),
                CatalogTextFormat.Quantity(g.Sum(l => l.Difference), culture)))
            .OrderBy(l => l.Product)
            .ToList();

        var locationName = (await _locationRepo.GetByIdAsync(count.LocationId))?.Name ?? "?";
        // A missing user prints the localized not-applicable text instead of "?".
        var userName = user?.Name ?? _loc.Get("Str_Common_NA");
        var content = StockCountPrintDocumentBuilder.Build(
            count.Code, LocalDay.ToLocal(count.CreatedAt), locationName, userName, count.Note, lines, _loc);
        _printService.Print(content, string.Format(culture, _loc.Get("Str_Count_PrintTitle"), count.Code));
    }
}
