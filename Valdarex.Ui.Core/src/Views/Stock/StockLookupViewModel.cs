/*
 * Counts stock per product and place and shows it as a filterable listing, or as one product's
 * detail. Products and per-place sums are read from the store and cached; when the chosen day is
 * past, the sums are cut at that day's end. Filter, search and sort changes rebuild the rows,
 * columns and counts from that cache without a new query. Changing the day or a remote change
 * re-queries through a version token, so only the latest read is painted. Initialization fills the
 * selectors with recounting suppressed, then loads once and may open a handed-off product. Opening
 * a product reads its movement history and lots separately, and print and export reuse whatever
 * the last rebuild left in Columns, Results and the listing.
 */
using System.Collections.ObjectModel;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Inventory;
using Valdarex.Inventory.Abstractions;
using Valdarex.Inventory.Entities;
using Valdarex.Inventory.Enums;
using Valdarex.Ui.Core.Controls;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Services.Export;
using Valdarex.Ui.Core.Services.Printing;
using Valdarex.Ui.Core.Views.Locations;
using Valdarex.Ui.Core.Views.Reports;
using Valdarex.Ui.Core.Views.Search;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Valdarex.Ui.Core.Views.Stock;

/// <summary>
/// The stock lookup as of a chosen day: how
/// much of each product sits where, filterable by place, category,
/// state and searched code, with one product's places, lots and
/// latest movements.
///
/// The aggregation is <see cref="StockListing"/>'s; a past day is a
/// read of the movement ledger cut at that day's close.
/// </summary>
public partial class StockLookupViewModel : ObservableObject, IRemoteChangesAware
{
    private readonly IProductRepository _productRepo;
    private readonly ILocationRepository _locationRepo;
    private readonly ILotRepository _lotRepo;
    private readonly ILotMovementRepository _movementRepo;
    private readonly IDialogService _dialogService;
    private readonly ISessionService _session;
    private readonly ILocalizationService _loc;
    /// <summary>
    /// The nullable services are optional constructor arguments; each one left null switches off
    /// its feature: search handoff, navigation back, categories, printing, export, and the business
    /// name on prints.
    /// </summary>
    private readonly ISearchHandoff? _searchHandoff;
    private readonly INavigationService? _navigation;
    private readonly ICategoryRepository? _categoryRepo;
    private readonly IPrintService? _printService;
    private readonly IFilePicker? _filePicker;
    private readonly Catalog.Abstractions.ISettingsRepository? _settings;

    /// <summary>The latest entries shown with a product's stock.</summary>
    private const int LastMovements = 10;

    // The listing's column widths.
    private const double ProductWidth = 240;
    private const double CodeWidth = 130;
    private const double CategoryWidth = 150;
    private const double UnitWidth = 70;
    private const double QuantityWidth = 110;

    /// <summary>
    /// Holds every location's name, inactive ones included, so movements at a retired place still
    /// resolve in PlaceName; only active places go into _places.
    /// </summary>
    private Dictionary<Guid, string> _placeNames = [];
    private Dictionary<Guid, string> _categoryNames = [];
    /// <summary>
    /// Active places with the organization's default location first and the rest by name; this
    /// order fixes both the per-place columns and the place selector.
    /// </summary>
    private List<StockListingPlace> _places = [];

    /// <summary>The counted state, kept between filtering and sorting.</summary>
    private IReadOnlyList<Product> _products = [];
    /// <summary>
    /// Per product and place totals from the ledger, cut at the chosen day; Apply reads them
    /// together with _products on every filter change.
    /// </summary>
    private IReadOnlyList<ProductPlaceQuantity> _sums = [];
    /// <summary>
    /// The last built listing; ExportCells reads its rows, so the export matches the last Apply and
    /// not a fresh count.
    /// </summary>
    private StockListingResult? _listing;

    /// <summary>The listing's rows, one per product.</summary>
    public ObservableCollection<StockLookupRow> Results { get; } = [];

    /// <summary>The open product's stock by place.</summary>
    public ObservableCollection<StockPlaceRow> Places { get; } = [];

    /// <summary>The lots behind that product, each with its code and stock.</summary>
    public ObservableCollection<StockLotRow> Lots { get; } = [];

    /// <summary>The product's last entries.</summary>
    public ObservableCollection<StockMovementRow> Movements { get; } = [];

    /// <summary>
    /// Three counts (in stock, out of stock, negative) taken from the last built listing; they are
    /// printed on one line above the table.
    /// </summary>
    public ObservableCollection<ReportKpi> Kpis { get; } = [];

