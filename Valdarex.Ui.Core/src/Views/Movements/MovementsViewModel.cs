/*
 * Loads reference data once in InitializeAsync (locations, products, lots), then pages lot
 * movements through the base class's LoadPageAsync and turns each movement into a display row
 * using cached name dictionaries. The type, date and sort selections and the optional product
 * filter are passed straight into the repository query. Changes to dates, type or sort reload
 * through AutoReload, while clearing the product filter reloads explicitly. InitializeAsync has to
 * finish before paging, because rows resolve product, lot, location and user names from
 * dictionaries it fills. Commands start a transfer, reprint the slip of a row linked to a stock
 * transfer, and print the rows loaded so far.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Valdarex.Auth.Abstractions;
using Valdarex.Catalog.Abstractions;
using Valdarex.Inventory.Abstractions;
using Valdarex.Inventory.Entities;
using Valdarex.Inventory.Enums;
using Valdarex.Ui.Core.Controls;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Mvvm;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Services.Printing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdarex.Ui.Core.Formatting;

namespace Valdarex.Ui.Core.Views.Movements;

/// <summary>
/// Lot ledger browser: lot movements with filters (product/type/date) and sorting.
/// </summary>
public partial class MovementsViewModel : PagedListViewModelBase
{
    private ILotMovementRepository _movementRepo;
    private ILotRepository _lotRepo;
    private IProductRepository _productRepo;
    private IUserRepository _userRepo;
    private ISessionService _session;
    private IPrintService _printService;
    private ILocationRepository _locationRepo;
    private TransferPrinter _transferPrinter;
    private ITransferLauncher _transfers;
    /// <summary>
    /// Optional, so when it is null no cross-navigation product filter is ever applied.
    /// </summary>
    private IInventoryFlow? _flow;

    // Optional filter: when set, only this product's movements are shown.
    private System.Guid? _productFilterId;
    [ObservableProperty] private string _productFilterName;
    /// <summary>
    /// Computed from _productFilterId, so every change to that field has to raise this notification
    /// by hand.
    /// </summary>
    public bool HasProductFilter => _productFilterId != null;
    [RelayCommand]
    private async Task ClearProductFilter()
    {
        // Clears both the id and the shown name, notifies, then reloads from the first page so no
        // rows from the old filter remain.
        _productFilterId = null;
        ProductFilterName = string.Empty;
        OnPropertyChanged(nameof(HasProductFilter));
        await ResetAndLoadAsync();
    }

    /// <summary>
    /// Filled once in InitializeAsync, so a movement whose lot is missing here shows "?" for
    /// product and lot code.
    /// </summary>
    private Dictionary<System.Guid, Lot> _lotsById;
    private Dictionary<System.Guid, string> _productNames;
    /// <summary>
    /// Cache filled lazily by AppendRowsAsync and kept across reloads, so each user is fetched at
    /// most once per view model.
    /// </summary>
    private readonly Dictionary<System.Guid, string> _userNames;
    /// <summary>
    /// Built from all locations, not only active ones, so movements at a deactivated site still
    /// show its name.
    /// </summary>
    private Dictionary<System.Guid, string> _locationNames = new();
    private List<Location> _activeLocations = new();
    public bool ShowLocations { get; private set; }

    /// <summary>Manual stock transfer is a multi-location feature: needs more than one active location.</summary>
    public bool CanTransfer => ShowLocations && _session.Can("inventory.transfer");

    [ObservableProperty] private System.Nullable<System.DateTime> _fromDate;
    [ObservableProperty] private System.Nullable<System.DateTime> _toDate;
    [ObservableProperty] private MovementTypeOption _selectedType;

    public ObservableCollection<MovementRow> Rows { get; }
    public ObservableCollection<MovementTypeOption> TypeOptions { get; }
    [ObservableProperty] private SortOption _selectedSort;
    public ObservableCollection<SortOption> SortOptions { get; }

    /// <summary>
    /// Passes a page size of 50 to the base class, which LoadPageAsync reads back as PageSize.
    /// </summary>
    public MovementsViewModel(
        ILotMovementRepository movementRepo,
        ILotRepository lotRepo,
        IProductRepository productRepo,
        IUserRepository userRepo,
        ISessionService session,
        IPrintService printService,
        ILocationRepository locationRepo,
        TransferPrinter transferPrinter,
        ITransferLauncher transfers,
        ILocalizationService loc,
        IInventoryFlow? flow = null)
        : base(50, loc)
    {
        _movementRepo = movementRepo;
        _lotRepo = lotRepo;
        _productRepo = productRepo;
        _userRepo = userRepo;
        _session = session;
        _printService = printService;
        _locationRepo = locationRepo;
        _transferPrinter = transferPrinter;
        _transfers = transfers;
        _flow = flow;
        _productFilterName = string.Empty;
        _lotsById = new Dictionary<System.Guid, Lot>();
        _productNames = new Dictionary<System.Guid, string>();
        _userNames = new Dictionary<System.Guid, string>();
        Rows = new ObservableCollection<MovementRow>();
        TypeOptions = new ObservableCollection<MovementTypeOption>();
        SortOptions = new ObservableCollection<SortOption>();
    }

    public async Task InitializeAsync()
    {
        // Cleared first so a second InitializeAsync call does not duplicate options; the first
        // option has a null value, meaning all types.
        TypeOptions.Clear();
        TypeOptions.Add(new MovementTypeOption(null, Loc.Get("Str_Movements_FilterAllTypes")));
        TypeOptions.Add(new MovementTypeOption(LotMovementType.Entry, Loc.Get("Str_Inventory_TypeEntry")));
        TypeOptions.Add(new MovementTypeOption(LotMovementType.Sale, Loc.Get("Str_Inventory_TypeSale")));
        TypeOptions.Add(new MovementTypeOption(LotMovementType.Cancellation, Loc.Get("Str_Inventory_TypeCancellation")));
        TypeOptions.Add(new MovementTypeOption(LotMovementType.Correction, Loc.Get("Str_Inventory_TypeCorrection")));

        // Locations: the column only shows when more than one location is active.
        var locations = await _locationRepo.GetAllAsync(_session.OrganizationId);
        _activeLocations = locations.Where(l => l.Active).ToList();
        // ToDictionary throws if the repository returns two locations with the same Id; the same
        // holds for products and lots below.
        _locationNames = locations.ToDictionary(l => l.Id, l => l.Name);
        // With exactly one active location the column stays hidden, CanTransfer stays false and no
        // Transfer filter option is added.
        ShowLocations = _activeLocations.Count > 1;
        OnPropertyChanged(nameof(ShowLocations));
        OnPropertyChanged(nameof(CanTransfer));
        if (ShowLocations)
            TypeOptions.Add(new MovementTypeOption(LotMovementType.Transfer, Loc.Get("Str_Inventory_TypeTransfer")));

        // The defaults are assigned before AutoReload registers these properties near the end of
        // this method.
        SelectedType = TypeOptions[0];

        SortOptions.Clear();
        SortChoices.AddBoth(SortOptions, Loc, "createdAt", "Str_Common_SortFieldDate", SortKind.Date);
        SortChoices.AddBoth(SortOptions, Loc, "quantity", "Str_Common_SortFieldQuantity", SortKind.Number);
        SortChoices.AddBoth(SortOptions, Loc, "type", "Str_Common_SortFieldType", SortKind.Text);
        SelectedSort = SortOptions[0];

        var orgId = _session.OrganizationId;
        var products = await _productRepo.GetAllAsync(orgId);
        _productNames = products.ToDictionary(p => p.Id, p => p.Name);

        var lots = await _lotRepo.GetAllAsync(orgId);
        _lotsById = lots.ToDictionary(l => l.Id);

        // Consume the cross-navigation product filter (one-shot) only now that the
        // product names are loaded, so the filter name resolves right away.
        var flow = _flow?.TakePending("movimientos");
        if (flow?.ProductIds is { Count: >= 1 } flowIds)
        {
            _productFilterId = flowIds[0];
            ProductFilterName = _productNames.GetValueOrDefault(flowIds[0], string.Empty);
            OnPropertyChanged(nameof(HasProductFilter));
        }

        AutoReload(nameof(FromDate), nameof(ToDate), nameof(SelectedType), nameof(SelectedSort));

        // Called before the first ResetAndLoadAsync, once the dictionaries and defaults are ready.
        MarkInitialized();
        await ResetAndLoadAsync();
    }

    protected override async Task<(int Loaded, int Total)> LoadPageAsync(int skip, bool append)
    {
        // Despite its name the bound is inclusive: a ToDate of any day at 15:30 becomes
        // 23:59:59.9999999 of that same day, so the whole day is included. FromDate is passed with
        // whatever time it holds.
        System.Nullable<System.DateTime> toExclusive = ToDate is null
            ? null
            : ToDate.Value.Date.AddDays(1).AddTicks(-1);

        // With a product filter the product-specific query is used; both queries take the same
        // type, date and sort arguments, and a missing sort is treated as ascending.
        var page = _productFilterId is { } productId
            ? await _movementRepo.GetPageForProductAsync(_session.OrganizationId, productId, skip, PageSize,
                SelectedType?.Value, FromDate, toExclusive, SelectedSort?.Value, SelectedSort?.Descending ?? false)
            : await _movementRepo.GetPageAsync(_session.OrganizationId, skip, PageSize, SelectedType?.Value, FromDate, toExclusive,
                SelectedSort?.Value, SelectedSort?.Descending ?? false);

        // A fresh load replaces the rows, while an append adds the next page below; the returned
        // counts let the base class track paging.
        if (!append) Rows.Clear();
        await AppendRowsAsync(page.Items);
        return (page.Items.Count, page.TotalCount);
    }

    private async Task AppendRowsAsync(IReadOnlyList<LotMovement> movements)
    {
        // User names are resolved before any row is built, with one lookup per distinct user not
        // yet cached; an unknown user is cached as the N/A text and not queried again.
        foreach (var userId in movements.Select(m => m.UserId).Distinct())
        {
            if (!_userNames.ContainsKey(userId))
            {
                var user = await _userRepo.GetByIdAsync(userId);
                _userNames[userId] = user?.Name ?? Loc.Get("Str_Common_NA");
            }
        }

        foreach (var m in movements)
        {
            _lotsById.TryGetValue(m.LotId, out var lot);
            // "?" marks a movement whose lot, or whose lot's product, is not in the dictionaries
            // loaded at initialization.
            var productName = lot is null ? "?" : _productNames.GetValueOrDefault(lot.ProductId, "?");

            // The last argument is non-null only for Transfer movements whose reference type is
            // "StockTransfer", and ReprintTransfer relies on it.
            Rows.Add(new MovementRow(
                m.CreatedAt,
                m.Type,
                TypeLabel(m.Type),
                productName,
                lot?.Code ?? "?",
                m.Quantity,
                m.ResultingStock,
                _userNames.GetValueOrDefault(m.UserId, Loc.Get("Str_Common_NA")),
                m.Note,
                ShowLocations ? _locationNames.GetValueOrDefault(m.LocationId, string.Empty) : string.Empty,
                m.Type == LotMovementType.Transfer && m.ReferenceType =="StockTransfer" ? m.ReferenceId : null));
        }
    }

    /// <summary>
    /// Covers WriteOff although it is not offered as a filter; any other value falls back to the
    /// N/A text.
    /// </summary>
    private string TypeLabel(LotMovementType type) => Loc.Get(type switch
    {
        LotMovementType.Entry        => "Str_Inventory_TypeEntry",
        LotMovementType.Sale         => "Str_Inventory_TypeSale",
        LotMovementType.Cancellation => "Str_Inventory_TypeCancellation",
        LotMovementType.Correction   => "Str_Inventory_TypeCorrection",
        LotMovementType.Transfer     => "Str_Inventory_TypeTransfer",
        LotMovementType.WriteOff     => "Str_Inventory_TypeWriteOff",
        _                            => "Str_Common_NA"
    });

    /// <summary>Builds the ledger's printable rows from the loaded rows, in the current column order.</summary>
    public (IReadOnlyList<string> Columns, IReadOnlyList<IReadOnlyList<string>> Rows) GetPrintableListing()
    {
        // The eight headers must stay in the same order as the eight cells built for each row
        // below; location and transfer id are not printed.
        var cols = new[]
        {
            Loc.Get("Str_Reports_ColDate"), Loc.Get("Str_Inventory_ColProduct"), Loc.Get("Str_Inventory_ColLot"),
            Loc.Get("Str_Inventory_ColType"), Loc.Get("Str_Purchases_Quantity"), Loc.Get("Str_Inventory_ColStock"),
            Loc.Get("Str_Reports_ColCashier"), Loc.Get("Str_Movements_ColNote")
        };
        // Uses only the rows loaded so far, so pages not yet fetched are absent. Dates are
        // converted to local time, and quantities and stock use two decimals in the current
        // culture.
        var rows = Rows.Select(r => (IReadOnlyList<string>)new[]
        {
            LocalDay.ToLocal(r.CreatedAt).ToString("dd/MM/yy HH:mm", CultureInfo.CurrentCulture), r.ProductName, r.LotCode, r.TypeLabel,
            r.Quantity.ToString("N2", CultureInfo.CurrentCulture), r.ResultingStock.ToString("N2", CultureInfo.CurrentCulture), r.UserName, r.DisplayNote
        }).ToList();
        return (cols, rows);
    }

    [RelayCommand]
    private void NewTransfer()
    {
        // Checked again here, so the command does nothing while fewer than two locations are
        // active or the session lacks the transfer permission.
        if (!CanTransfer) return;
        _transfers.Open(null);
    }

    [RelayCommand]
    private async Task ReprintTransfer(MovementRow row)
    {
        // A null row, or a row without a linked stock transfer, is silently ignored.
        if (row?.TransferId is not { } id) return;
        await _transferPrinter.PrintAsync(id);
    }

    [RelayCommand]
    private void Print()
    {
        var (columns, rows) = GetPrintableListing();
        // The subtitle starts with the print time, then lists only the active filters; the
        // all-types option has a null value and is left out.
        var parts = new List<string> { LocalDay.Now.ToString("dd/MM/yyyy HH:mm", CultureInfo.CurrentCulture) };
        if (SelectedType?.Value is not null) parts.Add(SelectedType.Label);
        if (FromDate is { } f) parts.Add(f.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture));
        if (ToDate is { } t) parts.Add(t.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture));
        var title = Loc.Get("Str_Movements_TabLabel");
        _printService.Print(ListingPrintDocumentBuilder.Build(title, string.Join(" · ", parts), columns, rows, false), title);
    }
}
