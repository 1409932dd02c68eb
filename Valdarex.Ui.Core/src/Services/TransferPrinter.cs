/*
 * Prints a transfer voucher. PrintAsync loads the transfer and builds id-to-name lookups for the
 * lots, products and locations of the session's organization. It turns each line into product
 * name, lot code and formatted quantity, then hands them with the header data to
 * TransferPrintDocumentBuilder and sends the result to the print service. Any id with no match
 * prints as "?", and a missing user prints as the localized not-applicable text.
 */
using System.Globalization;
using Valdarex.Auth.Abstractions;
using Valdarex.Catalog.Abstractions;
using Valdarex.Inventory.Abstractions;
using Valdarex.Inventory.Entities;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services.Printing;

namespace Valdarex.Ui.Core.Services;

/// <summary>
/// Imprime el comprobante de un traslado a través del servicio de impresión genérico.
/// El comprobante muestra producto, lote y cantidad, sin valor monetario.
/// </summary>
public class TransferPrinter
{
    private readonly IStockTransferRepository _transferRepo;
    private readonly ILotRepository _lotRepo;
    private readonly IProductRepository _productRepo;
    private readonly IUserRepository _userRepo;
    private readonly ILocationRepository _locationRepo;
    private readonly IPrintService _printService;
    private readonly ISessionService _session;
    private readonly ILocalizationService _loc;

    public TransferPrinter(
        IStockTransferRepository transferRepo,
        ILotRepository lotRepo,
        IProductRepository productRepo,
        IUserRepository userRepo,
        ILocationRepository locationRepo,
        IPrintService printService,
        ISessionService session,
        ILocalizationService loc)
    {
        _transferRepo = transferRepo;
        _lotRepo = lotRepo;
        _productRepo = productRepo;
        _userRepo = userRepo;
        _locationRepo = locationRepo;
        _printService = printService;
        _session = session;
        _loc = loc;
    }

    public async Task PrintAsync(Guid transferId)
    {
        var transfer = await _transferRepo.GetByIdAsync(transferId);
        // An unknown id returns without printing anything.
        if (transfer is null) return;

        // All of the organization's lots are loaded and keyed by Id, even when the transfer uses
        // only a few of them.
        var lots = (await _lotRepo.GetAllAsync(_session.OrganizationId)).ToDictionary(l => l.Id);
        // Inactive products are included, so a line whose product was deactivated after the
        // transfer still shows its name.
        var products = (await _productRepo.GetAllAsync(_session.OrganizationId, includeInactive: true))
            .ToDictionary(p => p.Id, p => p.Name);
        // One location lookup serves both the origin and the destination names.
        var locations = (await _locationRepo.GetAllAsync(_session.OrganizationId))
            .ToDictionary(l => l.Id, l => l.Name);
        var user = await _userRepo.GetByIdAsync(transfer.UserId);

        // Rows keep the order of the transfer's own lines, since no sorting is applied.
        var lines = transfer.Lines
            .Select(l => new TransferPrintLine(
                products.GetValueOrDefault(l.ProductId, "?"),
                lots.GetValueOrDefault(l.LotId)?.Code ?? "?",
                CatalogTextFormat.Quantity(l.Quantity, CultureInfo.CurrentCulture)))
            .ToList();

        var fromName = locations.GetValueOrDefault(transfer.FromLocationId, "?");
        var toName = locations.GetValueOrDefault(transfer.ToLocationId, "?");
        var userName = user?.Name ?? _loc.Get("Str_Common_NA");
        // The localized title is a format string whose placeholder receives the transfer code.
        var title = string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_Transfer_PrintTitle"), transfer.Code);

        var content = TransferPrintDocumentBuilder.Build(
            transfer.Code, LocalDay.ToLocal(transfer.CreatedAt), fromName, toName, userName, transfer.Note,
            lines, _loc);
        _printService.Print(content, title);
    }
}
