/*
 * Builds the state of a sales report screen from the delivered sales of a chosen date range.
 * InitializeAsync loads the optional location list, selects the day grouping and its first sort,
 * marks the model ready, then runs the first load. From then on, date, grouping and location
 * changes reload through the shared runner, while sort and chart changes only redraw the stored
 * result. LoadAsync fetches the sales, narrows them to a chosen place, and works out profit only
 * for viewers allowed to see cost. It keeps a DailySalesResult that Present turns into rows, bars
 * and headline texts. Columns is the single layout the rows, the printout and the Excel cells all
 * follow.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Valdarex.Catalog.Abstractions;
using Valdarex.Inventory.Abstractions;
using Valdarex.POS;
using Valdarex.POS.Abstractions;
using Valdarex.POS.Entities;
using Valdarex.Ui.Core.Controls;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Services.Export;
using Valdarex.Ui.Core.Services.Printing;
using Valdarex.Ui.Core.Views.Dashboard;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdarex.Ui.Core.Views;

namespace Valdarex.Ui.Core.Views.Reports;

/// <summary>
/// What a range sold, one row per day or one per weekday, with a chart, and print and Excel export.
/// </summary>
public partial class SalesByDayViewModel : ObservableObject, IDisposable
{
    private readonly ISaleRepository _sales;
    private readonly ILotMovementRepository _movements;
    private readonly IShiftRepository _shifts;
    private readonly ISessionService _session;
    private readonly IPrintService _printer;
    private readonly IFilePicker _filePicker;
    private readonly ILocalizationService _loc;
    private readonly INavigationService _navigation;
    private readonly ISettingsRepository _settings;
    /// <summary>
    /// Optional collaborators: without a register repository the location filter is skipped even
    /// when a place is chosen, without a sheet loader profit is worked out with null sheets, and
    /// without locations nothing is subscribed.
    /// </summary>
    private readonly ICashRegisterRepository? _registers;
    private readonly ISheetUnitCostsLoader? _sheetLoader;
    private readonly ViewingLocation? _locations;

    /// <summary>
    /// The height in pixels of the tallest bar; every other bar is scaled against it.
    /// </summary>
    private const double ChartHeightPx = 120;
    /// <summary>
    /// Every load goes through this one runner: RunLatest for changes made while the screen is
    /// open, with ShowError as its error handler, and RunAsync for the first load and explicit
    /// reloads.
    /// </summary>
    private readonly SerialReload _loads = new();
    /// <summary>
    /// Kept so Dispose can unsubscribe the very delegate that was subscribed, and so a second
    /// InitializeAsync call does not subscribe again.
    /// </summary>
    private Action? _placeHandler;
    /// <summary>
    /// Set by Dispose so a location change arriving after the screen closed starts no load.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// False until InitializeAsync has chosen a group and a sort; before that, property changes
    /// only refresh the subtitle and never load or redraw.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// The last loaded result. It is null before the first load and after a range that is too long;
    /// Present and ExportCells both read it.
    /// </summary>
    private DailySalesResult? _result;
    /// <summary>
    /// Sort lists are built once per grouping on first use and reused afterwards, so CanSeeCost is
    /// read only when each list is first built.
    /// </summary>
    private IReadOnlyList<SortOption>? _daySorts;
    private IReadOnlyList<SortOption>? _weekdaySorts;
    /// <summary>
    /// True while OnSelectedGroupChanged swaps the sort, which stops OnSelectedSortChanged from
    /// redrawing with the new grouping before it reloads.
    /// </summary>
    private bool _switchingGroup;
    /// <summary>
    /// The grouping the rows reflect. Only OnSelectedGroupChanged writes it, so the ByWeekday
    /// setter has to go through SelectedGroup.
    /// </summary>
    private bool _byWeekday;

    [ObservableProperty]
    private DateTime? _dateFrom;

    [ObservableProperty]
    private DateTime? _dateTo;

    [ObservableProperty]
    private bool _chartByProfit;

    [ObservableProperty]
    private SalesGroupChoice? _selectedGroup;

    [ObservableProperty]
    private SortOption? _selectedSort;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _errorMessage;

    [ObservableProperty]
    private string _totalText;

    [ObservableProperty]
    private string _averageText;

    [ObservableProperty]
    private string _bestDayText;

    public SalesByDayViewModel(
        ISaleRepository saleRepo,
        ILotMovementRepository movementRepo,
        IShiftRepository shiftRepo,
        ISessionService session,
        IPrintService printService,
        IFilePicker filePicker,
        ILocalizationService loc,
        INavigationService navigation,
        ISettingsRepository settings,
        ICashRegisterRepository? registerRepo = null,
        ISheetUnitCostsLoader? sheetLoader = null,
        ViewingLocation? locations = null)
    {
        _sales = saleRepo;
        _movements = movementRepo;
        _shifts = shiftRepo;
        _session = session;
        _printer = printService;
        _filePicker = filePicker;
        _loc = loc;
        _navigation = navigation;
        _settings = settings;
        _registers = registerRepo;
        _sheetLoader = sheetLoader;
        _locations = locations;

        Bars = new ObservableCollection<WeekBar>();
        Rows = new ObservableCollection<SalesByDayRowView>();
        // Writing the backing fields skips the generated setters, so OnDateFromChanged and
        // OnDateToChanged do not fire during construction. The range defaults to the first of the
        // month through today, for example the 1st to the 17th when opened on the 17th.
        _dateFrom = new DateTime(LocalDay.Today.Year, LocalDay.Today.Month, 1);
        _dateTo = LocalDay.Today;

        // Index 0 is the day grouping and index 1 the weekday grouping; the ByWeekday setter and
        // InitializeAsync rely on this order.
        GroupChoices =
        [
            new SalesGroupChoice(false, _loc.Get("Str_SalesByDay_GroupDay")),
            new SalesGroupChoice(true, _loc.Get("Str_SalesByDay_GroupWeekday")),
        ];
        _errorMessage = string.Empty;
        _totalText = string.Empty;
        _averageText = string.Empty;
        _bestDayText = string.Empty;
    }

    /// <summary>Where the viewer is looking, present only when another place is worth choosing.</summary>
    public ViewingLocation? Locations => _locations;
    public ObservableCollection<WeekBar> Bars { get; }
    public ObservableCollection<SalesByDayRowView> Rows { get; }

    /// <summary>The two ways of grouping, each day, or each weekday the days fall on.</summary>
    public IReadOnlyList<SalesGroupChoice> GroupChoices { get; }

    /// <summary>
    /// Whether the rows are grouped by weekday; setting it picks the matching grouping choice.
    /// </summary>
    public bool ByWeekday
    {
        get => _byWeekday;
        // Routes the change through SelectedGroup, whose change handler flips the backing flag,
        // swaps the sort and reloads; setting the value the grouping already has does nothing.
        set => SelectedGroup = GroupChoices[value ? 1 : 0];
    }

    /// <summary>
    /// What the Sort control is offered. The two groupings order by different things, a day in time, a weekday
    /// as a day of the week, so switching the grouping switches which of these it reads, and re-sorting a list
    /// that was not ordered by it would present the wrong answer as if it were right.
    /// </summary>
    public IReadOnlyList<SortOption> SortOptions => ByWeekday
        ? _weekdaySorts ??= BuildSorts(byWeekday: true)
        : _daySorts ??= BuildSorts(byWeekday: false);

    public string Title => _loc.Get("Str_SalesByDay_Title");
    /// <summary>
    /// Also gates the Excel export through CanExportExcel.
    /// </summary>
    public bool CanPrint => _session.Can("reports.export");
    public bool CanSeeCost => ProfitPresentation.CanSee(_session);

    public bool HasRows => Rows.Count > 0;

    public bool ShowChart => Bars.Count > 0;

    public string ChartTitle
    {
        get
        {
            if (ByWeekday)
            {
                // The profit title is used only when the viewer may see cost, the same condition
                // Present uses to chart profit, so the title always matches the bars.
                return _loc.Get(ChartByProfit && CanSeeCost
                    ? "Str_SalesByDay_ChartWeekdayProfit"
                    : "Str_SalesByDay_ChartWeekdaySold");
            }
            return _loc.Get(ChartByProfit && CanSeeCost
                ? "Str_SalesByDay_ChartProfit"
                : "Str_SalesByDay_ChartSold");
        }
    }

    public string BestDayLabel => _loc.Get(ByWeekday ? "Str_SalesByDay_KpiBestWeekday" : "Str_SalesByDay_KpiBest");

    public string Subtitle
    {
        get
        {
            // A null date leaves its side of the range blank rather than falling back to today as
            // Range does.
            List<string> parts = [$"{DateFrom?.ToString("d", CultureInfo.CurrentCulture)} - {DateTo?.ToString("d", CultureInfo.CurrentCulture)}"];
            if (!string.IsNullOrEmpty(_locations?.Label))
            {
                parts.Add(_locations.Label);
            }
            if (ByWeekday)
            {
                parts.Add(_loc.Get("Str_SalesByDay_SubtitleWeekday"));
            }
            return string.Join(" · ", parts);
        }
    }

    /// <summary>
    /// What either grouping can be ordered by, in the words of its own rows: the day or the weekday, what it sold,
    /// how many sales, the average ticket, for the weekday the average per day, and the profit for whoever may see it.
    /// </summary>
    private IReadOnlyList<SortOption> BuildSorts(bool byWeekday)
    {
        // Ascending always comes before descending for the day, so index 0 is the day in ascending
        // order in both groupings, which DefaultSort relies on.
        var options = new List<SortOption>();
        if (byWeekday)
        {
            options.Add(new SortOption("day", _loc.Get("Str_SalesByDay_SortWeekdayAsc"), Descending: false));
            options.Add(new SortOption("day", _loc.Get("Str_SalesByDay_SortWeekdayDesc"), Descending: true));
            SortChoices.AddBoth(options, _loc, "average", "Str_SalesByDay_ColAveragePerDay", SortKind.Number);
        }
        else
        {
            // Ordering by Descending puts the ascending option first, because false sorts before
            // true.
            options.AddRange(SortChoices.Both(_loc, "day", "Str_SalesByDay_ColDay", SortKind.Date)
                .OrderBy(o => o.Descending));
        }
        SortChoices.AddBoth(options, _loc, "net", "Str_SalesByDay_ColSold", SortKind.Number);
        SortChoices.AddBoth(options, _loc, "sales", "Str_SalesByDay_ColSales", SortKind.Number);
        SortChoices.AddBoth(options, _loc, "ticket", "Str_SalesByDay_ColAverage", SortKind.Number);

        // The profit sort is offered only to viewers who can see the profit column.
        if (CanSeeCost)
        {
            SortChoices.AddBoth(options, _loc, "profit", "Str_SalesByDay_ColProfit", SortKind.Number);
        }
        return options;
    }

    private SortOption? DefaultSort() => SortOptions[0];

    /// <summary>
    /// Runs on every date or grouping change. The subtitle updates at once, while the reload waits
    /// until InitializeAsync has marked the model ready.
    /// </summary>
    private void Changed()
    {
        OnPropertyChanged(nameof(Subtitle));
        if (_ready)
        {
            _loads.RunLatest(LoadAsync, ShowError);
        }
    }

    public async Task InitializeAsync()
    {
        // Location loading and subscription happen only once per instance, because the handler
        // field doubles as the already-done marker.
        if (_locations is not null && _placeHandler is null)
        {
            await _locations.LoadAsync();
            _placeHandler = () =>
            {
                if (!_closed)
                {
                    // A change of place triggers a full reload, since the sales are filtered by
                    // place at load time.
                    _loads.RunLatest(LoadAsync, ShowError);
                }
            };
            _locations.Subscribe(_placeHandler);
        }
        // Day first, which is how anyone reads a range before asking for it by weekday.
        SelectedGroup ??= GroupChoices[0];
        // The ready flag is still false here, so this assignment does not redraw; the first load
        // below does that.
        SelectedSort ??= DefaultSort();
        _ready = true;
        OnPropertyChanged(nameof(Subtitle));
        await _loads.RunAsync(LoadAsync);
    }

    /// <summary>
    /// Awaits a load directly rather than queueing it the way property changes do, so a failure
    /// reaches the caller instead of ShowError.
    /// </summary>
    public Task ReloadAsync() => _loads.RunAsync(LoadAsync);

    /// <summary>The range normalized so a backwards one still answers with the period asked for.</summary>
    private (DateTime From, DateTime To) Range()
    {
        // A missing date means today, and a backwards range is swapped. For example, a From of the
        // 10th and a To of the 3rd load the 3rd through the 10th.
        DateTime from = (DateFrom ?? LocalDay.Today).Date;
        DateTime to = (DateTo ?? LocalDay.Today).Date;
        return to < from ? (to, from) : (from, to);
    }

    private async Task LoadAsync()
    {
        // The finally block clears the flag on every path, including the early return and a
        // failing fetch, whose exception then propagates to the runner or the caller.
        IsLoading = true;
        try
        {
            (DateTime from, DateTime to) = Range();

            // The longest range allowed belongs to whichever grouping is being asked for
            int maximum = DailySalesReport.MaxDaysFor(ByWeekday);
            // The weekday grouping can allow a different maximum than the day grouping, so
            // switching the grouping alone can push a range over the limit.
            if (DailySalesReport.DaysIn(from, to) > maximum)
            {
                // Clearing the result before Present blanks the table, chart and headline texts,
                // so nothing from the previous range stays on screen beside the error.
                _result = null;
                Present();
                ErrorMessage = string.Format(CultureInfo.CurrentCulture,
                    _loc.Get("Str_SalesByDay_RangeTooLong"), maximum);
                return;
            }

            Guid orgId = _session.OrganizationId;
            (DateTime fromUtc, DateTime toUtc) = LocalDay.RangeUtc(from, to);
            IReadOnlyList<Sale> sales = await _sales.GetDeliveredInRangeAsync(orgId, fromUtc, toUtc);

            // The same windowing every other report uses, so a chosen place shows only its own sales
            // Shifts and registers, inactive ones included, are reloaded on every load, so the
            // place windows reflect the current register list.
            Guid? place = _locations?.LocationId;
            if (await PeriodSales.PlacesAsync(orgId, place, _shifts, _registers) is { } windows)
                sales = windows.Filter(sales, place);

            // Profit comes from what the sales really cost, one load for the whole range, and never when the profit
            // is kept from the viewer.
            IReadOnlyDictionary<Guid, SaleProfitResult>? profit = null;
            // Viewers without the right never trigger the movement or sheet loads, and their rows
            // carry no profit at all.
            if (CanSeeCost)
            {
                // Only delivered sales are priced, and all their ids go out in one request for the
                // whole range.
                var movements = await _movements.GetSaleMovementsAsync(orgId,
                    SaleReporting.Delivered(sales).Select(s => s.Id).ToList());
                ISheetUnitCosts? sheets = _sheetLoader is null
                    ? null
                    : await _sheetLoader.LoadAsync(orgId);
                profit = SaleProfit.PerSale(sales, movements, sheets);
            }

            // The local time zone is passed so each sale lands on the day it happened locally
            // rather than its UTC day.
            _result = DailySalesReport.Build(sales, profit, from, to, LocalDay.ActiveZone);
            Present();
            // Cleared only after a successful build, so a failed load keeps ShowError's message.
            ErrorMessage = string.Empty;
            OnPropertyChanged(nameof(Subtitle));
        }
        finally { IsLoading = false; }
    }

    private void ShowError(Exception ex) =>
        ErrorMessage = _loc.Get("Str_Common_Error") + ": " + ex.Message;

    /// <summary>
    /// Two decimals with the current culture's separators, for example 1234.5 as "1,234.50" under
    /// en-US.
    /// </summary>
    private static string Money(decimal value) => value.ToString("N2", CultureInfo.CurrentCulture);

    /// <summary>Short on the axis, where the year is plain from the range beside it.</summary>
    private static string DayLabel(DateTime day) => day.ToString("dd/MM", CultureInfo.InvariantCulture);

    /// <summary>
    /// The table's shape, built from the language and the viewer's rights so the list and the print keep a
    /// single definition: the profit column exists for whoever may rightly see what the stock cost and no more,
    /// and the weekday grouping adds the days the weekday came round, what it earned per one of them, and its share.
    /// </summary>
    public IReadOnlyList<SalesByDayColumn> Columns
    {
        get
        {
            // Day and weekday layouts differ by three columns, Days, Average per day and Share, in
            // addition to the profit column both can carry. DayTexts, WeekdayTexts, DayCells and
            // WeekdayCells must keep exactly this order.
            List<SalesByDayColumn> columns =
            [
                new SalesByDayColumn(_loc.Get(ByWeekday ? "Str_SalesByDay_ColWeekday" : "Str_SalesByDay_ColDay"), 130, Right: false),
            ];
            if (ByWeekday)
            {
                columns.Add(new SalesByDayColumn(_loc.Get("Str_SalesByDay_ColDays"), 70, Right: true));
            }
            columns.Add(new SalesByDayColumn(_loc.Get("Str_SalesByDay_ColSales"), 90, Right: true));
            columns.Add(new SalesByDayColumn(_loc.Get("Str_SalesByDay_ColSold"), 140, Right: true));
            if (ByWeekday)
            {
                columns.Add(new SalesByDayColumn(_loc.Get("Str_SalesByDay_ColAveragePerDay"), 150, Right: true));
            }
            columns.Add(new SalesByDayColumn(_loc.Get("Str_SalesByDay_ColAverage"), 140, Right: true));
            if (ByWeekday)
            {
                columns.Add(new SalesByDayColumn(_loc.Get("Str_SalesByDay_ColShare"), 90, Right: true));
            }
            if (CanSeeCost)
            {
                columns.Add(new SalesByDayColumn(_loc.Get("Str_SalesByDay_ColProfit"), 140, Right: true));
            }
            return columns;
        }
    }

    /// <summary>One row of laid cells, day and weekday alike, each cell taking its column's width and alignment.</summary>
    private SalesByDayRowView RowOf(bool isTotal, IReadOnlyList<string> texts)
    {
        // Cells are matched to columns by index, so texts must have at least as many entries as
        // Columns has at the time of the call.
        IReadOnlyList<SalesByDayColumn> columns = Columns;
        List<SalesByDayCell> cells = [];
        cells.AddRange(columns.Select((column, i) => new SalesByDayCell(texts[i], column.Width, column.Right)));
        return new SalesByDayRowView(cells, isTotal);
    }

    /// <summary>The texts of a day row in column order, the same row printed and exported.</summary>
    private IReadOnlyList<string> DayTexts(string day, int sales, decimal net, decimal ticket, decimal? profit)
    {
        CultureInfo culture = CultureInfo.CurrentCulture;
        List<string> texts =
        [
            day,
            sales.ToString(culture),
            Money(net),
            Money(ticket),
        ];
        if (CanSeeCost)
        {
            // A missing profit gives an empty cell rather than a zero, so the row keeps its column
            // count.
            texts.Add(profit is { } value ? Money(value) : string.Empty);
        }
        return texts;
    }

    /// <summary>The texts of a weekday row in column order, its own columns for its own answers, sold against the days it came round.</summary>
    private IReadOnlyList<string> WeekdayTexts(string day, int days, int sales, decimal net,
        decimal perDay, decimal ticket, decimal share, decimal? profit)
    {
        // The share is formatted as a percentage with one decimal, for example 0.253 as "25.3%"
        // under en-US.
        CultureInfo culture = CultureInfo.CurrentCulture;
        List<string> texts =
        [
            day,
            days.ToString(culture),
            sales.ToString(culture),
            Money(net),
            Money(perDay),
            Money(ticket),
            share.ToString("P1", culture),
        ];
        if (CanSeeCost)
        {
            texts.Add(profit is { } value ? Money(value) : string.Empty);
        }
        return texts;
    }

    /// <summary>A day's name with its first letter in upper case.</summary>
    private static string Capitalized(string name) => name.Length == 0
        ? name
        : char.ToUpper(name[0], CultureInfo.CurrentCulture) + name[1..];

    /// <summary>The weekday's own name, capitalized, for the rows and the chart's tooltips.</summary>
    private static string WeekdayName(DayOfWeek day) =>
        Capitalized(CultureInfo.CurrentCulture.DateTimeFormat.GetDayName(day));

    /// <summary>The day, ascending, when nothing else is chosen, the order a range is read in.</summary>
    private (string By, bool Descending) Order() => SelectedSort is { } chosen
        ? (chosen.Value, chosen.Descending)
        : ("day", false);

    /// <summary>
    /// The same sales grouped by the weekday they fell on, which the day already holds the figures for, so the
    /// switch costs nothing beyond another grouping of what was loaded.
    /// </summary>
    private static WeekdaySalesResult WeekOf(DailySalesResult result) =>
        DailySalesReport.ByWeekday(result, CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek);

    private void Present()
    {
        // The table and chart are rebuilt from scratch on every call, whether the trigger was a
        // load, a sort change or the chart toggle.
        Rows.Clear();
        Bars.Clear();
        if (_result is null)
        {
            TotalText = AverageText = BestDayText = string.Empty;
            NotifyShape();
            return;
        }

        CultureInfo culture = CultureInfo.CurrentCulture;
        (string order, bool descending) = Order();
        // Profit is charted only when it was loaded for a permitted viewer; otherwise the sold
        // figure is charted even if ChartByProfit is set.
        bool byProfit = ChartByProfit && CanSeeCost;
        TotalText = Money(_result.Net);
        AverageText = Money(_result.DailyAverage);

        // Missing profit counts as zero on the chart, so a weekday or day with none gets no bar
        // height.
        decimal WeekdayValue(WeekdaySalesRow weekday) =>
            byProfit ? weekday.AverageProfitPerDay.GetValueOrDefault() : weekday.AveragePerDay;
        decimal DayValue(DailySalesRow day) =>
            byProfit ? day.Profit.GetValueOrDefault() : day.Net;

        // Grouped by weekday the same sales answer a different question, what each weekday of the range sold,
        // read beside how many times it came round.
        if (ByWeekday)
        {
            WeekdaySalesResult week = WeekOf(_result);
            // The table follows the chosen sort, while the chart below keeps the week's order.
            foreach (WeekdaySalesRow weekday in DailySalesReport.Sort(week.Weekdays, order, descending))
            {
                Rows.Add(RowOf(isTotal: false, WeekdayTexts(WeekdayName(weekday.Weekday), weekday.Occurrences,
                    weekday.Sales, weekday.Net, weekday.AveragePerDay, weekday.AverageTicket, weekday.Share, weekday.Profit)));
            }
            // The total row: the average ticket is net divided by sales, zero when there were no
            // sales, and the share is 1 (shown as 100%) whenever anything was sold.
            Rows.Add(RowOf(isTotal: true, WeekdayTexts(_loc.Get("Str_SalesByDay_Total"), week.Days,
                week.Sales, week.Net, week.DailyAverage, week.Sales > 0 ? week.Net / week.Sales : 0, week.Net > 0 ? 1 : 0,
                week.Profit)));
            // The highest charted value sets the scale; the first weekday that reaches it is
            // highlighted, and none is highlighted when the top is zero or less.
            decimal top = week.Weekdays.Max(weekday => WeekdayValue(weekday));
            WeekdaySalesRow? bestBar = top > 0 ? week.Weekdays.First(weekday => WeekdayValue(weekday) == top) : null;
            // The bars keep the calendar's own order of the week, whatever the table is sorted by.
            foreach (WeekdaySalesRow weekday in week.Weekdays)
            {
                decimal charted = WeekdayValue(weekday);
                // Bars scale linearly against the top. For example, with a top of 500 a weekday
                // charting 125 gets 120 × 0.25 = 30 pixels.
                double height = top > 0 && charted > 0 ? ChartHeightPx * (double)(charted / top) : 0;
                // Any positive value gets at least 4 pixels, so a value of 1 against a top of
                // 10,000 still shows. Zero and negative values get no bar.
                Bars.Add(new WeekBar(
                    Capitalized(culture.DateTimeFormat.GetAbbreviatedDayName(weekday.Weekday)),
                    charted, Math.Max(height, charted > 0 ? 4 : 0),
                    bestBar is not null && weekday.Weekday == bestBar.Weekday,
                    WeekdayName(weekday.Weekday) + ": " + Money(charted)));
            }
            // The headline uses the result's own best weekday and its average per day, so it can
            // name a different weekday than the highlighted bar when profit is charted.
            WeekdaySalesRow? strongest = week.BestWeekday;
            BestDayText = strongest is null
                ? "—"
                : string.Format(culture, _loc.Get("Str_SalesByDay_BestWeekdayFormat"),
                    WeekdayName(strongest.Weekday), Money(strongest.AveragePerDay));
            NotifyShape();
            return;
        }

        // The day rows follow the chosen sort, while the bars below stay in the result's day
        // order.
        foreach (DailySalesRow day in DailySalesReport.Sort(_result.Days, order, descending))
        {
            Rows.Add(RowOf(isTotal: false, DayTexts(day.Day.ToString("d", culture), day.Sales, day.Net,
                day.AverageTicket, day.Profit)));
        }
        // The total row for the range as a whole.
        Rows.Add(RowOf(isTotal: true, DayTexts(_loc.Get("Str_SalesByDay_Total"), _result.Sales,
            _result.Net, _result.Sales > 0 ? _result.Net / _result.Sales : 0, _result.Profit)));

        // Each bar's value under the chooser, sold or profit, and its height against the tallest of them, one scale
        // for both so switching never invents a second reading of the height.
        decimal tallest = _result.Days.Count == 0 ? 0 : _result.Days.Max(day => DayValue(day));

        // Every day of the range gets its bar, and today's stands out
        DateTime? today = LocalDay.Today;
        // Bar heights use the same linear scale and 4-pixel minimum as the weekday chart, and the
        // bar whose day equals today is highlighted.
        foreach (DailySalesRow day in _result.Days)
        {
            decimal value = DayValue(day);
            double height = tallest > 0 && value > 0 ? ChartHeightPx * (double)(value / tallest) : 0;
            Bars.Add(new WeekBar(DayLabel(day.Day), value, Math.Max(height, value > 0 ? 4 : 0),
                day.Day == today, day.Day.ToString("d", culture) + ": " + Money(value)));
        }

        // The best day text always shows sold money, even when the chart shows profit.
        DailySalesRow? best = _result.BestDay;
        BestDayText = best is null
            ? "—"
            : string.Format(culture, _loc.Get("Str_SalesByDay_BestFormat"), best.Day.ToString("d", culture), Money(best.Net));
        NotifyShape();
    }

    /// <summary>
    /// Raises change notices for everything that depends on the rows or the grouping. It also
    /// re-evaluates Excel export, whose availability depends on whether any rows exist.
    /// </summary>
    private void NotifyShape()
    {
        OnPropertyChanged(nameof(HasRows));
        OnPropertyChanged(nameof(ShowChart));
        OnPropertyChanged(nameof(ChartTitle));
        OnPropertyChanged(nameof(BestDayLabel));
        OnPropertyChanged(nameof(Columns));
        ExportExcelCommand.NotifyCanExecuteChanged();
    }

    /// <summary>The column headers, for printing and for the Excel export.</summary>
    public string[] Headers => Columns.Select(c => c.Header).ToArray();

    /// <summary>
    /// The table's rows with their own types, the Excel export's cells: the day a true date, the counts
    /// true numbers, the money and the averages decimals, the profit column blank when the period holds none
    /// rather than bare zeros. The same rows in the same order Present shows, rebuilt from the result so the cells
    /// carry what Money's formatted text cannot.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<XlsxCell>> ExportCells()
    {
        // Reads the result once into a local, so the whole export comes from one result even if a
        // reload replaces it.
        DailySalesResult? result = _result;
        if (result is null)
        {
            return [];
        }

        ( string order, bool descending ) = Order();
        // Each branch uses the same sort and the same total-row arithmetic as Present, so the
        // exported rows match the screen row for row.
        if (ByWeekday)
        {
            WeekdaySalesResult week = WeekOf(result);
            List<IReadOnlyList<XlsxCell>> weekday = [.. DailySalesReport.Sort(week.Weekdays, order, descending)
                .Select(w => WeekdayCells(WeekdayName(w.Weekday), w.Occurrences, w.Sales, w.Net,
                    w.AveragePerDay, w.AverageTicket, w.Share, w.Profit))];
            // The footing: the days across the range, the sales and the money summed, the averages worked off them.
            weekday.Add(WeekdayCells(_loc.Get("Str_SalesByDay_Total"), week.Days, week.Sales,
                week.Net, week.DailyAverage,
                week.Sales > 0 ? week.Net / week.Sales : 0, week.Net > 0 ? 1 : 0, week.Profit));
            return weekday;
        }

        // The day goes out as a date value rather than the culture-formatted text shown on screen.
        List<IReadOnlyList<XlsxCell>> days = [.. DailySalesReport.Sort(result.Days, order, descending)
            .Select(d => DayCells(XlsxCell.OfDate(DateOnly.FromDateTime(d.Day)), d.Sales, d.Net,
                d.AverageTicket, d.Profit))];
        // The total row carries text where day rows carry a date, which is why the first cell is
        // built by the caller.
        days.Add(DayCells(XlsxCell.OfText(_loc.Get("Str_SalesByDay_Total")), result.Sales, result.Net,
            result.Sales > 0 ? result.Net / result.Sales : 0, result.Profit));
        return days;
    }

    /// <summary>The columns the per-day table exports, in the same order the printed one carries.</summary>
    private IReadOnlyList<XlsxCell> DayCells(XlsxCell first, int sales, decimal net,
        decimal average, decimal? profit)
    {
        List<XlsxCell> cells =
        [
            first,
            XlsxCell.OfNumber(sales),
            XlsxCell.OfNumber(net),
            XlsxCell.OfNumber(average),
        ];
        // The profit column, and its blank cell for a missing profit, follows the same rule as
        // Columns, so cells line up with Headers.
        if (CanSeeCost)
        {
            cells.Add(profit is { } value ? XlsxCell.OfNumber(value) : XlsxCell.Empty);
        }
        return cells;
    }

    /// <summary>The columns the per-weekday table exports, again in the same order the printed one carries.</summary>
    private IReadOnlyList<XlsxCell> WeekdayCells(string day, int days, int sales, decimal net,
        decimal perDay, decimal ticket, decimal share, decimal? profit)
    {
        // The share is multiplied by 100, so 0.253 exports as 25.3 and the total row's 1 exports
        // as 100.
        List<XlsxCell> cells =
        [
            XlsxCell.OfText(day),
            XlsxCell.OfNumber(days),
            XlsxCell.OfNumber(sales),
            XlsxCell.OfNumber(net),
            XlsxCell.OfNumber(perDay),
            XlsxCell.OfNumber(ticket),
            // The share goes out as a percentage, so the whole total reads 100
            XlsxCell.OfNumber(share * 100),
        ];
        if (CanSeeCost)
        {
            cells.Add(profit is { } value ? XlsxCell.OfNumber(value) : XlsxCell.Empty);
        }
        return cells;
    }

    /// <summary>Export to Excel turns on once the viewer may export and the report has rows to write.</summary>
    private bool CanExportExcel => CanPrint && HasRows;

    [RelayCommand(CanExecute = nameof(CanExportExcel))]
    private async Task ExportExcel()
    {
        // Checked again because the command can be run directly without its can-execute check.
        if (!CanExportExcel)
        {
            return;
        }

        try
        {
            // The suggested file name carries the current local time to the minute.
            string? path = await _filePicker.PickFileToSaveAsync(
                "Excel (*.xlsx)|*.xlsx",
                $"ventas-por-dia_{LocalDay.Now:yyyyMMdd_HHmm}.xlsx");
            // A cancelled dialog leaves the error message as it was.
            if (path is null)
            {
                return; // cancelled the dialog
            }

            XlsxWriter.Write(path, Title, Headers, ExportCells());
            ErrorMessage = string.Empty;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown instead of being shown as an export error.
            throw;
        }
        catch (Exception ex)
        {
            ErrorMessage = _loc.Get("Str_SalesByDay_ExportExcelError") + ": " + ex.Message;
        }
    }

    [RelayCommand(CanExecute = nameof(CanPrint))]
    private async Task Print()
    {
        // The command's can-execute only checks the right to print, so an empty report is skipped
        // here.
        if (CanPrint && HasRows)
        {
            _printer.Print(await GetPrintableListingAsync(), Title);
        }
    }

    [RelayCommand]
    private void Back() => _navigation.NavigateTo<ReportsHubViewModel>();

    /// <summary>
    /// Marks the model closed before unsubscribing, so a location notice already in progress starts
    /// no load.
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

    partial void OnDateFromChanged(DateTime? value) => Changed();

    partial void OnDateToChanged(DateTime? value) => Changed();

    /// <summary>
    /// The chart choice changes only how the stored result is drawn, so it redraws without a
    /// reload.
    /// </summary>
    partial void OnChartByProfitChanged(bool value)
    {
        if (_ready)
        {
            Present();
        }
    }

    partial void OnSelectedGroupChanged(SalesGroupChoice? value)
    {
        // A null choice, or the grouping already shown, does nothing, which also makes the first
        // selection in InitializeAsync a no-op.
        if (value is null || value.ByWeekday == _byWeekday)
        {
            return;
        }

        // Keep the chosen order when the other grouping offers it too, otherwise start from its first.
        SortOption? keep = SelectedSort;
        _switchingGroup = true;
        try
        {
            // The backing flag is set before SortOptions is raised, so the getter already hands
            // out the other grouping's list.
            _byWeekday = value.ByWeekday;
            OnPropertyChanged(nameof(ByWeekday));
            OnPropertyChanged(nameof(SortOptions));
            SelectedSort = SortOptions.FirstOrDefault(o =>
                keep is not null && o.Value == keep.Value && o.Descending == keep.Descending) ?? DefaultSort();
        }
        finally
        {
            _switchingGroup = false;
        }
        OnPropertyChanged(nameof(BestDayLabel));
        // Refreshes the subtitle and, once ready, reloads; the redraw for the new grouping comes
        // from that load, not from the sort change.
        Changed();
    }

    partial void OnSelectedSortChanged(SortOption? value)
    {
        // Sorting reorders what is already loaded, so only a redraw is needed; this is skipped
        // before the model is ready and during a grouping switch.
        if (_ready && !_switchingGroup && value is not null)
        {
            Present();
        }
    }

    /// <summary>The printable document of the table as it stands.</summary>
    public async Task<PrintDocumentModel> GetPrintableListingAsync()
    {
        // A missing setting gives an empty business name, and then the line under the heading is
        // just the subtitle.
        string business = (await _settings.GetAsync(_session.OrganizationId, "app", "business_name"))?.Payload ?? "";
        string line = string.IsNullOrWhiteSpace(business) ? Subtitle : business + " · " + Subtitle;

        // Built from the same `Columns` the UI lays out, so table and printout never drift apart.
        List<IReadOnlyList<string>> rows = [.. Rows.Select(r => (IReadOnlyList<string>)[.. r.Cells.Select(c => c.Text)])];
        IReadOnlyList<SalesByDayColumn> columns = Columns;
        // The last row index passed to the table is the total row, which Present always appends
        // last; with no rows none is passed.
        return new PrintDocumentModel(
        [
            new PrintHeading(Title),
            new PrintParagraph(line),
            new PrintTable(
                columns.Select(c => c.Header).ToList(),
                rows,
                null,
                null,
                // The figures read right, the day or the weekday left
                columns.Select(c => c.Right ? PrintAlign.Right : PrintAlign.Left).ToArray(),
                rows.Count == 0 ? null : [rows.Count - 1],
                null),
        ], false);
    }
}
