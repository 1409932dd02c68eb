/*
 * Runs the production voucher. The base class supplies the lines, place, note and save flow, and
 * this view model adds a unit cost per line, manufacture and expiry dates, the recent list, cancel
 * and print. When a line is added, its cost text is prefilled from the standard cost and the same
 * text is kept as the suggestion, so TryTypedCost can tell an untouched suggestion from a typed
 * value. CheckBeforeSaving refuses the first line whose cost does not read before SaveAsync builds
 * the request. After the service returns the document, lines booked at zero without a typed cost
 * are named in the summary and flagged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Valdarex.Catalog.Abstractions;
using Valdarex.Inventory;
using Valdarex.Inventory.Abstractions;
using Valdarex.POS.Abstractions;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Services.Printing;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Valdarex.Ui.Core.Views.WriteOffs;

/// <summary>
/// Manufacture — the voucher that CREATES stock. The production
/// service consumes the inputs and stocks the yield as one batch.
///
/// Each line may carry a unit cost. A prefilled cost is the
/// product's resolved standard cost; leaving it untouched or
/// blank leaves the cost to the service, typing one records it.
/// Lines that end up at cost zero without a typed cost are named
/// after saving.
/// </summary>
public partial class StockProductionViewModel : StockVoucherViewModel
{
    private readonly IStockProductionRepository _productionRepo;
    private readonly StockProductionService _service;
    private readonly IPrintService _printService;
    /// <summary>
    /// Both are optional; without the currency repository the cost label names no currency, and
    /// without the resolver no cost is ever suggested.
    /// </summary>
    private readonly ICurrencyRepository? _currencyRepo;
    private readonly IStandardCostResolver? _standardCosts;

    /// <summary>
    /// Set in OnInitializingAsync and copied into each line by NewLine; because CostLabel is
    /// init-only on the line, a line made before initialization keeps an empty label.
    /// </summary>
    private string _costLabel = string.Empty;

    /// <summary>
    /// Starts as today and is put back to today by OnReset.
    /// </summary>
    [ObservableProperty]
    private DateTime? _manufacturedOn = LocalDay.Today;

    [ObservableProperty]
    private DateTime? _expiresOn;

    public StockProductionViewModel(
        IProductRepository productRepo,
        ILocationRepository locationRepo,
        IStockProductionRepository productionRepo,
        ICurrentRegister currentRegister,
        StockProductionService service,
        IPrintService printService,
        IDialogService dialogService,
        ISessionService session,
        ILocalizationService loc,
        ViewingLocation? viewing = null,
        IInventoryFlow? flow = null,
        ICurrencyRepository? currencyRepo = null,
        IStandardCostResolver? standardCosts = null)
        : base(productRepo, locationRepo, currentRegister, dialogService, session, loc, viewing, flow)
    {
        _productionRepo = productionRepo;
        _service = service;
        _printService = printService;
        _currencyRepo = currencyRepo;
        _standardCosts = standardCosts;
    }

    /// <summary>
    /// A user without the production permission must not reach
    /// manufacture from this screen either.
    /// </summary>
    public bool CanProduce => CanUse;

    /// <summary>
    /// CanProduce returns this same check, so hiding manufacture and disabling the screen follow
    /// one permission.
    /// </summary>
    public override bool CanUse => Session.Can("inventory.produce");

    protected override string FlowTab => "elaboracion";

    public override string Title => Loc.Get("Str_Production_Title");

    public override string EmptyText => Loc.Get("Str_Production_Empty");

    public override string ConfirmLabel => Loc.Get("Str_Production_Confirm");

    public override string RecentTitle => Loc.Get("Str_Production_Recent");

    public override string RecentEmptyText => Loc.Get("Str_Production_RecentEmpty");

    protected override string PickPlaceText => Loc.Get("Str_Production_PickPlace");

    protected override string DiscardAskText => Loc.Get("Str_Production_DiscardAsk");

    protected override string CancelAskKey => "Str_Production_CancelAsk";

    protected override string CancelledKey => "Str_Production_Cancelled";

    /// <summary>
    /// Produced lots carry their manufacture and expiry dates.
    /// </summary>
    public override bool ShowsDates => true;

    /// <summary>
    /// Restores the dates a fresh voucher starts with: manufactured today, no expiry.
    /// </summary>
    protected override void OnReset()
    {
        ManufacturedOn = LocalDay.Today;
        ExpiresOn = null;
    }

    /// <summary>
    /// The unit-cost column names the base currency when one is
    /// configured.
    /// </summary>
    protected override async Task OnInitializingAsync()
    {
        // A null repository, a missing base currency or a null code all give the plain label; a
        // base code of "EUR" gives the unit-cost text followed by " (EUR)".
        var baseCode = _currencyRepo is null
            ? null
            : (await _currencyRepo.GetBaseAsync(Session.OrganizationId))?.Code;

        _costLabel = string.IsNullOrEmpty(baseCode)
            ? Loc.Get("Str_Production_UnitCost")
            : Loc.Get("Str_Production_UnitCost") + " (" + baseCode + ")";
    }

    /// <summary>
    /// Every new line starts at quantity 1 with the cost column shown.
    /// </summary>
    protected override WriteOffLineItem NewLine(Valdarex.Catalog.Entities.Product product)
        => new(product, 1) { ShowsCost = true, CostLabel = _costLabel };

    protected override async Task OnLineAddedAsync(WriteOffLineItem line)
    {
        // With no resolver the suggestion is null and the cost starts blank.
        var suggested = _standardCosts is null
            ? null
            : await _standardCosts.ResolveUnitCostAsync(Session.OrganizationId, line.Product.Id);

        // Only a positive standard cost is suggested. "0.##" rounds to two decimals, so 12.345
        // shows as "12.35"; left untouched, that rounded text sends no cost at all, so the
        // rounding never reaches the service.
        line.SuggestedCostText = suggested is > 0m
            ? suggested.Value.ToString("0.##", CultureInfo.CurrentCulture)
            : string.Empty;

        // The cost starts equal to the suggestion, which is what marks it as untouched.
        line.CostText = line.SuggestedCostText;
    }

    /// <summary>
    /// The suggestion is kept as the text itself, so comparing to
    /// it says whether the operator TYPED: an empty cost or one
    /// equal to the suggestion yields no cost (the service decides),
    /// any other number that reads and is not negative is typed and
    /// wins, zero included. A cost that does not read fails.
    /// </summary>
    private static bool TryTypedCost(WriteOffLineItem line, out decimal? cost)
    {
        cost = null;

        // The trimmed text is compared as text. With a suggestion of "4.5", typing "4.50" counts
        // as typed and sends 4.50, while retyping "4.5" counts as untouched.
        var text = line.CostText.Trim();

        if (text.Length == 0 || text == line.SuggestedCostText)
        {
            return true; // leave the cost to the service
        }

        // Negative costs are refused like text that does not read.
        if (!DecimalInput.TryParse(text, out var parsed) || parsed < 0m)
        {
            return false;
        }

        cost = parsed; // zero is allowed — produced at no cost
        return true;
    }

    protected override (string Key, string[] Args)? CheckBeforeSaving()
    {
        // A cost that doesn't read is refused before the batch is
        // written, and the refusal names the line.
        var invalid = Lines.FirstOrDefault(l => !TryTypedCost(l, out _));

        // Null lets the save go on; otherwise only the first failing line is named.
        return invalid is null ? null : ("Str_Production_CostInvalid", [invalid.Name]);
    }

    protected override async Task<IReadOnlyList<WriteOffRow>> LoadRecentAsync()
    {
        var orgId = Session.OrganizationId;

        // Only the 15 most recent documents are listed.
        var docs = await _productionRepo.GetRecentAsync(orgId, 15);
        var locations = await Locations.GetAllAsync(orgId);

        // Location and product names missing from these lookups show as "?".
        var places = locations.ToDictionary(l => l.Id, l => l.Name);

        var productIds = docs.SelectMany(d => d.Lines).Select(l => l.ProductId).Distinct().ToList();
        var products = await Products.GetByIdsAsync(productIds);
        var names = products.ToDictionary(p => p.Id, p => p.Name);

        var culture = CultureInfo.CurrentCulture;

        // The line summary reads as "name × quantity" pairs joined by commas. The total quantity
        // adds every line whatever its product. The sixth column is always empty here.
        return docs.Select(d => new WriteOffRow(
            d.Id,
            d.Code,
            LocalDay.ToLocal(d.CreatedAt).ToString("g", culture),
            string.Join(", ", d.Lines.Select(l =>
                names.GetValueOrDefault(l.ProductId, "?") + " × " + CatalogTextFormat.Quantity(l.Quantity, culture))),
            places.GetValueOrDefault(d.LocationId, "?"),
            string.Empty,
            CatalogTextFormat.Quantity(d.Lines.Sum(l => l.Quantity), culture),
            d.TotalCost.ToString("N2", culture),
            d.IsCancelled)).ToList();
    }

    protected override async Task<VoucherSaved> SaveAsync(Guid placeId)
    {
        // A cost that doesn't read is refused before the batch is
        // written — CheckBeforeSaving already said which line.
        var names = Lines.ToDictionary(l => l.Product.Id, l => l.Name);

        // A cost of null means the service decides; a line that fails to read also yields null,
        // but CheckBeforeSaving has already refused that case.
        var request = Lines.Select(l => new ProductionRequestLine(
            l.Product.Id,
            l.Quantity,
            TryTypedCost(l, out var cost) ? cost : null)).ToList();

        // The document is dated today; the manufacture and expiry dates lose their time of day,
        // and an unset date stays null.
        var doc = await _service.ProduceAsync(
            Session.OrganizationId,
            placeId,
            request,
            Session.UserId,
            DateOnly.FromDateTime(LocalDay.Today),
            Day(ManufacturedOn),
            Day(ExpiresOn),
            Note);

        var summary = string.Format(
            CultureInfo.CurrentCulture,
            Loc.Get("Str_Production_Done"),
            doc.Code,
            doc.TotalCost.ToString("N2", CultureInfo.CurrentCulture));

        // A line produced at zero whose cost was not typed is named
        // instead of quietly booking stock at cost zero.
        var typedCost = Lines
            .Where(l => TryTypedCost(l, out var cost) && cost is not null)
            .Select(l => l.Product.Id)
            .ToHashSet();

        // Unpriced lines are read from the saved document, so a cost the service set to zero is
        // caught as well.
        var unpriced = doc.Lines
            .Where(l => l.UnitCost == 0m && !typedCost.Contains(l.ProductId))
            .Select(l => names.GetValueOrDefault(l.ProductId, "?"))
            .ToList();

        // The final flag is true only when at least one line is unpriced, and the names are
        // appended to the summary.
        return unpriced.Count == 0
            ? new VoucherSaved(doc.Id, summary, false)
            : new VoucherSaved(
                doc.Id,
                summary + " " + string.Format(
                    CultureInfo.CurrentCulture, Loc.Get("Str_Production_NoCost"), string.Join(", ", unpriced)),
                true);
    }

    /// <summary>
    /// Keeps the calendar day and drops the time; null stays null.
    /// </summary>
    private static DateOnly? Day(DateTime? value)
        => value is null ? null : DateOnly.FromDateTime(value.Value);

    /// <summary>
    /// Cancelling goes through the service with the current user.
    /// </summary>
    protected override Task CancelCoreAsync(Guid id)
        => _service.CancelAsync(Session.OrganizationId, id, Session.UserId);

    protected override async Task PrintCoreAsync(Guid id)
    {
        // A document that cannot be found prints nothing and raises no message.
        var doc = await _productionRepo.GetByIdAsync(id);
        if (doc is null)
        {
            return;
        }

        var culture = CultureInfo.CurrentCulture;

        var products = await Products.GetByIdsAsync(doc.Lines.Select(l => l.ProductId).Distinct().ToList());
        var names = products.ToDictionary(p => p.Id, p => p.Name);

        // A location that cannot be found leaves the place part empty, and the filter below then
        // drops it.
        var place = (await Locations.GetByIdAsync(doc.LocationId))?.Name ?? string.Empty;
        var title = Title + " " + doc.Code;

        // Empty parts such as a missing note or an active document are left out, so no doubled " ·
        // " separators appear.
        var header = string.Join(" · ", new[]
        {
            LocalDay.ToLocal(doc.CreatedAt).ToString("g", culture),
            place,
            doc.Note ?? string.Empty,
            doc.IsCancelled ? Loc.Get("Str_WriteOff_Cancelled_Short") : string.Empty,
        }.Where(s => s.Length > 0));

        // The listing keeps the cost column and the two dates each
        // produced lot carries (blank when not set).
        var headers = new[]
        {
            Loc.Get("Str_Products_Name"),
            Loc.Get("Str_WriteOff_ColQuantity"),
            Loc.Get("Str_WriteOff_ColCost"),
            Loc.Get("Str_Purchases_ManufacturedOn"),
            Loc.Get("Str_Purchases_ExpiresOn"),
        };

        // Each row has one cell per header in the same order, and dates not set are left blank.
        var rows = doc.Lines.Select(l => (IReadOnlyList<string>)new[]
        {
            names.GetValueOrDefault(l.ProductId, "?"),
            CatalogTextFormat.Quantity(l.Quantity, culture),
            l.UnitCost.ToString("N2", culture),
            l.ManufacturedOn?.ToString("d", culture) ?? string.Empty,
            l.ExpiresOn?.ToString("d", culture) ?? string.Empty,
        }).ToList();

        _printService.Print(
            ListingPrintDocumentBuilder.Build(title, header, headers, rows, false), title);
    }
}
