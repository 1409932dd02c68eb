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
/// Imprime el comprobante de una baja. La razón se muestra por su texto, NO por su
/// clave invariante —la baja es un documento que se entrega a un tercero, y éste no
/// sabe de claves internas. El costo viene con el documento (foto del momento en que
/// se guardó), de modo que aunque el costo promedio del producto cambie después, el
/// comprobante impreso sigue mostrando el valor histórico.
/// </summary>
public class StockWriteOffPrinter
{
    private readonly IStockWriteOffRepository _writeOffRepo;
    private readonly IWriteOffReasonRepository _reasonRepo;
    private readonly ILotRepository _lotRepo;
    private readonly IProductRepository _productRepo;
    private readonly IUserRepository _userRepo;
    private readonly ILocationRepository _locationRepo;
    private readonly IPrintService _printService;
    private readonly ISessionService _session;
    private readonly ILocalizationService _loc;

    public StockWriteOffPrinter(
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
        _writeOffRepo = writeOffRepo;
        _reasonRepo = reasonRepo;
        _lotRepo = lotRepo;
        _productRepo = productRepo;
        _userRepo = userRepo;
        _locationRepo = locationRepo;
        _printService = printService;
        _session = session;
        _loc = loc;
    }

    public async Task PrintAsync(Guid writeOffId)
    {
        var doc = await _writeOffRepo.GetByIdAsync(writeOffId);
        if (doc is null) return;

        var culture = CultureInfo.CurrentCulture;
        var lots = (await _lotRepo.GetAllAsync(_session.OrganizationId)).ToDictionary(l => l.Id);
        var products = (await _productRepo.GetAllAsync(_session.OrganizationId, includeDeleted: false))
            .ToDictionary(p => p.Id, p => p.Name);
        var user = await _userRepo.GetByIdAsync(doc.UserId);
        var reasons = await _reasonRepo.GetAllIncludingDeletedAsync(_session.OrganizationId);
        var reason = reasons.FirstOrDefault(r => r.Id == doc.ReasonId);
        var reasonText = reason is null
            ? "?"
            : reason.SystemKey is not null
                ? _loc.Get("Str_WriteOff_Reason_" + reason.SystemKey)
                : reason.Name;
        var locationName = (await _locationRepo.GetByIdAsync(doc.LocationId))?.Name ?? "?";

        var lines = doc.Lines
            .Select(l => new StockWriteOffPrintLine(
                products.GetValueOrDefault(l.ProductId, "?"),
                lots.GetValueOrDefault(l.LotId)?.Code ?? "?",
                CatalogTextFormat.Quantity(l.Quantity, culture),
                (l.Quantity * l.UnitCost).ToString("N2", culture)))
            .OrderBy(l => l.Product)
            .ToList();

        var userName = user?.Name ?? _loc.Get("Str_Common_NA");
        var content = StockWriteOffPrintDocumentBuilder.Build(
            doc.Code, LocalDay.ToLocal(doc.CreatedAt), locationName, reasonText, userName,
            doc.Beneficiary, doc.Note, doc.IsCancelled, doc.TotalCost.ToString("N2", culture),
            lines, _loc);
        _printService.Print(content, string.Format(culture, _loc.Get("Str_WriteOff_PrintTitle"), doc.Code));
    }
}
