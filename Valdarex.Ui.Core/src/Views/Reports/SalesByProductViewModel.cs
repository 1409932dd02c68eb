/*
 * Runs a sales-by-product report screen. The user sets dates, a shift, a cashier, a category, a
 * sort order and some toggles, and SalesByProductReport builds the rows from those choices. The
 * rows are then shaped into table views with per-column cells, money totals, a top-ten bar chart,
 * an optional ticket list for one row and a printable listing. InitializeAsync fills the choice
 * lists, restores remembered filters and only then sets _ready and loads. After that, each filter
 * change passes through Changed, Remember and _loads, while sort and chart toggles only re-run
 * Present over the last build. Columns drives both the screen cells and the print, so the two stay
 * aligned.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using Valdarex.Auth.Abstractions;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Enums;
using Valdarex.POS;
using Valdarex.POS.Abstractions;
using Valdarex.POS.Enums;
using Valdarex.Ui.Core.Controls;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Services.Printing;
using Valdarex.Ui.Core.ViewModels;
using Valdarex.Ui.Core.Views.Locations;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Valdarex.Ui.Core.Views.Reports;

/// <summary>What sold — of the sales in the range, optionally narrowed to a shift/cashier,
/// each product or category with its quantity, the tickets containing it, the revenue, and
/// (of a permitted user) the cost and margin. Compare with the preceding
/// period; show only what was not sold. The rows hold nothing but what <see cref="SalesByProductReport"/>
/// computed. The ticket list appears only on demand, for one row, and is capped.</summary>
public partial class SalesByProductViewModel : ObservableObject, IDisposable
{
    /// <summary>How many products top the bar chart; the rows may number more.</summary>
    public const int TopCount = 10;

    /// <summary>How many tickets the drill-down asks for — the list is capped, and says so.</summary>
    public const int TicketsShown = 200;

    private readonly SalesByProductReport _report;
    private readonly ISaleRepository _saleRepository;
    private readonly IShiftRepository _shiftRepository;
    private readonly IUserRepository _userRepository;
    private readonly ICategoryRepository _categoryRepository;
    private readonly ISessionService _session;
    private readonly IPrintService _printService;
    private readonly ILocalizationService _loc;
    private readonly INavigationService _navigation;
    private readonly IDialogService _dialogs;
    private readonly ISettingsRepository _settings;
    /// <summary>
    /// Optional. Without it the shift list is never narrowed to the viewed place, even when a place
    /// is chosen.
    /// </summary>
    private readonly ICashRegisterRepository? _registerRepository;
    /// <summary>
    /// Optional. When null there is no place subscription, no place label and no location in the
    /// request.
    /// </summary>
    private readonly ViewingLocation? _locations;
    /// <summary>
    /// Every load passes through here: RunLatest for filter and place changes, RunAsync for the
    /// first load and ReloadAsync.
    /// </summary>
    private readonly SerialReload _loads = new();
    /// <summary>
    /// Optional. When null nothing is recalled at start and Remember writes nothing.
    /// </summary>
    private readonly ReportsFilterMemory? _memory;
    /// <summary>
    /// Kept so Dispose can unsubscribe the same delegate instance that was subscribed.
    /// </summary>
    private Action? _placeHandler;
    /// <summary>
    /// Set by Dispose. It is checked after awaiting the place load and in OnPlaceChanged, so a
    /// closed view neither subscribes nor reloads.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// False until InitializeAsync has set every recalled value. While false, filter changes only
    /// refresh Subtitle. LoadShiftChoicesAsync clears it briefly while it refills its lists.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// Set once, at the end of InitializeAsync. Before that, Remember writes nothing.
    /// </summary>
    private bool _remembering;

    /// <summary>
    /// Rows of the last build in the report's order. Present re-sorts and re-charts them without a
    /// reload.
    /// </summary>
    private IReadOnlyList<SalesByProductRow> _built = [];
    /// <summary>
    /// Source of the totals. Before the first load it is null, so the net reads 0.00 and the others
    /// read "—".
    /// </summary>
    private SalesByProductResult? _result;

    public SalesByProductViewModel(
        SalesByProductReport report,
        ISaleRepository saleRepo,
        IShiftRepository shiftRepo,
        IUserRepository userRepo,
        ICategoryRepository categoryRepo,
        ISessionService session,
        IPrintService printService,
        ILocalizationService loc,
        INavigationService navigation,
        IDialogService dialogs,
        ISettingsRepository settings,
        ICashRegisterRepository? registerRepo = null,
        ViewingLocation? locations = null,
        ReportsFilterMemory? memory = null)
    {
        _report = report;
        _saleRepository = saleRepo;
        _shiftRepository = shiftRepo;
        _userRepository = userRepo;
        _categoryRepository = categoryRepo;
        _session = session;
        _printService = printService;
        _loc = loc;
        _navigation = navigation;
        _dialogs = dialogs;
        _settings = settings;
        _registerRepository = registerRepo;
        _locations = locations;
        _memory = memory;
    }

    public ViewingLocation? Locations => _locations;

    /// <summary>
    /// Rebuilt from scratch on each Present.
    /// </summary>
    public ObservableCollection<SalesByProductView> Rows { get; } = [];
    public ObservableCollection<SalesByProductBar> Bars { get; } = [];
    /// <summary>
    /// Filled only by ShowTickets and emptied by CloseTickets.
    /// </summary>
    public ObservableCollection<SalesByProductTicketRow> Tickets { get; } = [];

    /// <summary>
    /// The first entry has a null ShiftId and stands for all shifts.
    /// </summary>
    public ObservableCollection<ShiftFilterOption> ShiftOptions { get; } = [];
    /// <summary>
    /// The entry with Guid.Empty stands for all cashiers, and it is sent as null wherever a filter
    /// is built.
    /// </summary>
    public ObservableCollection<ChoiceOption> CashierOptions { get; } = [];
    public ObservableCollection<ChoiceOption> CategoryOptions { get; } = [];
    public ObservableCollection<SortOption> SortOptions { get; } = [];

    public string Title => _loc.Get("Str_SalesByProduct_Title");
    /// <summary>
    /// Read from the session on each call. Print checks it again before printing.
    /// </summary>
    public bool CanPrint => _session.Can("reports.export");

    /// <summary>A user without the profit permission has no cost column and no cost totals.</summary>
    public bool CanSeeCost => ProfitPresentation.CanSee(_session);

    /// <summary>A listing has no line to narrow its tickets to — the drill-down is for rows.</summary>
    public bool CanDrill => !ByCategory && !Unsold;

    /// <summary>The unsold listing has neither a chart nor totals.</summary>
    public bool ShowChart => Bars.Count > 0 && !Unsold;
    /// <summary>
    /// Derived from Rows, so Present raises its change after refilling them.
    /// </summary>
    public bool ShowTotals => !Unsold && Rows.Count > 0;

    /// <summary>
    /// Both dates start at today, giving a one-day range until a snapshot or the user changes them.
    /// </summary>
    [ObservableProperty] private DateTime? _dateFrom = Valdarex.Ui.Core.Formatting.LocalDay.Today;
    [ObservableProperty] private DateTime? _dateTo = Valdarex.Ui.Core.Formatting.LocalDay.Today;
    /// <summary>One shift, or all of them.</summary>
    [ObservableProperty] private ShiftFilterOption? _selectedShift;
    /// <summary>
    /// The entry with Guid.Empty is "all" and is left out of Subtitle and of the request.
    /// </summary>
    [ObservableProperty] private ChoiceOption? _selectedCashier;
    /// <summary>One category, or all of them.</summary>
    [ObservableProperty] private ChoiceOption? _selectedCategory;
    /// <summary>The list's order; the first choice is the revenue, highest first.</summary>
    [ObservableProperty] private SortOption? _selectedSort;
    /// <summary>
    /// Groups the rows by category. Code, category, unit, stock and coverage columns drop out, and
    /// the ticket drill-down is disabled.
    /// </summary>
    [ObservableProperty] private bool _byCategory;
    /// <summary>
    /// Adds the net and quantity change columns against the preceding period.
    /// </summary>
    [ObservableProperty] private bool _compare;
    /// <summary>
    /// Switches to the not-sold listing, which has only identity and stock columns, no chart, no
    /// totals and no drill-down.
    /// </summary>
    [ObservableProperty] private bool _unsold;
    /// <summary>
    /// Only takes effect with CanSeeCost. Otherwise the chart and its title stay on net.
    /// </summary>
    [ObservableProperty] private bool _chartByProfit;

    /// <summary>
    /// True for the whole of LoadAsync, including when it throws.
    /// </summary>
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string _errorMessage = string.Empty;
    [ObservableProperty] private string _totalNetText = string.Empty;
    [ObservableProperty] private string _totalCostText = string.Empty;
    [ObservableProperty] private string _totalProfitText = string.Empty;
    [ObservableProperty] private string _totalMarginText = string.Empty;
    [ObservableProperty] private string _atCostText = string.Empty;
    [ObservableProperty] private string _ticketsTitle = string.Empty;
    [ObservableProperty] private bool _hasTickets;
    [ObservableProperty] private string _ticketsNote = string.Empty;

    /// <summary>
    /// Joins the date range, place label, chosen shift, cashier and category, and an unsold marker
    /// with " · ". Any "all" choice is left out. With only dates and a category chosen it reads
    /// "from - to · category".
    /// </summary>
    public string Subtitle
    {
        get
        {
            var parts = new List<string>
            {
                $"{DateFrom?.ToString("d", CultureInfo.CurrentCulture)} - {DateTo?.ToString("d", CultureInfo.CurrentCulture)}",
            };
            if (_locations?.Label is { Length: > 0 })
            {
                parts.Add(_locations.Label);
            }
            if (SelectedShift is { ShiftId: not null })
            {
                parts.Add(SelectedShift.Label);
            }
            if (SelectedCashier is { } && SelectedCashier.Id != Guid.Empty)
            {
                parts.Add(SelectedCashier.Label);
            }
            if (SelectedCategory is { } && SelectedCategory.Id != Guid.Empty)
            {
                parts.Add(SelectedCategory.Label);
            }
            if (Unsold)
            {
                parts.Add(_loc.Get("Str_SalesByProduct_Unsold"));
            }
            return string.Join(" · ", parts);
        }
    }

    /// <summary>
    /// Dates, shift, cashier and category all go through Changed, which reloads and remembers.
    /// </summary>
    partial void OnDateFromChanged(DateTime? value) => Changed();
    partial void OnDateToChanged(DateTime? value) => Changed();
    partial void OnSelectedShiftChanged(ShiftFilterOption? value) => Changed();
    partial void OnSelectedCashierChanged(ChoiceOption? value) => Changed();
    partial void OnSelectedCategoryChanged(ChoiceOption? value) => Changed();

    /// <summary>
    /// Sort needs no reload: Present re-sorts _built.
    /// </summary>
    partial void OnSelectedSortChanged(SortOption? value)
    {
        if (_ready)
        {
            Present();
        }
    }

    /// <summary>
    /// Drilling depends on this flag, so any open ticket list is closed before the reload.
    /// </summary>
    partial void OnByCategoryChanged(bool value)
    {
        OnPropertyChanged(nameof(CanDrill));
        CloseTickets();
        Changed();
    }

    partial void OnCompareChanged(bool value) => Changed();

    /// <summary>
    /// The unsold listing cannot drill, so the ticket list is closed here as well.
    /// </summary>
    partial void OnUnsoldChanged(bool value)
    {
        OnPropertyChanged(nameof(CanDrill));
        CloseTickets();
        Changed();
    }

    /// <summary>
    /// The chart reads a different value, but the built rows stay the same, so there is only a
    /// re-present.
    /// </summary>
    partial void OnChartByProfitChanged(bool value)
    {
        if (_ready)
        {
            Present();
        }
    }

    /// <summary>
    /// Subtitle is refreshed even before _ready, so the header follows values set during
    /// InitializeAsync. Loads and writes to memory wait for _ready.
    /// </summary>
    private void Changed()
    {
        OnPropertyChanged(nameof(Subtitle));
        if (!_ready)
        {
            return;
        }
        Remember();
        // Failures from the load reach ShowError instead of the caller.
        _loads.RunLatest(LoadAsync, ShowError);
    }

    /// <summary>
    /// Saves the current filters under the signed-in user. It skips when remembering is not yet on,
    /// when there is no memory, when the user is Guid.Empty, or when either date is empty.
    /// </summary>
    private void Remember()
    {
        // Someone else is at this shared screen — their working set does not
        // rewrite the day book's.
        if (!_remembering || _memory is null || _session.UserId == Guid.Empty
            || DateFrom is not { } from || DateTo is not { } to)
        {
            return;
        }
        // Only dates, shift, cashier, category and ByCategory are kept. Compare, Unsold and the
        // sort are not part of the snapshot, and "all" choices are stored as null.
        _memory.RememberProducts(new ReportsFilterMemory.ProductSalesSnapshot(
            _session.UserId, from, to,
            SelectedShift?.ShiftId,
            SelectedCashier is { } c && c.Id != Guid.Empty ? c.Id : null,
            SelectedCategory is { } k && k.Id != Guid.Empty ? k.Id : null,
            ByCategory));
    }

    /// <summary>
    /// The order matters. Sort options, the place and its subscription, categories, recalled
    /// values, then shift and cashier choices are all set while _ready is false, so none of those
    /// assignments starts a load. One load follows at the end.
    /// </summary>
    public async Task InitializeAsync()
    {
        var orgId = _session.OrganizationId;
        // Filled only on the first call. A later call keeps the existing sort options and
        // selection.
        if (SortOptions.Count == 0)
        {
            SortChoices.AddBoth(SortOptions, _loc, "net", "Str_SalesByProduct_ColNet", SortKind.Number);
            SortChoices.AddBoth(SortOptions, _loc, "quantity", "Str_SalesByProduct_ColQuantity", SortKind.Number);
            SortChoices.AddBoth(SortOptions, _loc, "tickets", "Str_SalesByProduct_ColTickets", SortKind.Number);
            // Cost, profit and margin orders are offered only to a user who may see cost.
            if (CanSeeCost)
            {
                SortChoices.AddBoth(SortOptions, _loc, "cost", "Str_SalesByProduct_ColCost", SortKind.Number);
                SortChoices.AddBoth(SortOptions, _loc, "profit", "Str_SalesByProduct_ColProfit", SortKind.Number);
                SortChoices.AddBoth(SortOptions, _loc, "margin", "Str_SalesByProduct_ColMargin", SortKind.Number);
            }
            SortChoices.AddBoth(SortOptions, _loc, "change", "Str_SalesByProduct_ColVsNet", SortKind.Number);
            SortChoices.AddBoth(SortOptions, _loc, "name", "Str_SalesByProduct_ColProduct", SortKind.Text);
            SortChoices.AddBoth(SortOptions, _loc, "code", "Str_SalesByProduct_ColCode", SortKind.Text);
            SortChoices.AddBoth(SortOptions, _loc, "category", "Str_SalesByProduct_ColCategory", SortKind.Text);
            SortChoices.AddBoth(SortOptions, _loc, "unit", "Str_SalesByProduct_ColUnit", SortKind.Text);
            // The default is net, highest first, matching the "net"/descending fallbacks in
            // LoadAsync and Present.
            SelectedSort = SortOptions.First(o => o.Value == "net" && o.Descending);
        }

        if (_locations is not null)
        {
            // The place is loaded before the rows build or the chip fills.
            await _locations.LoadAsync();
            // If the view was disposed during the await, it stops here without subscribing.
            if (_closed)
            {
                return;
            }
            _placeHandler = OnPlaceChanged;
            _locations.Subscribe(_placeHandler);
        }

        // "All" uses Guid.Empty, which Subtitle, Remember and LoadAsync treat as no category
        // filter.
        var all = new ChoiceOption(Guid.Empty, _loc.Get("Str_Common_All"));
        CategoryOptions.Clear();
        CategoryOptions.Add(all);
        foreach (var category in (await _categoryRepository.GetAllAsync(orgId)).OrderBy(c => c.Name))
        {
            CategoryOptions.Add(new ChoiceOption(category.Id, category.Name));
        }

        var remembered = _memory?.RecallProducts(_session.UserId);
        // Falls back to "all" when nothing is remembered, or when the remembered category is no
        // longer in the list.
        SelectedCategory = CategoryOptions.FirstOrDefault(o => o.Id == remembered?.CategoryId) ?? all;
        // Without a snapshot the dates stay at today and ByCategory stays off.
        if (remembered is not null)
        {
            DateFrom = remembered.DateFrom;
            DateTo = remembered.DateTo;
            ByCategory = remembered.ByCategory;
        }

        // Shift and cashier can only be restored after their lists exist, so the remembered ids
        // are handed in.
        await LoadShiftChoicesAsync(remembered?.ShiftId, remembered?.CashierId);
        // Both flags are turned on only after every recalled value is assigned. None of those
        // assignments caused a load or wrote back to memory.
        _remembering = true;
        _ready = true;
        OnPropertyChanged(nameof(Subtitle));
        // The first load is awaited, so a caller of InitializeAsync sees the rows filled.
        await _loads.RunAsync(LoadAsync);
    }

    private void OnPlaceChanged()
    {
        if (_closed)
        {
            return;
        }
        _loads.RunLatest(PlaceChangedAsync, ShowError);
    }

    /// <summary>
    /// The shift choice resets to all, since the old shift may belong to another place. The cashier
    /// is kept if they are still among the cashiers found.
    /// </summary>
    private async Task PlaceChangedAsync()
    {
        // The place narrows the shifts too: the cashiers are whoever opened one in it.
        await LoadShiftChoicesAsync(null,
            SelectedCashier is { } c && c.Id != Guid.Empty ? c.Id : null);
        await LoadAsync();
    }

    /// <summary>
    /// Shifts are sorted newest first. They are narrowed to the viewed place only when both a
    /// location id and the register repository exist. The cashier list is every user who opened one
    /// of those shifts.
    /// </summary>
    private async Task LoadShiftChoicesAsync(Guid? shiftId, Guid? cashierId)
    {
        var orgId = _session.OrganizationId;

        // Most recent first.
        var shifts = (await _shiftRepository.GetAllAsync(orgId)).OrderByDescending(s => s.OpenedAt).ToList();
        if (_locations?.LocationId is { } place && _registerRepository is not null)
        {
            var registers = await _registerRepository.GetAllAsync(orgId, true);
            var locations = SaleLocations.Build(orgId, shifts, registers);
            shifts = locations.Filter(shifts, place).ToList();
        }
        var names = new Dictionary<Guid, string>();
        foreach (var userId in shifts.Select(s => s.UserId).Distinct())
        {
            // One lookup per distinct user. A user who is not found shows the "N/A" text.
            names[userId] = (await _userRepository.GetByIdAsync(userId))?.Name ?? _loc.Get("Str_Common_NA");
        }

        // Refilling and reselecting the options would raise Changed, so _ready is turned off for
        // the duration and restored to its earlier value at the end.
        var ready = _ready;
        _ready = false;
        ShiftOptions.Clear();
        ShiftOptions.Add(new ShiftFilterOption(null, _loc.Get("Str_Reports_AllShifts")));
        // Only the 100 newest shifts are offered. The cashier list is still built from all
        // filtered shifts, so a cashier can appear whose shifts are not in the list.
        foreach (var shift in shifts.Take(100))
        {
            ShiftOptions.Add(new ShiftFilterOption(shift.Id,
                $"{names[shift.UserId]} — {Valdarex.Ui.Core.Formatting.LocalDay.ToLocal(shift.OpenedAt):dd/MM/yy HH:mm}"));
        }
        // The requested shift is kept only if it is among the offered ones. Otherwise, including
        // when none was requested, the "all" entry is chosen.
        SelectedShift = ShiftOptions.FirstOrDefault(o => shiftId.HasValue && o.ShiftId == shiftId) ?? ShiftOptions[0];

        CashierOptions.Clear();
        CashierOptions.Add(new ChoiceOption(Guid.Empty, _loc.Get("Str_Common_All")));
        // Cashiers are sorted by name after the "all" entry.
        foreach (var (id, name) in names.OrderBy(n => n.Value))
        {
            CashierOptions.Add(new ChoiceOption(id, name));
        }
        SelectedCashier = CashierOptions.FirstOrDefault(o => cashierId.HasValue && o.Id == cashierId) ?? CashierOptions[0];
        _ready = ready;
    }
    public Task ReloadAsync() => _loads.RunAsync(LoadAsync);

    /// <summary>
    /// Both dates default to today, and a reversed pair is swapped, so from the 10th to the 3rd
    /// runs from the 3rd to the 10th. "All" choices are sent as null. Errors propagate to _loads,
    /// and ErrorMessage is cleared only when the build succeeds.
    /// </summary>
    private async Task LoadAsync()
    {
        IsLoading = true;
        try
        {
            var from = (DateFrom ?? Valdarex.Ui.Core.Formatting.LocalDay.Today).Date;
            var to = (DateTo ?? Valdarex.Ui.Core.Formatting.LocalDay.Today).Date;
            if (to < from)
            {
                (from, to) = (to, from);
            }

            // CanSeeCost goes with the filters, and the current sort and culture go along too.
            _result = await _report.BuildAsync(new SalesByProductRequest(
                _session.OrganizationId, from, to,
                SelectedShift?.ShiftId,
                SelectedCashier is { } c && c.Id != Guid.Empty ? c.Id : null,
                _locations?.LocationId,
                SelectedCategory is { } cat && cat.Id != Guid.Empty ? cat.Id : null,
                ByCategory, CanSeeCost,
                Compare, Unsold,
                SelectedSort?.Value ?? "net",
                SelectedSort?.Descending ?? true,
                CultureInfo.CurrentCulture));
            // Kept so that sort and chart toggles can re-present without asking the report again.
            _built = _result.Rows;

            Present();
            ErrorMessage = string.Empty;
            // The place label may have changed since the last load, so the header is refreshed.
            OnPropertyChanged(nameof(Subtitle));
        }
        finally
        {
            IsLoading = false;
        }
    }

    private void ShowError(Exception ex) => ErrorMessage = _loc.Get("Str_Common_Error") + ": " + ex.Message;
    /// <summary>
    /// Two decimals, grouped in the current culture, for example 1234.5 becomes "1,234.50" in
    /// en-US.
    /// </summary>
    private static string Money(decimal v) => v.ToString("N2", CultureInfo.CurrentCulture);

    /// <summary>A line new to the period reads "new" instead of dividing by nothing.</summary>
    private string Percent(decimal? change, bool isNew)
    {
        if (isNew)
        {
            return _loc.Get("Str_SalesByProduct_New");
        }
        if (change is null)
        {
            return Compare ? "—" : string.Empty;
        }
        // A change of 0.125 reads "↑ 12.5%" in en-US, and -0.03 reads "↓ 3.0%". The sign goes into
        // the arrow and the number is shown as its absolute value.
        var arrow = change > 0 ? "↑" : change < 0 ? "↓" : "=";
        return $"{arrow} {Math.Abs(change.Value).ToString("P1", CultureInfo.CurrentCulture)}";
    }

    /// <summary>
    /// Turns one built row into display text. Missing cost, profit, margin, stock or coverage reads
    /// "—". Up and Down are both false when NetChange is null.
    /// </summary>
    private SalesByProductView ViewOf(SalesByProductRow r)
    {
        var culture = CultureInfo.CurrentCulture;
        // A free-lines row carries no translated name — the catalogs carry the word.
        var name = r.IsFreeLines ? _loc.Get("Str_SalesByProduct_FreeLines")
            : ByCategory && r.Name.Length == 0 ? _loc.Get("Str_SalesByProduct_Uncategorized")
            : r.Name;
        static string Unknown(decimal? v, Func<decimal, string> show) => v is null ? "—" : show(v.Value);
        return new SalesByProductView(r,
            Code: r.Code,
            Name: name,
            Category: r.Category,
            Unit: r.Unit,
            Quantity: CatalogTextFormat.Quantity(r.Quantity, culture),
            Tickets: r.Tickets.ToString(culture),
            Net: Money(r.Net),
            Share: r.Share.ToString("P1", culture),
            Cost: Unknown(r.Cost, Money),
            Profit: Unknown(r.Profit, Money),
            Margin: Unknown(r.Margin, m => m.ToString("P1", culture)),
            NetChange: Percent(r.NetChange, r.IsNew),
            QuantityChange: Percent(r.QuantityChange, r.IsNew),
            Stock: r.Stock is { } s ? CatalogTextFormat.Quantity(s, culture) : "—",
            Coverage: r.CoverageDays is { } days ? string.Format(culture, _loc.Get("Str_SalesByProduct_DaysFormat"), Math.Round(days, 1)) : "—",
            Up: r.NetChange > 0m,
            Down: r.NetChange < 0m);
    }

    /// <summary>
    /// Works only from _built and _result, so it never touches the repositories. Rows, totals and
    /// bars are all rebuilt, and then the derived properties are raised.
    /// </summary>
    private void Present()
    {
        // The screen sorts the rows by the chosen order; the chart reads profit only when
        // asked for and permitted.
        var byProfit = ChartByProfit && CanSeeCost;
        // The print carries the listing as it reads right here.
        var rows = SalesByProductReport.Sort(
            _built, SelectedSort?.Value ?? "net", SelectedSort?.Descending ?? true,
            CultureInfo.CurrentCulture);
        // Read once, so every row's cells come from the same column list.
        var columns = Columns;
        Rows.Clear();
        foreach (var row in rows)
        {
            // Cells follow the columns shown — asked in this order, so a print lines up
            // column for column with the screen's ColumnDefinitions.
            var view = ViewOf(row);
            // A copy of the view with its Cells filled. The view's other values stay the same.
            Rows.Add(view with
            {
                Cells = [.. columns.Select(c => new SalesByProductCell(c.Text(view), c.Width, c.Right))],
            });
        }

        TotalNetText = Money(_result?.Net ?? 0m);
        TotalCostText = _result?.Cost is { } cost ? Money(cost) : "—";
        TotalProfitText = _result?.Profit is { } profit ? Money(profit) : "—";
        TotalMarginText = _result?.Margin is { } margin ? margin.ToString("P1", CultureInfo.CurrentCulture) : "—";
        // Shown only when some net was sold at cost. Otherwise the text stays empty.
        AtCostText = _result is { AtCostNet: > 0m } atCost ? Money(atCost.AtCostNet) + " · " + _loc.Get("Str_Sales_AtCost") : string.Empty;

        Bars.Clear();
        // The chart reads the net by default; the profit read is a person's to choose.
        var chartOf = (SalesByProductRow r) => byProfit ? r.Profit : r.Net;
        // The chart ignores the chosen sort. It takes rows with a positive value (null, zero and
        // negative are left out), highest first, ties broken by name ignoring case, at most
        // TopCount.
        var liners = _built.Where(r => chartOf(r) is > 0m).OrderByDescending(chartOf).ThenBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase).Take(TopCount).ToList();
        // The first bar sets the scale. Values of 500 and 125 give bar lengths of 1.0 and 0.25.
        var maximum = liners.Count == 0 ? 0m : liners.Max(r => chartOf(r)!.Value);
        foreach (var row in liners)
        {
            var view = ViewOf(row);
            Bars.Add(new SalesByProductBar(view.Name, Money(chartOf(row)!.Value),
                maximum > 0m ? (double)(chartOf(row)!.Value / maximum) : 0));
        }
        // These properties are computed from state that Present just changed, so bindings must be
        // told.
        OnPropertyChanged(nameof(ShowChart));
        OnPropertyChanged(nameof(ShowTotals));
        OnPropertyChanged(nameof(CanDrill));
        OnPropertyChanged(nameof(Columns));
        OnPropertyChanged(nameof(ChartTitle));
    }

    public string ChartTitle => _loc.Get(
        ChartByProfit && CanSeeCost ? "Str_SalesByProduct_ChartProfit" : "Str_SalesByProduct_ChartSales");

    /// <summary>The columns the table shows — for the rows and the printed listing alike.</summary>
    public IReadOnlyList<SalesByProductColumn> Columns
    {
        get
        {
            var columns = new List<SalesByProductColumn>();
            if (!ByCategory)
            {
                columns.Add(new SalesByProductColumn(_loc.Get("Str_SalesByProduct_ColCode"), v => v.Code, false, 110));
            }
            columns.Add(new SalesByProductColumn(
                _loc.Get(ByCategory ? "Str_SalesByProduct_ColCategory" : "Str_SalesByProduct_ColProduct"),
                v => v.Name, false, 230));
            if (!ByCategory)
            {
                columns.Add(new SalesByProductColumn(_loc.Get("Str_SalesByProduct_ColCategory"), v => v.Category, false, 140));
            }
            if (!ByCategory)
            {
                columns.Add(new SalesByProductColumn(_loc.Get("Str_SalesByProduct_ColUnit"), v => v.Unit, false, 60));
            }
            // The unsold listing ends with stock, with no sales, cost or change columns.
            if (Unsold)
            {
                columns.Add(new SalesByProductColumn(_loc.Get("Str_SalesByProduct_ColStock"), v => v.Stock, true, 110));
                return columns;
            }
            columns.Add(new SalesByProductColumn(_loc.Get("Str_SalesByProduct_ColQuantity"), v => v.Quantity, true, 110));
            columns.Add(new SalesByProductColumn(_loc.Get("Str_SalesByProduct_ColTickets"), v => v.Tickets, true, 110));
            columns.Add(new SalesByProductColumn(_loc.Get("Str_SalesByProduct_ColNet"), v => v.Net, true, 110));
            columns.Add(new SalesByProductColumn(_loc.Get("Str_SalesByProduct_ColShare"), v => v.Share, true, 110));
            if (CanSeeCost)
            {
                columns.Add(new SalesByProductColumn(_loc.Get("Str_SalesByProduct_ColCost"), v => v.Cost, true, 110));
                columns.Add(new SalesByProductColumn(_loc.Get("Str_SalesByProduct_ColProfit"), v => v.Profit, true, 110));
                columns.Add(new SalesByProductColumn(_loc.Get("Str_SalesByProduct_ColMargin"), v => v.Margin, true, 110));
            }
            if (Compare)
            {
                columns.Add(new SalesByProductColumn(_loc.Get("Str_SalesByProduct_ColVsNet"), v => v.NetChange, true, 110));
                columns.Add(new SalesByProductColumn(_loc.Get("Str_SalesByProduct_ColVsQuantity"), v => v.QuantityChange, true, 110));
            }
            if (!ByCategory) // stock and coverage belong to one product, not a category folder
            {
                columns.Add(new SalesByProductColumn(_loc.Get("Str_SalesByProduct_ColStock"), v => v.Stock, true, 110));
                columns.Add(new SalesByProductColumn(_loc.Get("Str_SalesByProduct_ColCoverage"), v => v.Coverage, true, 110));
            }
            return columns;
        }
    }

    /// <summary>
    /// Needs a row with a Key and CanDrill. It uses the same date handling as LoadAsync, turned
    /// into a UTC range by LocalDay.RangeUtc. Shift, cashier and place apply, but the category slot
    /// is left null. The old list is cleared only after the fetch succeeds, so a failure keeps it
    /// and shows the error.
    /// </summary>
    [RelayCommand]
    private async Task ShowTickets(SalesByProductView? row)
    {
        if (row?.Key is not { } productId || !CanDrill)
        {
            return;
        }

        try
        {
            var from = (DateFrom ?? Valdarex.Ui.Core.Formatting.LocalDay.Today).Date;
            var to = (DateTo ?? Valdarex.Ui.Core.Formatting.LocalDay.Today).Date;
            if (to < from) { (from, to) = (to, from); }
            var range = Valdarex.Ui.Core.Formatting.LocalDay.RangeUtc(from, to);
            var (measureFromUtc, measureToUtc) = range;
            var orgId = _session.OrganizationId;
            var filter = new ProductSalesFilter(orgId, measureFromUtc, measureToUtc,
                SelectedShift?.ShiftId,
                SelectedCashier is { } c && c.Id != Guid.Empty ? c.Id : null,
                _locations?.LocationId,
                null);
            var tickets = await _saleRepository.GetProductTicketsAsync(filter, productId, TicketsShown);

            // Quantities are shown in the product's unit.
            var culture = CultureInfo.CurrentCulture;
            Tickets.Clear();
            foreach (var ticket in tickets)
            {
                Tickets.Add(new SalesByProductTicketRow(
                    ticket.Sale.Id, Valdarex.Ui.Core.Services.SalePresentation.Number(ticket.Sale),
                    ticket.Sale.DeliveredAt is { } at ? Valdarex.Ui.Core.Formatting.LocalDay.ToLocal(at).ToString("g", culture) : string.Empty,
                    CatalogTextFormat.Quantity(ticket.Quantity, culture), Money(ticket.Amount)));
            }
            TicketsTitle = string.Format(culture, _loc.Get("Str_SalesByProduct_TicketsTitle"), row.Name);
            // Capped and saying so.
            TicketsNote = row.Source.Tickets > Tickets.Count
                ? string.Format(culture, _loc.Get("Str_SalesByProduct_TicketsCapped"), Tickets.Count, row.Source.Tickets)
                : string.Empty;
            HasTickets = true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            ShowError(ex);
        }
    }

    [RelayCommand]
    private void CloseTickets()
    {
        HasTickets = false;
        Tickets.Clear();
    }

    /// <summary>Opens the sale behind one ticket row.</summary>
    [RelayCommand]
    private async Task OpenTicket(SalesByProductTicketRow? ticket)
    {
        if (ticket is null)
        {
            return;
        }
        try
        {
            await _dialogs.ShowSaleDetailAsync(ticket.SaleId, null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            ShowError(ex);
        }
    }

    /// <summary>
    /// Puts the saved business name, when there is one, in front of the subtitle. The body is
    /// rebuilt from Rows through the same Columns. The total row, when shown, is the last one and
    /// is printed bold.
    /// </summary>
    public async Task<PrintDocumentModel> GetPrintableListingAsync()
    {
        var business = (await _settings.GetAsync(_session.OrganizationId, "app", "business_name"))?.Payload;
        var description = string.IsNullOrWhiteSpace(business) ? Subtitle : business + " · " + Subtitle;
        // The columns the screen shows, in its order and with its alignment.
        var cols = Columns;
        // Each cell is recomputed from the column's text function, so the print carries exactly
        // the screen's columns and order.
        var body = Rows.Select(r => (IReadOnlyList<string>)[.. cols.Select(c => c.Text(r))]).ToList();
        if (ShowTotals)
        {
            // The total row is blank but for its label and the money columns.
            var total = new string[cols.Count];
            Array.Fill(total, string.Empty);
            SetTotal(cols, total, _loc.Get("Str_SalesByProduct_ColNet"), TotalNetText);
            SetTotal(cols, total, _loc.Get("Str_SalesByProduct_ColCost"), TotalCostText);
            SetTotal(cols, total, _loc.Get("Str_SalesByProduct_ColProfit"), TotalProfitText);
            SetTotal(cols, total, _loc.Get("Str_SalesByProduct_ColMargin"), TotalMarginText);
            // The first column is always code, product or category, never a money column, so the
            // label overwrites no total.
            total[0] = _loc.Get("Str_SalesByProduct_Total");
            body.Add(total);
        }

        return new PrintDocumentModel(
        [
            new PrintHeading(Title),
            new PrintParagraph(description),
            new PrintTable(
                [.. cols.Select(c => c.Header)],
                body,
                ColumnAlignments: [.. cols.Select(c => c.Right ? PrintAlign.Right : PrintAlign.Left)],
                BoldRows: ShowTotals ? new[] { body.Count - 1 } : null),
        ], true);
    }

    /// <summary>
    /// Matches by localized header text. When the cost, profit or margin columns are absent,
    /// nothing matches and those cells stay blank.
    /// </summary>
    private static void SetTotal(IReadOnlyList<SalesByProductColumn> cols, string[] total, string header, string text)
    {
        for (var i = 0; i < cols.Count; i++)
        {
            if (cols[i].Header == header)
            {
                total[i] = text;
            }
        }
    }

    [RelayCommand(CanExecute = nameof(CanPrint))]
    private async Task Print()
    {
        // The permission is checked again at run time before the listing is built.
        if (CanPrint)
        {
            _printService.Print(await GetPrintableListingAsync(), Title);
        }
    }

    [RelayCommand]
    private void Back() => _navigation.NavigateTo<ReportsHubViewModel>();

    /// <summary>
    /// Marks the view closed and unsubscribes from the place, so later place changes do nothing
    /// here.
    /// </summary>
    public void Dispose()
    {
        _closed = true;
        if (_placeHandler is not null)
        {
            _locations?.Unsubscribe(_placeHandler);
        }
        _placeHandler = null;
        GC.SuppressFinalize(this);
    }
}
