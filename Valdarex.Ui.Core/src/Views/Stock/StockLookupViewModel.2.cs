/*
 * Lists the products that track stock and match the search text, each with its ledger total, and
 * opens one product's detail: stock by place, its lots and its latest movements. InitializeAsync
 * loads every location name once, marks the view ready and runs the first search. After that, each
 * SearchText change starts a search that is not awaited, and every search drops its results if the
 * text changed while it was reading. Submitting a code or scanning one opens the detail directly,
 * Close empties it, and NotifyDetail raises the computed properties whenever Selected changes.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Inventory;
using Valdarex.Inventory.Abstractions;
using Valdarex.Inventory.Entities;
using Valdarex.Inventory.Enums;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Valdarex.Ui.Core.Views.Stock;

public partial class StockLookupViewModel(IProductRepository productRepo, ILocationRepository locationRepo,
    ILotRepository lotRepo, ILotMovementRepository movementRepo, IDialogService dialogService,
    ISessionService session, ILocalizationService loc) : ObservableObject
{
    /// <summary>
    /// Caps the Movements list at ten entries, taken in the order GetByProductAsync returns them.
    /// </summary>
    private const int LastMovements = 10;

    readonly IProductRepository _productRepo = productRepo;
    readonly ILocationRepository _locationRepo = locationRepo;
    readonly ILotRepository _lotRepo = lotRepo;
    readonly ILotMovementRepository _movementRepo = movementRepo;
    readonly IDialogService _dialogService = dialogService;
    readonly ISessionService _session = session;
    readonly ILocalizationService _loc = loc;

    /// <summary>
    /// Maps location id to name; PlaceOf shows "?" for an id that is not in it.
    /// </summary>
    Dictionary<Guid, string> _placeNames = [];
    /// <summary>
    /// Until InitializeAsync sets this, typing starts no search.
    /// </summary>
    bool _initialized;

    [ObservableProperty]
    string _searchText = string.Empty;

    [ObservableProperty]
    string _statusMessage = string.Empty;

    [ObservableProperty]
    StockLookupRow? _selected;

    public ObservableCollection<StockLookupRow> Results { get; } = [];

    public ObservableCollection<StockPlaceRow> Places { get; } = [];

    public ObservableCollection<StockLotRow> Lots { get; } = [];

    public ObservableCollection<StockMovementRow> Movements { get; } = [];

    public bool CanLookup => _session.Can("inventory.view");

    public bool HasSelection => Selected != null;

    public bool IsListing => Selected == null;

    public bool HasSeveralPlaces => Places.Count > 1;

    public string SelectedName => Selected?.Name ?? string.Empty;

    public string SelectedTotalText => Selected?.TotalText ?? string.Empty;

    public string StaleNote => _loc.Get("Str_Stock_StaleNote");

    public async Task InitializeAsync()
    {
        var locations = await _locationRepo.GetAllAsync(_session.OrganizationId);
        _placeNames = locations.ToDictionary(l => l.Id, l => l.Name);
        // Set only once the names are loaded; the call below runs the first search with the
        // current text.
        _initialized = true;
        await SearchAsync();
    }

    partial void OnSearchTextChanged(string value)
    {
        // The search is not awaited, so overlapping searches are resolved by the text checks
        // inside SearchAsync.
        if (_initialized) _ = SearchAsync();
    }

    async Task SearchAsync()
    {
        var orgId = _session.OrganizationId;
        var query = SearchText.Trim();
        var products = await _productRepo.SearchAsync(orgId, query);
        // Keeps at most 30 stock-tracked products, in the order the repository returned them.
        var found = products.Where(p => p.TracksStock).Take(30).ToList();
        // Compares with the live text after each await. For example, a search for "ab" that
        // finishes after the user typed "abc" is thrown away.
        if (!string.Equals(query, SearchText.Trim(), StringComparison.Ordinal)) return; // llegó una nueva búsqueda
        var totals = await _movementRepo.SumQuantityByProductsAsync(orgId, [.. found.Select(p => p.Id)]);
        if (!string.Equals(query, SearchText.Trim(), StringComparison.Ordinal)) return;
        Results.Clear();
        foreach (var p in found)
            Results.Add(new StockLookupRow(p, totals.GetValueOrDefault(p.Id)));
        // The not-found note shows only when nothing matched a non-empty query.
        StatusMessage = found.Count == 0 && query.Length > 0
            ? string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_Stock_NotFound"), query)
            : string.Empty;
    }

    [RelayCommand]
    async Task SubmitSearch()
    {
        var query = SearchText.Trim();
        if (query.Length == 0) return;
        await LookUpCodeAsync(query);
    }

    [RelayCommand]
    async Task Scan()
    {
        var code = await _dialogService.ShowBarcodeScanDialogAsync();
        if (!string.IsNullOrWhiteSpace(code)) await LookUpCodeAsync(code.Trim());
    }

    async Task LookUpCodeAsync(string code)
    {
        var product = await _productRepo.GetByBarcodeAsync(_session.OrganizationId, code);
        // An unknown code, or a product that does not track stock, only sets the note and leaves
        // any open detail as it is.
        if (product == null || !product.TracksStock)
        {
            StatusMessage = string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_Stock_NotFound"), code);
            return;
        }
        StatusMessage = string.Empty;
        // The total is read for this one product only, before the detail is built.
        var total = await _movementRepo.SumQuantityByProductAsync(_session.OrganizationId, product.Id);
        await OpenAsync(new StockLookupRow(product, total));
    }

    [RelayCommand]
    async Task Open(StockLookupRow? row)
    {
        if (row != null) await OpenAsync(row);
    }

    [RelayCommand]
    void Close()
    {
        Selected = null;
        Places.Clear();
        Lots.Clear();
        Movements.Clear();
        NotifyDetail();
    }

    async Task OpenAsync(StockLookupRow row)
    {
        var orgId = _session.OrganizationId;
        var defaultId = DefaultLocation.IdFor(orgId);
        // Movements with no location (Guid.Empty) count at the organization's default location,
        // and an unknown id shows as "?".
        string PlaceOf(Guid id) => _placeNames.GetValueOrDefault(id == Guid.Empty ? defaultId : id, "?");
        // Convención Guid.Empty: los movimientos de ventas y el lote de
        // contabilidad no llevan local — van al Principal.
        Guid Where(LotMovement m) => m.LocationId == Guid.Empty ? defaultId : m.LocationId;

        // The ledger is read once, so places, lots and latest movements all come from the same
        // list.
        var movements = await _movementRepo.GetByProductAsync(orgId, row.Product.Id);
        var lotsById = (await _lotRepo.GetByProductAsync(orgId, row.Product.Id)).ToDictionary(l => l.Id);

        Places.Clear();
        // Groups movements by location. For example, +5 with no location and +3 at the default
        // location form one row of 8 under the default's name. Rows are sorted by place name.
        foreach (var place in movements.GroupBy(Where)
                     .Select(g => new StockPlaceRow(PlaceOf(g.Key), g.Sum(m => m.Quantity)))
                     .OrderBy(p => p.Place))
            Places.Add(place);

        Lots.Clear();
        // Each lot's stock is the sum of its movements. A lot with no movements is absent from
        // this map and shows 0 below.
        var byLot = movements.GroupBy(m => m.LotId).ToDictionary(g => g.Key, g => g.Sum(m => m.Quantity));
        // Newest lots come first, and lots created at the same time are ordered by code.
        foreach (var lot in lotsById.Values.OrderByDescending(l => l.CreatedAt).ThenBy(l => l.Code))
            Lots.Add(new StockLotRow(lot.Code, lot.CreatedAt, byLot.GetValueOrDefault(lot.Id)));

        Movements.Clear();
        foreach (var m in movements.Take(LastMovements))
            Movements.Add(new StockMovementRow(m.CreatedAt, TypeLabel(m.Type),
                lotsById.GetValueOrDefault(m.LotId)?.Code ?? "?", PlaceOf(Where(m)), m.Quantity));

        // Selected is set after the collections are filled, so the detail appears complete.
        // NotifyDetail is needed because the detail properties are computed and do not raise
        // changes themselves.
        Selected = row;
        NotifyDetail();
    }

    void NotifyDetail()
    {
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(IsListing));
        OnPropertyChanged(nameof(HasSeveralPlaces));
        OnPropertyChanged(nameof(SelectedName));
        OnPropertyChanged(nameof(SelectedTotalText));
    }

    /// <summary>
    /// A movement type not listed here shows the not-applicable label.
    /// </summary>
    string TypeLabel(LotMovementType type) => _loc.Get(type switch
    {
        LotMovementType.Entry => "Str_Inventory_TypeEntry",
        LotMovementType.Sale => "Str_Inventory_TypeSale",
        LotMovementType.Cancellation => "Str_Inventory_TypeCancellation",
        LotMovementType.Correction => "Str_Inventory_TypeCorrection",
        LotMovementType.Transfer => "Str_Inventory_TypeTransfer",
        LotMovementType.WriteOff => "Str_Inventory_TypeWriteOff",
        _ => "Str_Common_NA"
    });
}
