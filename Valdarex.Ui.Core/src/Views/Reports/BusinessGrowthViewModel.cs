/*
 * Builds the growth report by loading the organization's stock-holding products, lots, lot
 * movements, delivered sales with their costs, expenses, currencies and slow-stock figures, and
 * keeping them cached. LoadAsync works out the periods and calls FetchAsync only when the cache
 * can't cover them. Present then turns the cached data into rows, KPIs, notes, the stuck-stock
 * block, a verdict, chart bars and a proposed purchase budget. Sorting, currency and measure
 * changes only call Present again. _cols holds the columns from the last Present, and Columns and
 * ExportCells reuse it, so on-screen text and exported cells stay matched. The budget inputs
 * recompute on every edit through ComputeBudget.
 */
using System.Collections.ObjectModel;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Catalog.Enums;
using Valdarex.Inventory.Abstractions;
using Valdarex.Inventory.Entities;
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
using Valdarex.Ui.Core.Views.Expenses;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Valdarex.Ui.Core.Views.Reports;

public partial class BusinessGrowthViewModel : TabularReportViewModel
{
    private readonly ISaleRepository _saleRepository;
    private readonly ILotMovementRepository _movementRepository;
    private readonly IShiftRepository _shifts;
    private readonly IExpenseRepository _expenseRepository;
    private readonly IProductRepository _productRepository;
    private readonly ILotRepository _lotRepository;
    private readonly ICurrencyRepository _currencies;
    private readonly IExchangeRateRepository _rates;
    private readonly INavigationService _navigation;
    private readonly ISettingsRepository _settings;
    private readonly ICashRegisterRepository _registers;
    /// <summary>
    /// May be null; FetchAsync then passes null sheets to PeriodSales.ReadAsync.
    /// </summary>
    private readonly ISheetUnitCostsLoader? _consignment;
    private readonly IFixedExpenseService _fixed;
    /// <summary>
    /// Height given to the largest bar; FillBars scales every other bar against it.
    /// </summary>
    private const double ChartHeightPx = 120;
    /// <summary>
    /// Length of the stuck-stock window in days; it also fills the title of the stuck-stock block.
    /// </summary>
    private const int StuckDays = 30;

    /// <summary>
    /// Delivered sales, each reduced to local day, total and cost. FetchAsync fills this and
    /// Present reuses it until a refetch is needed.
    /// </summary>
    private List<GrowthSale> _sales = [];
    private List<Expense> _expenses = [];
    private string? _fixedNotice;
    private List<Product> _products = [];
    private List<Lot> _lots = [];
    private List<LotMovement> _movements = [];
    /// <summary>
    /// Current rate of each foreign currency against the base currency; only positive rates are
    /// stored.
    /// </summary>
    private readonly Dictionary<Guid, decimal> _currentRates = [];
    /// <summary>
    /// Bounds and location of the last fetch; LoadAsync compares the new window with these to
    /// decide whether cached data still covers it.
    /// </summary>
    private DateTime? _loadedFrom;
    private DateTime? _loadedTo;
    private Guid? _loadedPlace;
    /// <summary>
    /// Set by ReloadAsync so the next load refetches even when the window has not changed.
    /// </summary>
    private bool _stale;
    private bool _choicesBuilt;
    private decimal _stuckNoMovement;
    private decimal _stuckSlow;
    private decimal _currentInventory;
    /// <summary>
    /// Periods that Present works on; emptied when access is denied, when there are too many
    /// periods or when there are none.
    /// </summary>
    private IReadOnlyList<GrowthPeriod> _periods = [];
    private GrowthResult? _result;
    /// <summary>
    /// Columns built by the last Present; Columns and ExportCells read these so header, cell text
    /// and export agree.
    /// </summary>
    private List<Col> _cols = [];

    public BusinessGrowthViewModel(
        ISaleRepository sales,
        ILotMovementRepository movements,
        IShiftRepository shifts,
        IExpenseRepository expenses,
        IProductRepository products,
        ILotRepository lots,
        ICurrencyRepository currencies,
        IExchangeRateRepository rates,
        INavigationService navigation,
        ISettingsRepository settings,
        ICashRegisterRepository registers,
        ISheetUnitCostsLoader? consignment,
        IFixedExpenseService fixedExpenses,
        ISessionService session,
        IPrintService printService,
        IFilePicker filePicker,
        ILocalizationService loc,
        ViewingLocation locations)
        : base(session, printService, filePicker, loc, navigation, settings, locations)
    {
        _saleRepository = sales;
        _movementRepository = movements;
        _shifts = shifts;
        _expenseRepository = expenses;
        _productRepository = products;
        _lotRepository = lots;
        _currencies = currencies;
        _rates = rates;
        _navigation = navigation;
        _settings = settings;
        _registers = registers;
        _consignment = consignment;
        _fixed = fixedExpenses;
        // Built once in the constructor; the first entry of each list becomes the default on the
        // first load.
        GranularityChoices =
        [
            new(GrowthGranularity.Month, loc.Get("Str_Growth_GranMonth")),
            new(GrowthGranularity.Week, loc.Get("Str_Growth_GranWeek")),
        ];
        MeasureChoices =
        [
            new(GrowthMeasure.Profit, loc.Get("Str_Growth_MeasureProfit")),
            new(GrowthMeasure.Sold, loc.Get("Str_Growth_MeasureSold")),
            new(GrowthMeasure.Inventory, loc.Get("Str_Growth_MeasureInventory")),
        ];
    }

