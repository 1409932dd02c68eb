using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdarex.Auth.Abstractions;
using Valdarex.Ui.Core.Controls;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Mvvm;
using Valdarex.Catalog.Abstractions;
using Valdarex.Inventory.Abstractions;
using Valdarex.Inventory.Entities;
using Valdarex.Inventory.Enums;
using Valdarex.Sync;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Services.Printing;

namespace Valdarex.Ui.Core.Views.Movements;

/// <summary>
/// Read-only audit list of every <see cref="LotMovement"/>, newest
/// first. Paged (50 / press) and filterable by date range and type. Shows the
/// product (via its lot) and the user who made the move.
///
/// Paged from day one: the ledger keeps growing forever — one row per
/// sale plus every recorded entry and adjustment — so this list pages and
/// filters in the database rather than sizing itself with a single
/// "load every movement" query. Lookup tables stay fully loaded (small).
/// </summary>
public partial class MovementsViewModel : PagedListViewModelBase
{
    private readonly ILotMovementRepository _movementRepo;
    private readonly ILotRepository _lotRepo;
    private readonly IProductRepository _productRepo;
    private readonly IUserRepository _userRepo;
    private readonly ISessionService _session;
    private readonly IPrintService _printService;

    /// <summary>Controls the Location column — visible only for a multi-location org.</summary>
    public bool ShowLocations { get; private set; }

    private readonly ILocationRepository _locationRepo;
    private readonly TransferPrinter _transferPrinter;
    private readonly ITransferLauncher _transfers;

    private Dictionary<Guid, Lot> _lotsById = new();
    private Dictionary<Guid, string> _productNames = new();
    private readonly Dictionary<Guid, string> _userNames = new();
    private Dictionary<Guid, string> _locationNames = new();
    private List<Location> _activeLocations = new();