    /// <summary>The category selector: every category plus an 'all'
    /// state.</summary>
    public ObservableCollection<ChoiceOption> CategoryOptions { get; } = [];

    /// <summary>The place selector: every place plus an 'all' state.</summary>
    public ObservableCollection<ChoiceOption> PlaceOptions { get; } = [];

    /// <summary>The states that can be asked for.</summary>
    public ObservableCollection<StockStateChoice> StateOptions { get; } = [];

    /// <summary>The sorts — ascending and descending.</summary>
    public ObservableCollection<SortOption> SortOptions { get; } = [];

    /// <summary>The listing's columns, rebuilt with every recount: per
    /// place when no single place is chosen.</summary>
    public IReadOnlyList<ReportColumn> Columns { get; private set; } = [];

    /// <summary>
    /// Both rights are checked against the session on every read; CanPrint also gates export
    /// through CanExport.
    /// </summary>
    public bool CanLookup => _session.Can("inventory.view");
    public bool CanPrint => _session.Can("reports.export");

    /// <summary>One product open: its places and the lots behind them.</summary>
    public bool HasSelection => Selected != null;
    /// <summary>
    /// The listing and the detail are mutually exclusive; a non-null Selected means the detail is
    /// shown.
    /// </summary>
    public bool IsListing => Selected == null;

    /// <summary>The roll-up earns its place with two places to choose from.</summary>
    public bool HasSeveralPlaces => Places.Count > 1;

    /// <summary>The per-place columns earn their place with two places
    /// to choose from.</summary>
    public bool HasPlaceFilter => _places.Count > 1;
    /// <summary>
    /// Derived from Results, so Apply raises its change by hand after refilling the rows.
    /// </summary>
    public bool HasRows => Results.Count > 0;

    // The open product's facts as the detail presents them. Bound on
    // their own so re-opening the same product still re-renders.
    public string SelectedName => Selected?.Name ?? string.Empty;
    /// <summary>
    /// These read Selected's own values, so NotifyDetail must raise them whenever Selected is
    /// replaced.
    /// </summary>
    public string SelectedTotalText => Selected?.TotalText ?? string.Empty;

    /// <summary>
    /// A fixed localized note, not tied to any state here; it is read again on each get.
    /// </summary>
    public string StaleNote => _loc.Get("Str_Stock_StaleNote");

    /// <summary>The counting day's ceiling: now.</summary>
    public DateTime MaxAsOf => LocalDay.Today;

    /// <summary>
    /// A null AsOf counts as today, and the time part is dropped, so every day comparison here
    /// works on whole days.
    /// </summary>
    private DateTime AsOfDay => (AsOf ?? LocalDay.Today).Date;

    /// <summary>
    /// Only a day before today is past; a future AsOf never gets here because OnAsOfChanged clamps
    /// it to today.
    /// </summary>
    public bool IsPast => AsOfDay < LocalDay.Today;
    public string PastNote => IsPast ? _loc.Get("Str_Stock_AsOfNote") : string.Empty;
    public bool HasPastNote => IsPast;

