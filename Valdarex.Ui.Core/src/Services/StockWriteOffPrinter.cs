/*
 * Renders one stored write-off for printing. Lots, product names and reasons are each fetched once
 * for the organization and then looked up per line. Everything is formatted with the current
 * culture before being handed to the document builder and print service. An unknown write-off id
 * prints nothing.
 */
using Valdarex.Auth.Abstractions;
using Valdarex.Catalog.Abstractions;
using Valdarex.Inventory.Abstractions;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services.Printing;

namespace Valdarex.Ui.Core.Services;

/// <summary>
/// Prints one stock write-off as a local document — code, date, reason, branch,
/// user, beneficiary, free note, cancelled marker and total cost, with the lot codes,
/// formatted quantities and line costs per line. Loads the write-off, the org's
/// product names and lots, the reason, the user and the location, renders and hands
/// the document to <see cref="IPrintService"/>. Missing names print as "?" and a
/// missing user as "N/A".
/// </summary>
public class StockWriteOffPrinter(
    IStockWriteOffRepository writeOffRepo,
    IWriteOffReasonRepository reasonRepo,
    ILotRepository lotRepo,
    IProductRepository productRepo,
    IUserRepository userRepo,
    ILocationRepository locationRepo,
    IPrintService printService,
    ISessionService session,
    ILocalizationService loc)
{
    public async Task PrintAsync(Guid writeOffId)
    {
        var doc = await writeOffRepo.GetByIdAsync(writeOffId);
        if (doc is null) return;

        var culture = System.Globalization.CultureInfo.CurrentCulture;
        var lots = (await lotRepo.GetAllAsync(session.OrganizationId))
            .ToDictionary(l => l.Id);
        var products = (await productRepo.GetAllAsync(session.OrganizationId, includeInactive: true))
            .ToDictionary(p => p.Id, p => p.Name);
        var user = await userRepo.GetByIdAsync(doc.UserId);
        // Deleted reasons are included so older write-offs still print theirs.
        // Built-in reasons (with a system key) are translated; others print their name.
        var reason = (await reasonRepo.GetAllIncludingDeletedAsync(session.OrganizationId))
            .FirstOrDefault(r => r.Id == doc.ReasonId);
        // A missing reason prints "?". For a reason with a system key, the localization key is
        // built by appending that key to Str_WriteOff_Reason_.
        var reasonText = reason is not null
            ? reason.SystemKey != null
                ? loc.Get("Str_WriteOff_Reason_" + reason.SystemKey)
                : reason.Name
            : "?";
        var locationName = (await locationRepo.GetByIdAsync(doc.LocationId))?.Name ?? "?";

        // A line without a lot gets an empty lot column, while a lot id not found among the
        // organization's lots prints "?". The line cost is quantity times unit cost in N2; for
        // example, 2.5 × 4.00 prints 10.00. Rows are sorted by product name.
        var lines = doc.Lines
            .Select(l => new StockWriteOffPrintLine(
                products.GetValueOrDefault(l.ProductId, "?"),
                l.LotId is { } lotId ? lots.GetValueOrDefault(lotId)?.Code ?? "?" : string.Empty,
                CatalogTextFormat.Quantity(l.Quantity, culture),
                (l.Quantity * l.UnitCost).ToString("N2", culture)))
            .OrderBy(l => l.Product)
            .ToList();

        // The total comes from the stored TotalCost, not from summing the printed line costs, so
        // the two are formatted independently.
        var document = StockWriteOffPrintDocumentBuilder.Build(
            doc.Code,
            LocalDay.ToLocal(doc.CreatedAt),
            locationName,
            reasonText,
            user?.Name ?? loc.Get("Str_Common_NA"),
            doc.Beneficiary,
            doc.Note,
            doc.IsCancelled,
            doc.TotalCost.ToString("N2", culture),
            lines,
            loc);
        // The localized title format string receives the write-off code as its only argument.
        var title = string.Format(culture, loc.Get("Str_WriteOff_PrintTitle"), doc.Code);
        printService.Print(document, title);
    }
}