    // ----- Filters (bound from the view) -----
    [ObservableProperty] private DateTime? _fromDate;
    [ObservableProperty] private DateTime? _toDate;
    [ObservableProperty] private MovementTypeOption? _selectedType;
    [ObservableProperty] private SortOption? _selectedSort;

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
        ILocalizationService loc)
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
    }

    public ObservableCollection<MovementRow> Rows { get; } = new();
    public ObservableCollection<MovementTypeOption> TypeOptions { get; } = new();
    public ObservableCollection<SortOption> SortOptions { get; } = new();

    /// <summary>
    /// Whether the operator may register a transfer on demand: the
    /// multi-location feature is on AND the caller's role holds
    /// <c>inventory.transfer</c>. False hides the "New transfer" action
    /// entirely.
    /// </summary>
    public bool CanTransfer => ShowLocations && _session.Can("inventory.transfer");

    public async Task InitializeAsync()
    {
        TypeOptions.Clear();
        TypeOptions.Add(new MovementTypeOption(null, Loc.Get("Str_Movements_FilterAllTypes")));
        TypeOptions.Add(new MovementTypeOption(LotMovementType.Entry, Loc.Get("Str_Inventory_TypeEntry")));
        TypeOptions.Add(new MovementTypeOption(LotMovementType.Sale, Loc.Get("Str_Inventory_TypeSale")));
        TypeOptions.Add(new MovementTypeOption(LotMovementType.Cancellation, Loc.Get("Str_Inventory_TypeCancellation")));
        TypeOptions.Add(new MovementTypeOption(LotMovementType.Adjustment, Loc.Get("Str_Inventory_TypeCorrection")));

        // Active only: a inactive location never appears in this
        // picker — ShowLocations stays driven by the ACTIVE count.
        IReadOnlyList<Location> locations = await _locationRepo.GetAllAsync(_session.OrganizationId);
        _activeLocations = locations.Where(l => l.Active).ToList();
        _locationNames = locations.ToDictionary(l => l.Id, l => l.Name);
        ShowLocations = _activeLocations.Count > 1;
        OnPropertyChanged(nameof(ShowLocations));
        OnPropertyChanged(nameof(CanTransfer));
        if (ShowLocations)
        {
            TypeOptions.Add(new MovementTypeOption(LotMovementType.Transfer,
                Loc.Get("Str_Inventory_TypeTransfer")));
        }

        SelectedType = TypeOptions[0];

        SortOptions.Clear();
        SortChoices.AddBoth(SortOptions, Loc, "createdAt", "Str_Common_SortFieldDate", SortKind.Date);
        SortChoices.AddBoth(SortOptions, Loc, "quantity", "Str_Common_SortFieldQuantity", SortKind.Number);
        SortChoices.AddBoth(SortOptions, Loc, "type", "Str_Common_SortFieldType", SortKind.Text);
        SelectedSort = SortOptions[0];

        // Convenience lookups for names that aren't on the movement row
        // itself. Small tables — fully loading them is fine.
        Guid orgId = _session.OrganizationId;
        IReadOnlyList<Valdarex.Catalog.Entities.Product> products = await _productRepo.GetAllAsync(orgId);
        _productNames = products.ToDictionary(p => p.Id, p => p.Name);
        IReadOnlyList<Lot> lots = await _lotRepo.GetAllAsync(orgId);
        _lotsById = lots.ToDictionary(l => l.Id);

        AutoReload(nameof(FromDate), nameof(ToDate), nameof(SelectedType), nameof(SelectedSort));
        MarkInitialized();
        await ResetAndLoadAsync();
    }

    protected override async Task<(int fetched, int total)> LoadPageAsync(int skip, bool append)
    {
        PagedResult<LotMovement> page = await _movementRepo.GetPageAsync(
            _session.OrganizationId,
            skip,
            PageSize,
            SelectedType?.Value,
            FromDate,
            ToDate?.Date.AddDays(1).AddTicks(-1),
            SelectedSort?.Value,
            SelectedSort?.Descending ?? false);
        if (!append) Rows.Clear();
        await AppendRowsAsync(page.Items);
        return (page.Items.Count, page.TotalCount);
    }

    private async Task AppendRowsAsync(IReadOnlyList<LotMovement> movements)
    {
        // Batch-load the users that actually appear on this page (UserId is
        // NOT NULL on the entity now — no nullable lookup needed; the
        // unknown-user label only covers a row whose UserId somehow doesn't
        // resolve, preserving the earlier display behaviour).
        foreach (Guid userId in movements.Select(m => m.UserId).Distinct())
        {
            if (!_userNames.ContainsKey(userId))
            {
                Valdarex.Auth.Entities.User? u = await _userRepo.GetByIdAsync(userId);
                _userNames[userId] = u?.Name ?? Loc.Get("Str_Common_NA");
            }
        }

        foreach (LotMovement m in movements)
        {
            _lotsById.TryGetValue(m.LotId, out Lot? lot);
            string productName = lot is null
                ? "?"
                : (_productNames.TryGetValue(lot.ProductId, out string? n) ? n : "?");

            Rows.Add(new MovementRow(
                CreatedAt: m.CreatedAt,
                Type: m.Type,
                TypeLabel: TypeLabel(m.Type),
                ProductName: productName,
                LotCode: lot?.Code ?? "?",
                Quantity: m.Quantity,
                ResultingStock: m.ResultingStock,
                UserName: _userNames.GetValueOrDefault(m.UserId, Loc.Get("Str_Common_NA")),
                Note: m.Note,
                LocationName: ShowLocations
                    ? _locationNames.GetValueOrDefault(m.LocationId, string.Empty)
                    : string.Empty,
                TransferId: m.Type == LotMovementType.Transfer
                            && m.ReferenceType == "StockTransfer"
                    ? m.ReferenceId
                    : null));
        }
    }

    private string TypeLabel(LotMovementType type) => type switch
    {
        LotMovementType.Entry => Loc.Get("Str_Inventory_TypeEntry"),
        LotMovementType.Sale => Loc.Get("Str_Inventory_TypeSale"),
        LotMovementType.Cancellation => Loc.Get("Str_Inventory_TypeCancellation"),
        LotMovementType.Adjustment => Loc.Get("Str_Inventory_TypeCorrection"),
        LotMovementType.Transfer => Loc.Get("Str_Inventory_TypeTransfer"),
        LotMovementType.WriteOff => Loc.Get("Str_Inventory_TypeWriteOff"),
        _ => Loc.Get("Str_Common_NA"),
    };

    [RelayCommand]
    private void NewTransfer()
    {
        if (!CanTransfer)
            return;
        _transfers.Open(null);
    }

    [RelayCommand]
    private async Task ReprintTransfer(MovementRow? row)
    {
        // Defensive: the row's transfer-movement id IS the transfer
        // header id only for `Transfer` movements with the transfer
        // reference stamp; the shared batch-trace sibling is skipped so the
        // delivery note is printed once.
        if (row?.TransferId is Guid transferId)
            await _transferPrinter.PrintAsync(transferId);
    }

    /// <summary>
    /// Rebuilds the printable report of the movements currently loaded on
    /// screen, with the same columns as the grid. UI-free: the caller decides
    /// whether to preview, print or export it.
    /// </summary>
    public (IReadOnlyList<string> Columns, IReadOnlyList<IReadOnlyList<string>> Rows) GetPrintableListing()
    {
        string[] columns =
        [
            Loc.Get("Str_Reports_ColDate"),
            Loc.Get("Str_Inventory_ColProduct"),
            Loc.Get("Str_Inventory_ColLot"),
            Loc.Get("Str_Inventory_ColType"),
            Loc.Get("Str_Purchases_Quantity"),
            Loc.Get("Str_Inventory_ColStock"),
            Loc.Get("Str_Reports_ColCashier"),
            Loc.Get("Str_Movements_ColNote"),
        ];
        List<IReadOnlyList<string>> rows = Rows.Select(r => (IReadOnlyList<string>)new[]
        {
            LocalDay.ToLocal(r.CreatedAt).ToString("dd/MM/yy HH:mm"), r.ProductName, r.LotCode, r.TypeLabel,
            r.Quantity.ToString("N2"), r.ResultingStock.ToString("N2"), r.UserName, r.DisplayNote,
        }).ToList();
        return (columns, rows);
    }

    [RelayCommand]
    private void Print()
    {
        (IReadOnlyList<string> columns, IReadOnlyList<IReadOnlyList<string>> rows) = GetPrintableListing();

        // Build a filter summary line so the printed sheet states what period
        // it covers.
        var filterParts = new List<string> { LocalDay.Now.ToString("dd/MM/yyyy HH:mm") };
        if (SelectedType?.Value is { } type)
            filterParts.Add(SelectedType.Label);
        if (FromDate is { } from)
            filterParts.Add(from.ToString("dd/MM/yyyy"));
        if (ToDate is { } to)
            filterParts.Add(to.ToString("dd/MM/yyyy"));

        string title = Loc.Get("Str_Movements_TabLabel");
        _printService.Print(ListingPrintDocumentBuilder.Build(title, string.Join(" · ", filterParts), columns, rows), title);
    }
}