    /// <summary>The lookup face's title: the counting day, always — today
    /// by default, an earlier day once the selector says so.</summary>
    public string Title => string.Format(
        System.Globalization.CultureInfo.CurrentCulture,
        _loc.Get("Str_Stock_ReportTitle"),
        AsOfDay.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.CurrentCulture));

    /// <summary>The filters the listing was asked with, in words — so the
    /// print and the export say what they show without the face.</summary>
    public string Subtitle
    {
        // Built on every read from the current selectors, not from the last count, so it follows
        // the filters even before Apply runs.
        get
        {
            // Guid.Empty is the 'all' option's id. A named place is shown by its label; 'all
            // places' is spelled out only when there are several places, and with a single place
            // nothing is added.
            var parts = new List<string>();
            if (SelectedPlace?.Id is { } place && place != Guid.Empty)
                parts.Add(SelectedPlace.Label);
            else if (HasPlaceFilter)
                parts.Add(_loc.Get("Str_Stock_AllPlaces"));

            // Each active filter adds one part. For example, place Store B, category Drinks, state
            // 'Out of stock' and search abc give: Store B · Drinks · Out of stock · "abc". 'All'
            // choices and an empty search add nothing, so with no filters the subtitle is empty.
            if (SelectedCategory?.Id is { } category && category != Guid.Empty)
                parts.Add(SelectedCategory.Label);
            if (SelectedState is { Value: not StockState.All } state)
                parts.Add(state.Label);
            if (SearchText.Trim().Length > 0)
                parts.Add($"\"{SearchText.Trim()}\"");
            return string.Join(" · ", parts);
        }
    }

    /// <summary>
    /// A remote change reloads only after initialization and only while the listing is shown, so an
    /// open product's detail is never swapped out under the user.
    /// </summary>
    public bool CanReloadAfterRemoteChanges => _initialized && Selected == null;

    public Task ReloadAfterRemoteChangesAsync() => ReloadAsync();

    /// <summary>
    /// Only the first seven services are required; the rest default to null, and each feature
    /// checks for its service before use.
    /// </summary>
    public StockLookupViewModel(
        IProductRepository productRepo,
        ILocationRepository locationRepo,
        ILotRepository lotRepo,
        ILotMovementRepository movementRepo,
        IDialogService dialogService,
        ISessionService session,
        ILocalizationService loc,
        ISearchHandoff? searchHandoff = null,
        INavigationService? navigation = null,
        ICategoryRepository? categoryRepo = null,
        IPrintService? printService = null,
        IFilePicker? filePicker = null,
        Catalog.Abstractions.ISettingsRepository? settings = null)
    {
        _productRepo = productRepo;
        _locationRepo = locationRepo;
        _lotRepo = lotRepo;
        _movementRepo = movementRepo;
        _dialogService = dialogService;
        _session = session;
        _loc = loc;
        _searchHandoff = searchHandoff;
        _navigation = navigation;
        _categoryRepo = categoryRepo;
        _printService = printService;
        _filePicker = filePicker;
        _settings = settings;
    }

    public async Task InitializeAsync()
    {
        try
        {
            // While _filling is set, the generated change handlers skip Apply, so setting each
            // selector below does not recount against a half-filled set of filters.
            _filling = true;
            var orgId = _session.OrganizationId;
            // The root is the organization's default location; it sorts first among places and
            // absorbs movements that carry no location.
            var root = DefaultLocation.IdFor(orgId);
            var locations = await _locationRepo.GetAllAsync(orgId);
            _placeNames = locations.ToDictionary(l => l.Id, l => l.Name);
            _places = locations
                .Where(l => l.Active)
                .OrderBy(l => l.Id == root ? 0 : 1)
                .ThenBy(l => l.Name)
                .Select(l => new StockListingPlace(l.Id, l.Name))
                .ToList();

            // With no category repository there are no categories, so the selector holds only
            // 'all' and every row's category name comes from an empty lookup.
            var categories = _categoryRepo == null
                ? Array.Empty<Category>()
                : await _categoryRepo.GetAllAsync(orgId);
            _categoryNames = categories.ToDictionary(c => c.Id, c => c.Name);

            CategoryOptions.Clear();
            CategoryOptions.Add(new ChoiceOption(Guid.Empty, _loc.Get("Str_Stock_AllCategories")));
            // Only active categories were fetched, and the Active check is applied again; they are
            // ordered by name, ignoring case, in the current culture.
            foreach (var c in categories.Where(c => c.Active).OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase))
                CategoryOptions.Add(new ChoiceOption(c.Id, c.Name));
            SelectedCategory = CategoryOptions[0];

            PlaceOptions.Clear();
            PlaceOptions.Add(new ChoiceOption(Guid.Empty, _loc.Get("Str_Stock_AllPlaces")));
            foreach (var place in _places)
                PlaceOptions.Add(new ChoiceOption(place.Id, place.Name));
            SelectedPlace = PlaceOptions[0];

            StateOptions.Clear();
            StateOptions.Add(new StockStateChoice(StockState.All, _loc.Get("Str_Stock_StateAll")));
            StateOptions.Add(new StockStateChoice(StockState.InStock, _loc.Get("Str_Stock_StateInStock")));
            StateOptions.Add(new StockStateChoice(StockState.OutOfStock, _loc.Get("Str_Stock_StateOut")));
            StateOptions.Add(new StockStateChoice(StockState.Negative, _loc.Get("Str_Stock_StateNegative")));
            // In stock is the default state; Apply also falls back to it when no state is
            // selected.
            SelectedState = StateOptions[1]; // in stock: what is sold and costs money to hold

            SortOptions.Clear();
            SortChoices.AddBoth(SortOptions, _loc, "name", "Str_Common_SortFieldName", SortKind.Text);
            SortChoices.AddBoth(SortOptions, _loc, "code", "Str_Stock_SortFieldCode", SortKind.Text);
            SortChoices.AddBoth(SortOptions, _loc, "category", "Str_Common_SortFieldCategory", SortKind.Text);
            SortChoices.AddBoth(SortOptions, _loc, "quantity", "Str_Common_SortFieldQuantity", SortKind.Number);
            SelectedSort = SortOptions[0];

            // Set while _filling is on, so OnAsOfChanged returns at once and the single reload
            // below is the only query.
            AsOf = LocalDay.Today; // what is in stock right now
        }
        finally
        {
            // Reset in finally so that a failed fill does not leave every later filter change
            // silenced; the exception still propagates, and _initialized stays false.
            _filling = false;
        }

        // Initialized only after the selectors are complete; ReloadAsync and the change handlers
        // do nothing before this point.
        _initialized = true;
        await ReloadAsync();

        // A product code pasted into another face: the program's one
        // lookup is this one, and it shows the product right away.
        if (_searchHandoff?.TakePending(SearchTarget.StockLookup) is { Id: { } id })
        {
            // A product id handed over from another screen is resolved to the product that holds
            // its stock, and opened only if that product tracks stock. The placeholder row's
            // totals are replaced by OpenAsync.
            var product = await _productRepo.GetByIdAsync(id);
            var holder = await HolderOfAsync(product);
            if (holder is { TracksStock: true })
                await OpenAsync(new StockLookupRow(holder, 0));
        }
    }

    /// <summary>Recounts the listing for the current filters.
    /// Reentrancy-safe, as the other lookups are: every filter change
    /// requests one, and certainty about the final result is what
    /// counts — without the token a superseded count finishing last
    /// would paint stale pages, which is exactly what this guard
    /// forbids.</summary>
    public async Task ReloadAsync()
    {
        // Calls made before initialization are ignored; InitializeAsync runs the first load
        // itself.
        if (!_initialized) return;
        // Every call takes a new version number. A call whose reads finish after a newer call has
        // started drops its results, so the last request always wins.
        var version = ++_sumsVersion;
        IsLoading = true;
        try
        {
            var orgId = _session.OrganizationId;
            var products = await _productRepo.GetAllAsync(orgId);
            // With no cut, the sums cover the whole ledger, which is today's stock.
            var sums = await _movementRepo.SumQuantityByProductAndLocationAsync(orgId, CutUtc());
            // Superseded: a newer reload owns the screen, so this one leaves products, sums and
            // the error message alone.
            if (version != _sumsVersion) return;

            _products = products;
            _sums = sums;
            ErrorMessage = string.Empty;
            Apply();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // On failure the previous listing stays on screen with the error shown above it;
            // cancellation is not caught here.
            ErrorMessage = _loc.Get("Str_Common_Error") + ": " + ex.Message;
        }
        finally
        {
            // Only the newest reload clears the busy flag, so an older call finishing first cannot
            // hide the indicator while a newer one is still reading.
            if (version == _sumsVersion) IsLoading = false;
        }
    }

    /// <summary>The instant the counted day ends, UTC; none for today.</summary>
    private DateTime? CutUtc() => IsPast ? LocalDay.RangeUtc(AsOfDay, AsOfDay).Item2 : (DateTime?)null;

    /// <summary>
    /// Rebuilds the listing, columns, rows, counts and status from the cached products and sums. It
    /// never queries the store, which is why filter changes are cheap.
    /// </summary>
    private void Apply()
    {
        var org = _session.OrganizationId;
        var root = DefaultLocation.IdFor(org);
        // The 'all' options carry Guid.Empty and become null here, meaning no filter on category
        // or place.
        var filter = new StockListingFilter(
            SearchText,
            SelectedCategory?.Id is { } category && category != Guid.Empty ? category : null,
            SelectedPlace?.Id is { } place && place != Guid.Empty ? place : null,
            SelectedState?.Value ?? StockState.InStock);

        // With no sort selected, the listing is sorted by name ascending, so it is always in some
        // order.
        var sort = SelectedSort != null
            ? new StockListingSort(SelectedSort.Value, SelectedSort.Descending)
            : new StockListingSort("name", false);

        _listing = StockListing.Build(
            _products, _sums, _places, _categoryNames, root,
            filter, sort, StringComparer.CurrentCultureIgnoreCase);

        // Per-place columns appear only when no single place is chosen and there are at least two
        // places. With three places that gives 4 + 3 + 1 = 8 columns with a Total column; with one
        // place chosen it gives 5 columns with a Quantity column.
        var perPlace = filter.PlaceId == null && _places.Count > 1;
        var columns = new List<ReportColumn>
        {
            new(_loc.Get("Str_Stock_ColProduct"), ProductWidth, Right: false),
            new(_loc.Get("Str_Stock_ColCode"), CodeWidth, Right: false),
            new(_loc.Get("Str_Stock_ColCategory"), CategoryWidth, Right: false),
            new(_loc.Get("Str_Stock_ColUnit"), UnitWidth, Right: false),
        };
        if (perPlace)
            columns.AddRange(_places.Select(pl => new ReportColumn(pl.Name, QuantityWidth, Right: true)));
        columns.Add(new ReportColumn(_loc.Get(perPlace ? "Str_Stock_ColTotal" : "Str_Stock_ColQuantity"),
            QuantityWidth, Right: true));
        // Columns must be set before the rows are built, because ToRow reads Columns to size each
        // cell.
        Columns = columns;

        Results.Clear();
        foreach (var row in _listing.Rows)
            Results.Add(ToRow(row, perPlace));

        Kpis.Clear();
        Kpis.Add(new ReportKpi(_loc.Get("Str_Stock_StateInStock"), _listing.InStock.ToString("N0", System.Globalization.CultureInfo.CurrentCulture)));
        Kpis.Add(new ReportKpi(_loc.Get("Str_Stock_StateOut"), _listing.OutOfStock.ToString("N0", System.Globalization.CultureInfo.CurrentCulture)));
        Kpis.Add(new ReportKpi(_loc.Get("Str_Stock_StateNegative"), _listing.Negative.ToString("N0", System.Globalization.CultureInfo.CurrentCulture)));

        var code = SearchText.Trim();
        // The not-found note shows only when a search is typed and nothing matches; an empty
        // listing with no search shows no note.
        StatusMessage = _listing.Rows.Count == 0 && code.Length > 0
            ? string.Format(System.Globalization.CultureInfo.CurrentCulture,
                _loc.Get("Str_Stock_NotFound"), code)
            : string.Empty;
        // Columns and the derived properties are not generated observables, so their changes are
        // raised by hand once the rebuild is done.
        OnPropertyChanged(nameof(Columns));
        OnPropertyChanged(nameof(HasRows));
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(Subtitle));
        OnPropertyChanged(nameof(IsPast));
        OnPropertyChanged(nameof(PastNote));
        OnPropertyChanged(nameof(HasPastNote));
        OnPropertyChanged(nameof(HasPlaceFilter));
        // Both commands depend on Results.Count through CanExport, so they must re-check after the
        // rows change.
        ExportExcelCommand.NotifyCanExecuteChanged();
        PrintCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Builds one row's cells with widths and alignment taken by position from Columns. It assumes
    /// PerPlace holds one value per column between Unit and the last column; otherwise the cell
    /// count and column count would not match.
    /// </summary>
    private StockLookupRow ToRow(StockListingRow r, bool perPlace)
    {
        string Q(decimal v) => CatalogTextFormat.Quantity(v, System.Globalization.CultureInfo.CurrentCulture);

        var cols = Columns;
        var texts = new List<string>
        {
            r.Product.Name,
            r.Product.Barcode ?? string.Empty,
            r.CategoryName,
            r.Product.UnitOfMeasure?.Abbreviation ?? string.Empty,
        };
        if (perPlace) texts.AddRange(r.PerPlace.Select(Q));
        texts.Add(Q(r.Quantity));

        // The last cell is flagged; in the listing it is always the total or quantity column.
        var cells = texts.Select((t, i) => new ReportCell(t, cols[i].Width, cols[i].Right,
                Bold: i == texts.Count - 1))
            .ToList();
        return new StockLookupRow(r.Product, r.Total, r.Quantity, cells);
    }

    /// <summary>The sellable product a scanned code belongs to: its own,
    /// or the product its pack is of.</summary>
    private async Task<Product?> HolderOfAsync(Product? product)
        => product?.PackOfProductId is { } campaign
            ? await _productRepo.GetByIdAsync(campaign)
            : product;

    [RelayCommand]
    private async Task SubmitSearch()
    {
        // An empty search does not look anything up; typing has already filtered the listing
        // through OnSearchTextChanged.
        var code = SearchText.Trim();
        if (code.Length == 0) return;
        await LookUpCodeAsync(code);
    }

    [RelayCommand]
    private async Task Scan()
    {
        // A cancelled or blank scan does nothing.
        var code = await _dialogService.ShowBarcodeScanDialogAsync();
        if (!string.IsNullOrWhiteSpace(code))
            await LookUpCodeAsync(code.Trim());
    }

    private async Task LookUpCodeAsync(string code)
    {
        // The code is matched exactly by barcode, and a pack's code resolves to the product it is
        // a pack of.
        var product = await HolderOfAsync(
            await _productRepo.GetByBarcodeAsync(_session.OrganizationId, code));
        // Codes that are unknown or belong to a product that does not track stock do not open a
        // detail.
        if (product is not { TracksStock: true })
        {
            // If the code is just the current search text and the listing already shows rows, the
            // rows already answer it, so no not-found note is set.
            if (Results.Count > 0 && code == SearchText.Trim()) return; // the same code retyped
            StatusMessage = string.Format(System.Globalization.CultureInfo.CurrentCulture,
                _loc.Get("Str_Stock_NotFound"), code);
            return;
        }

        StatusMessage = string.Empty;
        await OpenAsync(new StockLookupRow(product, 0));
    }

    [RelayCommand]
    private async Task Open(StockLookupRow? row)
    {
        // A null row, for example from an empty click, is ignored.
        if (row == null) return;
        await OpenAsync(row);
    }

    [RelayCommand]
    private void Close()
    {
        // Clearing the detail collections along with Selected means a later open never shows a
        // previous product's places, lots or movements.
        Selected = null;
        Places.Clear();
        Lots.Clear();
        Movements.Clear();
        NotifyDetail();
    }

    [RelayCommand]
    private void Back()
    {
        // Back first closes an open product, and only from the listing leaves for the reports hub;
        // with no navigation service it does nothing.
        if (HasSelection)
            Close();
        else
            _navigation?.NavigateTo<ReportsHubViewModel>();
    }

    /// <summary>
    /// Builds one product's detail from its full movement history, filtered to the counting day.
    /// The places, lots and total all come from that one filtered list, so they always agree with
    /// each other.
    /// </summary>
    private async Task OpenAsync(StockLookupRow row)
    {
        var orgId = _session.OrganizationId;
        var root = DefaultLocation.IdFor(orgId);
        var cut = CutUtc();

        // The day's movements, resolved against its lots: the roll-up per
        // place is the same sum of them that the product's total is, and
        // the ledger is read once for both.
        var history = await _movementRepo.GetByProductAsync(orgId, row.Product.Id);
        // Today has no cut, so MaxValue keeps every entry; a past day keeps entries up to that
        // day's end.
        var until = cut ?? DateTime.MaxValue;
        var movements = history.Where(m => m.CreatedAt <= until).ToList();
        var cores = (await _lotRepo.GetByProductAsync(orgId, row.Product.Id)).ToDictionary(l => l.Id);
        // Per-lot stock is the sum of that lot's entries up to the cut, and a lot with no entries
        // is missing from this map.
        var perLot = movements.GroupBy(m => m.LotId)
            .ToDictionary(g => g.Key, g => g.Sum(m => m.Quantity));

        Places.Clear();
        // Entries without a location are grouped with the root place, and the root key is passed
        // to PlaceName as Guid.Empty, which maps back to the root's name, so both end up in one
        // row. Places are sorted by name.
        foreach (var place in movements
                     .GroupBy(m => m.LocationId == Guid.Empty ? root : m.LocationId)
                     .Select(g => new StockPlaceRow(
                         PlaceName(g.Key == root ? Guid.Empty : g.Key),
                         g.Sum(m => m.Quantity)))
                     .OrderBy(p => p.Place))
            Places.Add(place);

        Lots.Clear();
        // For today every lot is listed, showing 0 when it has no entries. For a past day only
        // lots with entries up to the cut are listed, so lots created later do not appear.
        foreach (var lot in cores.Values
                     .Where(l => cut == null || perLot.ContainsKey(l.Id))
                     .OrderByDescending(l => l.CreatedAt)
                     .ThenBy(l => l.Code))
            Lots.Add(new StockLotRow(lot.Code, lot.CreatedAt,
                perLot.GetValueOrDefault(lot.Id),
                lot.ManufacturedOn, lot.ExpiresOn));

        Movements.Clear();
        // At most LastMovements entries are shown, taken in the order the history came back in. A
        // lot that is no longer known shows as "?".
        foreach (var movement in movements.Take(LastMovements))
            Movements.Add(new StockMovementRow(movement.CreatedAt, TypeLabel(movement.Type),
                cores.GetValueOrDefault(movement.LotId)?.Code ?? "?",
                PlaceName(movement.LocationId), movement.Quantity));

        var total = movements.Sum(m => m.Quantity);
        // The detail's total and quantity are both the sum of the filtered entries; the cells are
        // carried over from the row that was opened.
        Selected = new StockLookupRow(row.Product, total, total, row.Cells);
        NotifyDetail();
    }

    /// <summary>
    /// The detail's bindings are all computed properties, so each one is raised here whenever
    /// Selected or Places change.
    /// </summary>
    private void NotifyDetail()
    {
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(IsListing));
        OnPropertyChanged(nameof(HasSeveralPlaces));
        OnPropertyChanged(nameof(SelectedName));
        OnPropertyChanged(nameof(SelectedTotalText));
    }

    /// <summary>
    /// A place's name: entries without a place count at the root place,
    /// and a place no longer known shows as "?".
    /// </summary>
    private string PlaceName(Guid id) =>
        _placeNames.GetValueOrDefault(id == Guid.Empty ? DefaultLocation.IdFor(_session.OrganizationId) : id, "?");

    /// <summary>
    /// Print and export require the export right and at least one row in the listing.
    /// </summary>
    private bool CanExport => CanPrint && Results.Count > 0;

    /// <summary>What the printed listing consists of: the rows the face
    /// shows, under the title, the business name with the filters (the
    /// filters alone when no business name is set) and the counts.</summary>
    public async Task<PrintDocumentModel> GetPrintableListingAsync()
    {
        // With no settings repository, or no stored value, there is no business name and the print
        // shows only the filters.
        var businessName = _settings == null ? null
            : (await _settings.GetAsync(_session.OrganizationId, "app", "business_name"))?.Payload;
        var subtitle = Subtitle;
        // Both parts are joined with " · ". For example, a business name Shop with subtitle Drinks
        // gives Shop · Drinks. The business name stands alone when there are no filters, and the
        // subtitle stands alone when there is no business name.
        var context = string.IsNullOrWhiteSpace(businessName)
            ? subtitle
            : string.IsNullOrEmpty(subtitle) ? businessName : businessName + " · " + subtitle;

        var columns = Columns;
        // The printed cells are the formatted texts the screen shows, not the raw numbers, so the
        // print matches the listing exactly.
        var rows = Results.Select(r => (IReadOnlyList<string>)
            new List<string>(r.Cells.Select(c => c.Text))).ToList();

        // Block order: title, context line if any, counts line, the past-day note when the day is
        // past, then the table with right-aligned quantity columns.
        var blocks = new List<PrintBlock> { new PrintHeading(Title) };
        if (context.Length > 0) blocks.Add(new PrintParagraph(context));
        blocks.Add(new PrintParagraph(string.Join("   ", Kpis.Select(k => $"{k.Label}: {k.Value}"))));
        if (IsPast) blocks.Add(new PrintParagraph(PastNote));
        blocks.Add(new PrintTable(
            new List<string>(columns.Select(c => c.Header)),
            rows,
            ColumnAlignments: new List<PrintAlign>(columns.Select(c => c.Right ? PrintAlign.Right : PrintAlign.Left))));
        return new PrintDocumentModel(blocks);
    }

    [RelayCommand(CanExecute = nameof(CanExport))]
    private async Task Print()
    {
        // CanExport is checked again because the command can run after the rows have changed;
        // without a print service nothing happens.
        if (CanExport && _printService != null) _printService.Print(await GetPrintableListingAsync(), Title);
    }

    /// <summary>The listing's numbers as typed cells, quantities as
    /// numbers so the spreadsheet sums them. Per place when the places
    /// filter is open, like the columns.</summary>
    public IReadOnlyList<IReadOnlyList<XlsxCell>> ExportCells()
    {
        // The base layout is four text columns plus one quantity column, which makes five.
        // Anything more means Apply added per-place columns, so the export includes them too.
        var perPlace = Columns.Count > 5; // the places filter is open
        IReadOnlyList<IReadOnlyList<XlsxCell>> rows =
            (_listing?.Rows ?? (IReadOnlyList<StockListingRow>)Array.Empty<StockListingRow>()).Select(row =>
            {
                var cells = new List<XlsxCell>
                {
                    XlsxCell.OfText(row.Product.Name),
                    XlsxCell.OfText(row.Product.Barcode),
                    XlsxCell.OfText(row.CategoryName),
                    XlsxCell.OfText(row.Product.UnitOfMeasure?.Abbreviation),
                };
                // Quantities are written as numbers, not formatted text, so the spreadsheet can
                // add them up; the text columns may be null.
                if (perPlace) cells.AddRange(row.PerPlace.Select(XlsxCell.OfNumber));
                cells.Add(XlsxCell.OfNumber(row.Quantity));
                return (IReadOnlyList<XlsxCell>)cells;
            }).ToList();
        return rows;
    }

    [RelayCommand(CanExecute = nameof(CanExport))]
    private async Task ExportExcel()
    {
        // Without the export right, without rows or without a file picker, nothing happens.
        if (!CanExport || _filePicker == null) return;
        try
        {
            // The suggested name combines the counting day as yyyyMMdd with the current time as
            // HHmm, so two exports of the same day get different names.
            var path = await _filePicker.PickFileToSaveAsync(
                "Excel (*.xlsx)|*.xlsx",
                $"Existencias_{AsOfDay:yyyyMMdd}_{LocalDay.Now:HHmm}.xlsx");
            // A null path means the picker was cancelled, and nothing is written.
            if (path == null) return;

            // The headers come from the same Columns that ExportCells measures, so headers and
            // cells line up.
            XlsxWriter.Write(path, Title,
                Columns.Select(c => c.Header).ToList(),
                ExportCells());
            ErrorMessage = string.Empty;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A write failure is shown on screen and not thrown; a previous export's error is
            // cleared by the next successful one.
            ErrorMessage = _loc.Get("Str_ReportTable_ExportExcelError") + ": " + ex.Message;
        }
    }

    /// <summary>The label for what an entry did.</summary>
    private string TypeLabel(LotMovementType type) => _loc.Get(type switch
    {
        LotMovementType.Entry => "Str_Inventory_TypeEntry",
        LotMovementType.Sale => "Str_Inventory_TypeSale",
        LotMovementType.Cancellation => "Str_Inventory_TypeCancellation",
        LotMovementType.Correction => "Str_Inventory_TypeCorrection",
        LotMovementType.Transfer => "Str_Inventory_TypeTransfer",
        LotMovementType.WriteOff => "Str_Inventory_TypeWriteOff",
        _ => "Str_Common_NA"
    });

    /// <summary>
    /// Typing refilters the cached counts on every change, without a store query.
    /// </summary>
    partial void OnSearchTextChanged(string value)
    {
        if (_initialized && !_filling) Apply();
    }

    // Filters recount the page in place — no store query. While the
    // selectors are being filled, nothing recounts.
    partial void OnSelectedCategoryChanged(ChoiceOption? value)
    {
        if (_initialized && !_filling) Apply();
    }

    partial void OnSelectedPlaceChanged(ChoiceOption? value)
    {
        if (_initialized && !_filling) Apply();
    }

    partial void OnSelectedStateChanged(StockStateChoice? value)
    {
        if (_initialized && !_filling) Apply();
    }

    partial void OnSelectedSortChanged(SortOption? value)
    {
        if (_initialized && !_filling) Apply();
    }

    partial void OnAsOfChanged(DateTime? value)
    {
        if (_filling) return;
        // A day after today is pulled back to today. Setting AsOf runs this handler again with
        // today's value, which reloads, so this call returns without a second reload.
        if (value.HasValue && value.Value.Date > LocalDay.Today) { AsOf = LocalDay.Today; return; }
        // Unlike the filters, the day changes what the sums cover, so it re-reads the store; the
        // reload is started without awaiting it.
        if (_initialized) _ = ReloadAsync();
    }

    private bool _initialized;
    private bool _filling;
    /// <summary>
    /// Only ReloadAsync increases this, and only a call holding the current value may write results
    /// or clear IsLoading.
    /// </summary>
    private int _sumsVersion;

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    /// <summary>The open product's detail; none is the listing.</summary>
    [ObservableProperty]
    private StockLookupRow? _selected;

    /// <summary>The category selector; none = every category.</summary>
    [ObservableProperty]
    private ChoiceOption? _selectedCategory;

    /// <summary>The place selector; none = every place.</summary>
    [ObservableProperty]
    private ChoiceOption? _selectedPlace;

    /// <summary>What entries to include; <see cref="StockState.InStock"/>
    /// is the default.</summary>
    [ObservableProperty]
    private StockStateChoice? _selectedState;

    /// <summary>Direction and key; the listing is always sorted.</summary>
    [ObservableProperty]
    private SortOption? _selectedSort;

    /// <summary>The counting day — today on open.</summary>
    [ObservableProperty]
    private DateTime? _asOf = LocalDay.Today;

    /// <summary>
    /// Set by ReloadAsync at the start of a load and cleared only by the newest one; Apply does not
    /// touch it.
    /// </summary>
    [ObservableProperty]
    private bool _isLoading;
}