    public ObservableCollection<WeekBar> Bars { get; } = [];

    public ObservableCollection<GrowthFxChoice> FxChoices { get; } = [];

    public IReadOnlyList<GrowthGranularityChoice> GranularityChoices { get; }

    public IReadOnlyList<GrowthMeasureChoice> MeasureChoices { get; }

    [ObservableProperty] private GrowthGranularityChoice? _selectedGranularity;
    [ObservableProperty] private GrowthFxChoice? _selectedFx;
    [ObservableProperty] private GrowthMeasureChoice? _selectedMeasure;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasVerdict))]
    private string _verdict = string.Empty;

    public bool HasVerdict => Verdict.Length > 0;

    /// <summary>
    /// The first entry is always the no-currency choice, so a selector is only worth showing when
    /// at least one foreign currency follows it.
    /// </summary>
    public bool HasFx => FxChoices.Count > 1;

    public bool ShowChart => Bars.Count > 0;

    public bool CanSeeExpenses => Session.Can("expenses.view");

    /// <summary>
    /// Present raises a change notice for this after the bars are rebuilt, because the title
    /// depends on both granularity and measure.
    /// </summary>
    public string ChartTitle => string.Format(System.Globalization.CultureInfo.CurrentCulture,
        Loc.Get(Granularity == GrowthGranularity.Month ? "Str_Growth_ChartMonth" : "Str_Growth_ChartWeek"),
        SelectedMeasure?.Label ?? string.Empty);

    public override string Title => Loc.Get("Str_Growth_Title");

    /// <summary>
    /// LoadAsync clears the whole report when either permission is missing.
    /// </summary>
    public override bool Allowed =>
        Session.Can("reports.view") && Session.Can("costs.view");

    protected override string ExportFileStem => "evolucion-del-negocio";

    protected override string PrintIntro => Verdict;

    private GrowthGranularity Granularity => SelectedGranularity?.Value ?? GrowthGranularity.Month;

    /// <summary>
    /// The week start comes from the current culture and is passed to both Periods and
    /// DefaultRange, so week boundaries follow the user's culture.
    /// </summary>
    private static DayOfWeek FirstDay => System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek;

    private Guid? FxCurrency => SelectedFx?.CurrencyId;

    /// <summary>
    /// Before any Present has run, _cols is empty, so headers come from BuildColumns with the
    /// current selections.
    /// </summary>
    public override IReadOnlyList<ReportColumn> Columns
    {
        get
        {
            List<ReportColumn> columns = [];
            columns.AddRange((_cols.Count > 0 ? _cols : BuildColumns())
                .Select(c => new ReportColumn(c.Header, c.Width, c.Right)));
            return columns;
        }
    }

    public override Task ReloadAsync()
    {
        // Forces a refetch: without it, a reload over the same window would redraw stale cached
        // data.
        _stale = true;
        return base.ReloadAsync();
    }

    /// <summary>
    /// Sorting reorders cached rows only; nothing is fetched again.
    /// </summary>
    protected override void SortChanged()
    {
        if (_result is not null)
        {
            Present();
        }
    }

    protected override IEnumerable<SortOption> BuildSortOptions()
    {
        List<SortOption> options = [];
        SortChoices.AddBoth(options, Loc, "period", "Str_Growth_ColPeriod", SortKind.Date);
        SortChoices.AddBoth(options, Loc, "sold", "Str_Growth_ColSold", SortKind.Number);
        SortChoices.AddBoth(options, Loc, "profit", "Str_Growth_ColProfit", SortKind.Number);
        // The result column exists only with expense permission, so its sort option does too.
        if (CanSeeExpenses)
        {
            SortChoices.AddBoth(options, Loc, "result", "Str_Growth_ColResult", SortKind.Number);
        }

        SortChoices.AddBoth(options, Loc, "inventory", "Str_Growth_ColInventory", SortKind.Number);
        return options;
    }

    [RelayCommand]
    private void OpenSlowMoving() => _navigation.NavigateTo<SlowMovingViewModel>();

    protected override async Task LoadAsync()
    {
        if (!Allowed)
        {
            _result = null;
            _periods = [];
            ClearResult();
            Bars.Clear();
            Verdict = string.Empty;
            return;
        }

        // Writes the backing fields directly, which bypasses the generated setters and so skips
        // OnSelectedGranularityChanged and its date reset. The change notices are then raised by
        // hand so the view shows the defaults.
        if (!_choicesBuilt)
        {
            _choicesBuilt = true;
            _selectedGranularity ??= GranularityChoices[0];
            _selectedMeasure ??= MeasureChoices[0];
            OnPropertyChanged(nameof(SelectedGranularity));
            OnPropertyChanged(nameof(SelectedMeasure));
        }

        (DateTime from, DateTime to) = Range();
        DateTime today = LocalDay.Today;
        var periods = BusinessGrowthReport.Periods(from, to, Granularity, FirstDay, today);
        // The period count is capped at 36: a year of weeks (52 or 53 periods) is refused with an
        // error, while three years of months still fits.
        if (periods.Count > 36)
        {
            _result = null;
            _periods = [];
            ClearResult();
            Bars.Clear();
            Verdict = string.Empty;
            ErrorMessage = string.Format(System.Globalization.CultureInfo.CurrentCulture,
                Loc.Get("Str_Growth_ErrTooMany"), 36);
            return;
        }

        if (periods.Count == 0)
        {
            _result = null;
            _periods = [];
            ClearResult();
            Bars.Clear();
            Verdict = string.Empty;
            return;
        }

        // The fetch stops at today when the last period runs past it. For example, with a month
        // ending on the 31st and today the 14th, data is fetched only up to the 14th.
        DateTime fetchFrom = periods[0].From;
        DateTime fetchTo = periods[^1].To < today ? periods[^1].To : today;
        Guid? place = Locations?.LocationId;
        // A narrower window inside the cached one reuses the data. Going earlier or later,
        // changing location or reloading triggers a fetch. _loadedTo is set together with
        // _loadedFrom, so it is not null here.
        if (_stale
            || _loadedFrom is null
            || _loadedPlace != place
            || fetchFrom < _loadedFrom.Value
            || fetchTo > _loadedTo!.Value)
        {
            await FetchAsync(fetchFrom, fetchTo, place);
        }

        // Assigned only after any fetch, so Present never pairs new periods with data fetched for
        // another window.
        _periods = periods;
        Present();
    }

    private async Task FetchAsync(DateTime from, DateTime to, Guid? place)
    {
        Guid orgId = Session.OrganizationId;
        IReadOnlyList<Product> products = await _productRepository.GetAllAsync(orgId, includeInactive: true);
        // Inactive products are included, then only those with HoldsStock are kept.
        _products = products.Where(p => p.HoldsStock).ToList();

        IReadOnlyList<Lot> lots = await _lotRepository.GetAllAsync(orgId);
        _lots = lots.ToList();
        // Movements for every lot are read in a single call; the slow-stock, inventory-value and
        // timeline code all share these lists.
        IReadOnlyList<LotMovement> movement = await _movementRepository.GetByLotsAsync(orgId, [.. _lots.Select(l => l.Id)]);
        _movements = movement.ToList();

        ISheetUnitCosts? sheets = _consignment is null ? null : await _consignment.LoadAsync(orgId);
        SaleLocations places = await PeriodSales.PlacesAsync(orgId, place, _shifts, _registers);
        PeriodSalesFigures figures = await PeriodSales.ReadAsync(
            _saleRepository, _movementRepository, orgId, from, to, place, places, sheets);
        // Sales without a delivery time are dropped. The delivery time is taken as UTC, moved into
        // the active zone and cut to its date, so a late-evening local sale counts on its local
        // day. Cost is 0 when PerSale has no entry for the sale.
        _sales = figures.Delivered
            .Where(s => s.DeliveredAt is not null)
            .Select(s => new GrowthSale(
                TimeZoneInfo.ConvertTimeFromUtc(
                        DateTime.SpecifyKind(s.DeliveredAt!.Value, DateTimeKind.Utc), LocalDay.ActiveZone).Date,
                    s.Total,
                    figures.PerSale.TryGetValue(s.Id, out SaleProfitResult p) ? p.Cost : 0m))
            .ToList();

        // Cleared first so a user without expense permission keeps no rows from an earlier fetch.
        _expenses = [];
        if (CanSeeExpenses)
        {
            // The expense query starts six days before the fetch window and ends at its last day.
            IReadOnlyList<Expense> rows = await _expenseRepository.GetApplyingAsync(
                orgId, DateOnly.FromDateTime(from.AddDays(-6)), DateOnly.FromDateTime(to));
            _expenses = rows.ToList();
            _fixedNotice = await FixedExpensesNotice.TextAsync(_fixed, Session, Loc);
        }

        // LoadStuckAsync uses the products, lots and movements loaded above, so it must run after
        // them.
        await LoadCurrenciesAsync(orgId);
        await LoadStuckAsync(orgId, place);
        // The cache bounds are recorded only once every load step has returned.
        _loadedFrom = from;
        _loadedTo = to;
        _loadedPlace = place;
        _stale = false;
    }

    private async Task LoadCurrenciesAsync(Guid orgId)
    {
        IReadOnlyList<Currency> currencies = await _currencies.GetAllAsync(orgId, false);
        // With no base currency there are no foreign choices, only the no-currency entry.
        Currency? baseCurrency = currencies.FirstOrDefault(c => c.IsBase);
        _currentRates.Clear();
        List<Currency> foreign = baseCurrency is null
            ? []
            : currencies.Where(c => !c.IsBase && c.Active).ToList();
        foreach (Currency currency in foreign)
        {
            // The base currency is not null here, because the list of foreign currencies is empty
            // whenever it is null.
            decimal? rate = (await _rates.GetCurrentAsync(orgId, currency.Id, baseCurrency!.Id))?.Rate;
            // A missing or non-positive rate is skipped. The currency still appears as a choice,
            // and RatesFor then falls back to the lot-based rate for the in-progress period.
            if (rate is > 0)
            {
                _currentRates[currency.Id] = rate.Value;
            }
        }

        // The choices are rebuilt only when the count or set of currency ids differs, so an
        // unchanged list keeps its existing items.
        if (FxChoices.Count != foreign.Count + 1 || foreign.Any(c => FxChoices.All(f => f.CurrencyId != c.Id)))
        {
            FxChoices.Clear();
            FxChoices.Add(new GrowthFxChoice(null, string.Empty, Loc.Get("Str_Growth_FxNone")));
            foreach (Currency currency in foreign)
            {
                FxChoices.Add(new GrowthFxChoice(currency.Id, currency.Code, currency.Code));
            }

            OnPropertyChanged(nameof(HasFx));
        }

        // A selection whose currency has disappeared falls back to the no-currency entry. The
        // backing field is set directly so OnSelectedFxChanged doesn't run Present in the middle
        // of loading.
        if (SelectedFx is null || FxChoices.All(f => f.CurrencyId != SelectedFx.CurrencyId))
        {
            _selectedFx = FxChoices[0];
        }

        OnPropertyChanged(nameof(SelectedFx));
    }

    private async Task LoadStuckAsync(Guid orgId, Guid? place)
    {
        DateTime today = LocalDay.Today;
        (DateTime fromUtc, DateTime toUtc) = LocalDay.RangeUtc(today.AddDays(-(StuckDays - 1)), today);
        // The threshold defaults to 60. A setting overrides it only if it parses as an
        // invariant-culture integer from 1 to 3650; anything else keeps 60.
        int threshold = 60;
        string? value = (await _settings.GetAsync(orgId, "reports", "slow_moving_days", SettingScope.Organization))
            ?.Payload;
        if (value is not null && int.TryParse(value, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out int configured)
            && configured is >= 1 and <= 3650)
        {
            threshold = configured;
        }

        SlowMovingResult slow = SlowMovingReport.Build(
            _products, _lots, _movements, fromUtc, toUtc, StuckDays, threshold, place, LocalDay.ActiveZone, orderByValue: false);
        _stuckNoMovement = slow.NoMovementValue;
        _stuckSlow = slow.SlowValue;
        // Current inventory cost comes from the same cached products, lots and movements, for the
        // selected location.
        _currentInventory = InventoryValueReport.Build(
                _products, _lots, _movements, new Dictionary<Guid, decimal>(), place, string.Empty, null)
            .Cost;
    }

    /// <summary>
    /// When the dates still equal the default range of the old granularity, they are replaced by
    /// the default range of the new one. A range the user picked is kept. In both cases Changed
    /// runs afterwards.
    /// </summary>
    partial void OnSelectedGranularityChanged(GrowthGranularityChoice? oldValue, GrowthGranularityChoice? newValue)
    {
        if (!IsReady || newValue is null)
        {
            return;
        }

        DateTime today = LocalDay.Today;
        (DateTime oldFrom, DateTime oldTo) = BusinessGrowthReport.DefaultRange(
            today, oldValue?.Value ?? GrowthGranularity.Month, FirstDay, 12);
        (DateTime from, DateTime to) = Range();
        // The old end is compared by date only; any difference means the user set the range, so it
        // stays.
        if (from == oldFrom && to == oldTo.Date)
        {
            (DateTime newFrom, DateTime newTo) = BusinessGrowthReport.DefaultRange(today, newValue.Value, FirstDay, 12);
            DateFrom = newFrom;
            DateTo = newTo;
        }

        Changed();
    }

    /// <summary>
    /// A currency change needs no fetch, since rates are cached. Present rebuilds the foreign
    /// columns and verdict, and the budget's foreign amount is recomputed.
    /// </summary>
    partial void OnSelectedFxChanged(GrowthFxChoice? value)
    {
        if (IsReady && _result is not null)
        {
            Present();
            ComputeBudget();
        }
    }

    partial void OnSelectedMeasureChanged(GrowthMeasureChoice? value)
    {
        if (IsReady && _result is not null)
        {
            Present();
        }
    }

    /// <summary>
    /// Purchase-budget panel: four text inputs and the formatted figures ComputeBudget derives from
    /// them.
    /// </summary>
    [ObservableProperty] private bool _budgetOpen;
    [ObservableProperty] private string _plannedSalesText = string.Empty;
    [ObservableProperty] private string _wantedInventoryText = string.Empty;
    [ObservableProperty] private string _currentInventoryText = string.Empty;
    [ObservableProperty] private string _onTheWayText = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasBudgetInFx))]
    private string _budgetInFx = string.Empty;

    [ObservableProperty] private string _budgetReplenish = string.Empty;
    [ObservableProperty] private string _budgetGrow = string.Empty;
    [ObservableProperty] private string _budgetTotal = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasBudgetMessage))]
    private string _budgetMessage = string.Empty;

    /// <summary>
    /// Set on the first edit by the user; from then on ProposeBudget stops overwriting the inputs.
    /// _proposing keeps the proposal's own writes from setting it.
    /// </summary>
    private bool _budgetTouched;
    private bool _proposing;

    public bool HasBudgetInFx => BudgetInFx.Length > 0;

    public bool HasBudgetMessage => BudgetMessage.Length > 0;

    [RelayCommand]
    private void ToggleBudget()
    {
        BudgetOpen = !BudgetOpen;
        if (BudgetOpen)
        {
            ComputeBudget();
        }
    }

    partial void OnPlannedSalesTextChanged(string value) => BudgetEdited();

    partial void OnWantedInventoryTextChanged(string value) => BudgetEdited();

    partial void OnCurrentInventoryTextChanged(string value) => BudgetEdited();

    partial void OnOnTheWayTextChanged(string value) => BudgetEdited();

    private void BudgetEdited()
    {
        if (!_proposing)
        {
            _budgetTouched = true;
        }

        ComputeBudget();
    }

    private static string Plain(decimal v) => v.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>
    /// The proposal takes planned sales from the last finished period's CostOfSales, sets both the
    /// wanted and current inventory to today's inventory cost, and sets the amount on the way to 0.
    /// Every assignment already recomputes the budget. The final ComputeBudget still matters,
    /// because setting an unchanged value raises no change.
    /// </summary>
    private void ProposeBudget()
    {
        if (_budgetTouched)
        {
            return;
        }

        GrowthRow? last = _result?.Rows.LastOrDefault(r => !r.Period.InProgress);
        _proposing = true;
        PlannedSalesText = Plain(last?.CostOfSales ?? 0m);
        WantedInventoryText = Plain(_currentInventory);
        CurrentInventoryText = Plain(_currentInventory);
        OnTheWayText = "0";
        _proposing = false;
        ComputeBudget();
    }

    private void ComputeBudget()
    {
        // If any input fails to parse, all four outputs are cleared and the invalid-input message
        // is shown.
        if (!DecimalInput.TryParse(PlannedSalesText, out decimal planned)
            || !DecimalInput.TryParse(WantedInventoryText, out decimal wanted)
            || !DecimalInput.TryParse(CurrentInventoryText, out decimal current)
            || !DecimalInput.TryParse(OnTheWayText, out decimal onTheWay))
        {
            BudgetTotal = BudgetInFx = BudgetGrow = BudgetReplenish = string.Empty;
            BudgetMessage = Loc.Get("Str_Growth_BudgetInvalid");
            return;
        }

        PurchaseBudgetResult result = PurchaseBudget.Compute(planned, wanted, current, onTheWay);
        BudgetReplenish = Money(result.Replenish);
        BudgetGrow = Money(result.Grow);
        BudgetTotal = Money(result.ToBuy);
        BudgetMessage = result.NothingToBuy ? Loc.Get("Str_Growth_BudgetNothing") : string.Empty;
        // The total is shown in the selected currency by dividing by its current rate. For
        // example, 50,000 to buy at a rate of 1,000 gives 50. It is hidden when there is no
        // currency or no usable current rate.
        BudgetInFx = SelectedFx?.CurrencyId is { } c
                     && _currentRates.TryGetValue(c, out decimal rate) && rate > 0
            ? string.Format(System.Globalization.CultureInfo.CurrentCulture,
                Loc.Get("Str_Growth_BudgetInFx"), Money(result.ToBuy / rate), SelectedFx.Code)
            : string.Empty;
    }

    /// <summary>
    /// A fraction becomes a one-decimal percent in the current culture, for example 0.256 gives
    /// 25.6 %. A null value shows a dash.
    /// </summary>
    private static string Percent(decimal? v) => v?.ToString("P1", System.Globalization.CultureInfo.CurrentCulture)
                                                 ?? "—";

    internal static string Money(decimal? v) => v is { } x ? TabularReportViewModel.Money(x) : "—";

    internal static XlsxCell Number(decimal? v) => v is { } x ? XlsxCell.OfNumber(x) : XlsxCell.Empty;

    /// <summary>
    /// Builds the change suffix. The fraction's absolute value is rounded to a whole percent: 0.124
    /// gives " ▲ 12 %", -0.3 gives " ▼ 30 %", and -0.004 rounds to 0 and gives " = 0 %". A null
    /// fraction adds nothing.
    /// </summary>
    private static string Variation(decimal? fraction)
    {
        if (fraction is not { } f)
        {
            return string.Empty;
        }

        decimal percent = Math.Round(Math.Abs(f) * 100m, 0);
        if (percent == 0m)
        {
            return " = 0 %";
        }

        string arrow = f > 0 ? "▲" : "▼";
        return $" {arrow} {percent.ToString("N0", System.Globalization.CultureInfo.CurrentCulture)} %";
    }

    private static string Cap(string s) => s.Length == 0 ? s : char.ToUpper(s[0], System.Globalization.CultureInfo.CurrentCulture) + s[1..];

    /// <summary>
    /// A month shows as a capitalised month name with year; a week shows its first and last day as
    /// dd/MM. An in-progress period gets a localized suffix in parentheses.
    /// </summary>
    private string PeriodLabel(GrowthPeriod p)
    {
        System.Globalization.CultureInfo culture = System.Globalization.CultureInfo.CurrentCulture;
        string label = Granularity == GrowthGranularity.Month
            ? Cap(p.From.ToString("MMMM yyyy", culture))
            : p.From.ToString("dd/MM", culture) + " - " + p.To.ToString("dd/MM", culture);
        return p.InProgress ? label + " (" + Loc.Get("Str_Growth_InProgress") + ")" : label;
    }

    /// <summary>
    /// The columns follow a fixed order. Expense and result columns need expense permission,
    /// foreign columns need a currency, and four-period averages appear only for weeks. Margin is
    /// exported as a percentage number (0.25 becomes 25).
    /// </summary>
    private List<Col> BuildColumns()
    {
        // The no-currency entry has a null id, so only a real currency adds the foreign columns.
        GrowthFxChoice? foreign = SelectedFx is { CurrencyId: not null } ? SelectedFx : null;
        List<Col> cols =
        [
            new(Loc.Get("Str_Growth_ColPeriod"), 170, false,
                r => PeriodLabel(r.Period), r => XlsxCell.OfText(PeriodLabel(r.Period))),
            new(Loc.Get("Str_Growth_ColSold"), 190, true,
                r => Money(r.Sold) + Variation(r.SoldChange), r => XlsxCell.OfNumber(r.Sold)),
            new(Loc.Get("Str_Growth_ColProfit"), 190, true,
                r => Money(r.Profit) + Variation(r.ProfitChange), r => XlsxCell.OfNumber(r.Profit)),
            new(Loc.Get("Str_Growth_ColMargin"), 100, true,
                r => Percent(r.Margin), r => r.Margin is { } m ? XlsxCell.OfNumber(m * 100m) : XlsxCell.Empty),
        ];
        if (CanSeeExpenses)
        {
            cols.Add(new Col(Loc.Get("Str_Growth_ColExpenses"), 130, true,
                r => Money(r.Expenses), r => Number(r.Expenses)));
            cols.Add(new Col(Loc.Get("Str_Growth_ColResult"), 140, true,
                r => Money(r.Result), r => Number(r.Result)));
        }

        cols.Add(new Col(Loc.Get("Str_Growth_ColInventory"), 190, true,
            r => Money(r.Inventory) + Variation(r.InventoryChangeFraction), r => XlsxCell.OfNumber(r.Inventory)));
        cols.Add(new Col(Loc.Get("Str_Growth_ColInventoryChange"), 150, true,
            r => Money(r.InventoryChange), r => XlsxCell.OfNumber(r.InventoryChange)));
        cols.Add(new Col(Loc.Get("Str_Growth_ColTurns"), 130, true,
            r => Money(r.Turns), r => Number(r.Turns)));
        cols.Add(new Col(Loc.Get("Str_Growth_ColPerPeso"), 190, true,
            r => Money(r.ProfitPerInventory), r => Number(r.ProfitPerInventory)));
        if (foreign is not null)
        {
            cols.Add(new Col(string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    Loc.Get("Str_Growth_ColInventoryFx"), foreign.Code), 170, true,
                r => Money(r.InventoryFx), r => Number(r.InventoryFx)));
            cols.Add(new Col(string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    Loc.Get("Str_Growth_ColProfitFx"), foreign.Code), 150, true,
                r => Money(r.ProfitFx), r => Number(r.ProfitFx)));
        }

        if (Granularity == GrowthGranularity.Week)
        {
            cols.Add(new Col(Loc.Get("Str_Growth_ColSold4"), 190, true,
                r => Money(r.SoldAverage4), r => Number(r.SoldAverage4)));
            cols.Add(new Col(Loc.Get("Str_Growth_ColProfit4"), 190, true,
                r => Money(r.ProfitAverage4), r => Number(r.ProfitAverage4)));
        }

        return cols;
    }

    /// <summary>
    /// Returns one rate per period, in the same order as closesUtc. The in-progress period uses the
    /// current rate when one is known; any other period uses the lot-based rate at its close. With
    /// no currency selected it returns null.
    /// </summary>
    private IReadOnlyList<decimal?>? RatesFor(IReadOnlyList<DateTime> closesUtc)
    {
        if (FxCurrency is not { } id)
        {
            return null;
        }

        List<decimal?> rates = new(_periods.Count);
        for (int i = 0; i < _periods.Count; i++)
        {
            rates.Add(_periods[i].InProgress && _currentRates.TryGetValue(id, out decimal now)
                ? now
                : InventoryValueTimeline.RateAt(_lots, id, closesUtc[i]));
        }

        return rates;
    }

    private void Present()
    {
        if (_periods.Count == 0)
        {
            ClearResult();
            return;
        }

        Guid? place = Locations?.LocationId;
        // Each period closes at the end of the UTC range of its last local day.
        List<DateTime> closes = _periods.Select(p => LocalDay.RangeUtc(p.To, p.To).Item2).ToList();
        List<DateTime> points = [];
        // An extra opening point, the close of the day before the first period, comes first. That
        // gives one more inventory value than there are periods: 12 periods give 13 points, the
        // first being opening stock.
        points.Add(LocalDay.RangeUtc(_periods[0].From.AddDays(-1), _periods[0].From.AddDays(-1)).Item2);
        points.AddRange(closes);
        IReadOnlyList<decimal> inventories = InventoryValueTimeline.ValueAt(_products, _lots, _movements, place, points);

        // Expenses are passed only with expense permission; otherwise null goes in their place.
        _result = BusinessGrowthReport.Build(_periods, Granularity, _sales, CanSeeExpenses ? _expenses : null,
            inventories, RatesFor(closes));
        _cols = BuildColumns();
        (string column, bool descending) = SortBy("period", true);
        List<ReportRowView> rows = BusinessGrowthReport.Sort(_result.Rows, column, descending)
            .Select(r => RowOf(false, [.. _cols.Select(c => c.Text(r))])).ToList();
        // The KPIs add up finished periods only, so a partial current period can't skew the
        // totals; a null result counts as 0.
        List<GrowthRow> finished = _result.Rows.Where(r => !r.Period.InProgress).ToList();
        List<ReportKpi> kpis =
        [
            new(Loc.Get("Str_Growth_KpiSold"), Money(finished.Sum(r => r.Sold))),
            new(Loc.Get("Str_Growth_KpiProfit"), Money(finished.Sum(r => r.Profit))),
        ];
        if (CanSeeExpenses)
        {
            kpis.Add(new ReportKpi(Loc.Get("Str_Growth_KpiResult"), Money(finished.Sum(r => r.Result ?? 0m))));
        }

        // This KPI shows today's inventory cost, not the value at the end of any period.
        kpis.Add(new ReportKpi(Loc.Get("Str_Growth_KpiInventory"), Money(_currentInventory)));
        List<string> notes = [];
        if (Granularity == GrowthGranularity.Week)
        {
            notes.Add(Loc.Get("Str_Growth_NoteWeek"));
        }

        if (FxCurrency is not null)
        {
            notes.Add(Loc.Get("Str_Growth_NoteFx"));
        }

        if (CanSeeExpenses && _fixedNotice is not null)
        {
            // The fixed-expense notice is put at the front of the notes.
            notes.Insert(0, _fixedNotice);
        }

        if (CanSeeExpenses && place is not null)
        {
            notes.Add(Loc.Get("Str_PeriodResult_NoteExpensesWholeBusiness"));
        }

        notes.Add(Loc.Get("Str_Growth_NoteSync"));
        SetResult(rows, kpis, string.Join(" ", notes));

        // Share of current inventory that is stuck; it shows a dash when inventory is zero, which
        // avoids dividing by zero.
        decimal stuck = _stuckNoMovement + _stuckSlow;
        SetBlock(string.Format(System.Globalization.CultureInfo.CurrentCulture,
                Loc.Get("Str_Growth_StuckTitle"), StuckDays),
            new[]
            {
                new ReportKpi(Loc.Get("Str_Growth_StuckNoMovement"), Money(_stuckNoMovement)),
                new ReportKpi(Loc.Get("Str_Growth_StuckSlow"), Money(_stuckSlow)),
                new ReportKpi(Loc.Get("Str_Growth_StuckShare"),
                    _currentInventory > 0 ? Percent(stuck / _currentInventory) : "—"),
            });
        Verdict = VerdictText(_result.Verdict);
        // Must follow the assignment of _result, because the proposal reads its last finished row.
        ProposeBudget();

        // Bars follow the order of _result.Rows, not the sort chosen for the table.
        FillBars(_result.Rows);
        OnPropertyChanged(nameof(ChartTitle));
        OnPropertyChanged(nameof(ShowChart));
    }

    private void FillBars(IReadOnlyList<GrowthRow> rows)
    {
        Bars.Clear();
        GrowthMeasure measure = SelectedMeasure?.Value ?? GrowthMeasure.Profit;
        decimal Pick(GrowthRow r) => measure switch
        {
            GrowthMeasure.Inventory => r.Inventory,
            GrowthMeasure.Sold => r.Sold,
            _ => r.Profit,
        };
        // Bars are scaled to the largest value, and zero or negative values get no height. For
        // example, with a maximum of 200,000 a value of 50,000 gets 30 px. A value of 500 would
        // get 0.3 px and is raised to the 4 px minimum so it stays visible.
        decimal max = rows.Count == 0 ? 0m : rows.Max(Pick);
        foreach (GrowthRow row in rows)
        {
            decimal value = Pick(row);
            double height = max > 0 && value > 0 ? ChartHeightPx * (double)(value / max) : 0;
            string axis = Granularity == GrowthGranularity.Month
                ? Cap(row.Period.From.ToString("MMM", System.Globalization.CultureInfo.CurrentCulture))
                : row.Period.From.ToString("dd/MM", System.Globalization.CultureInfo.CurrentCulture);
            Bars.Add(new WeekBar(axis, value, Math.Max(height, value > 0 ? 4 : 0), row.Period.InProgress,
                PeriodLabel(row.Period) + ": " + Money(value)));
        }
    }

    /// <summary>
    /// Builds the verdict from the period label, the trend and the absolute inventory change. The
    /// result is appended when present, and the currency trend only when the verdict has one and a
    /// foreign currency is selected. A full stop closes the sentence.
    /// </summary>
    private string VerdictText(GrowthVerdict? v)
    {
        if (v is null)
        {
            return string.Empty;
        }

        System.Globalization.CultureInfo culture = System.Globalization.CultureInfo.CurrentCulture;
        string label = Granularity == GrowthGranularity.Month
            ? v.Period.From.ToString("MMMM", culture)
            : string.Format(culture, Loc.Get("Str_Growth_VerdictWeek"), v.Period.From.ToString("dd/MM", culture));
        string text = string.Format(culture, Loc.Get(v.Trend switch
        {
            GrowthTrend.Up => "Str_Growth_VerdictUp",
            GrowthTrend.Down => "Str_Growth_VerdictDown",
            _ => "Str_Growth_VerdictSame",
        }), label, Money(Math.Abs(v.InventoryChange)));
        if (v.Result is { } result)
        {
            text += string.Format(culture, Loc.Get("Str_Growth_VerdictResult"), Money(result));
        }

        if (v.FxTrend is { } fx && v.FxChangeFraction is { } percent && SelectedFx is { } pair
                                                                     && pair.CurrencyId is not null)
        {
            text += string.Format(culture, Loc.Get(fx switch
            {
                GrowthTrend.Up => "Str_Growth_VerdictFxUp",
                GrowthTrend.Down => "Str_Growth_VerdictFxDown",
                _ => "Str_Growth_VerdictFxSame",
            }), pair.Code, Math.Round(Math.Abs(percent) * 100m, 0).ToString("N0", culture));
        }

        return text + ".";
    }

    /// <summary>
    /// The export uses the same sort and the same _cols as the screen, but writes numeric cells
    /// instead of formatted text.
    /// </summary>
    protected override IReadOnlyList<IReadOnlyList<XlsxCell>> ExportCells()
    {
        if (_result is null)
        {
            return [];
        }

        (string column, bool descending) = SortBy("period", true);
        List<IReadOnlyList<XlsxCell>> rows = [];
        rows.AddRange(BusinessGrowthReport.Sort(_result.Rows, column, descending)
            .Select(r =>
            {
                List<XlsxCell> cells = [];
                cells.AddRange(_cols.Select(c => c.Cell(r)));
                return (IReadOnlyList<XlsxCell>)cells;
            }));
        return rows;
    }

    /// <summary>
    /// Holds one column: header, width and right alignment for the table, plus one formatter for
    /// screen text and one for the export cell.
    /// </summary>
    private sealed record Col(string Header, double Width, bool Right, Func<GrowthRow, string> Text, Func<GrowthRow, XlsxCell> Cell);
}
