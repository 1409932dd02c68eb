/*
 * Loads delivered sales for a local date range, optionally narrows them to one shop location, and
 * passes them with the chosen weekday to HourlySalesReport.Build, caching the result in _result.
 * Present turns that cached result into table rows plus a total row, chart bars scaled to a fixed
 * height, and busiest and quietest hour figures. Sort changes and chart-mode toggles only re-run
 * Present, while a weekday change calls Changed. ExportCells reuses the table's ordering so the
 * spreadsheet matches the screen.
 */
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Services.Printing;
using Valdarex.Ui.Core.Services;
using Valdarex.Catalog.Abstractions;
using System.Collections.ObjectModel;
using Valdarex.POS.Abstractions;
using Valdarex.Ui.Core.Controls;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services.Export;
using Valdarex.Ui.Core.Views.Dashboard;
using CommunityToolkit.Mvvm.ComponentModel;
using static Valdarex.Ui.Core.Formatting.LocalDay;

namespace Valdarex.Ui.Core.Views.Reports;

/// <summary>One weekday choice — null DayOfWeek means "all weekdays".</summary>
public sealed record WeekdayChoice(DayOfWeek? Day, string Label);

/// <summary>
/// Sales per hour of the day over the selected period, optionally limited to one weekday.
/// The weekday picker includes an "all weekdays" option alongside each concrete weekday.
/// </summary>
public partial class SalesByHourViewModel(
    ISessionService session, IPrintService printService, IFilePicker filePicker, ILocalizationService loc,
    INavigationService navigation, ISettingsRepository settings, ViewingLocation locations,
    ISaleRepository sales,
    IShiftRepository shifts,
    ICashRegisterRepository? registers = null)
    : TabularReportViewModel(session, printService, filePicker, loc, navigation, settings, locations,
        LocalDay.Today.AddDays(-(SalesByHourViewModel.DefaultDays - 1)))
{
    public const int DefaultDays = 30;

    /// <summary>
    /// The largest bar gets this height and every other bar is scaled in proportion to it.
    /// </summary>
    private const double ChartHeightPx = 120;

    private HourlySalesResult? _result;

    [ObservableProperty] private bool _chartByCount; // false = value sold (net), true = number of sales

    /// <summary>The selected weekday; null Day means all weekdays combined.</summary>
    [ObservableProperty] private WeekdayChoice? _selectedWeekday;

    /// <summary>
    /// Makes sure the weekday default is applied only on the first load, so a later user choice is
    /// kept.
    /// </summary>
    private bool _defaultsSet;

    private IReadOnlyList<WeekdayChoice>? _weekdayChoices;

    public ObservableCollection<WeekBar> Bars { get; } = [];

    /// <summary>Weekday choices in DateTimeFormatInfo.FirstDayOfWeek order, with the all-weekdays
    /// option first; built once.</summary>
    public IReadOnlyList<WeekdayChoice> WeekdayChoices => _weekdayChoices ??= BuildWeekdays(Loc);

    /// <summary>
    /// Rotates the seven days to start at the culture's FirstDayOfWeek. With Monday (1) as the
    /// first day, i = 6 gives (1 + 6) % 7 = 0, so Sunday comes last.
    /// </summary>
    private static IReadOnlyList<WeekdayChoice> BuildWeekdays(ILocalizationService loc)
    {
        var format = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat;
        var first = (int)format.FirstDayOfWeek;
        var list = new List<WeekdayChoice>(8)
        {
            new(null, loc.Get("Str_SalesByHour_AllWeekdays"))
        };
        for (var i = 0; i < 7; i++)
        {
            var day = (DayOfWeek)((first + i) % 7);
            var name = format.GetDayName(day);
            // Capitalises the first letter for cultures whose day names are lowercase. An empty
            // name is returned unchanged so that name[0] is never read.
            list.Add(new WeekdayChoice(day,
                name.Length == 0 ? name : char.ToUpper(name[0], System.Globalization.CultureInfo.CurrentCulture) + name[1..]));
        }
        return list;
    }

    public override string Title => Loc.Get("Str_SalesByHour_Title");
    protected override string ExportFileStem => "ventas-por-hora";
    public bool ShowChart => Bars.Count > 0;
    public string ChartTitle => Loc.Get(ChartByCount
        ? "Str_SalesByHour_ChartCount"
        : "Str_SalesByHour_ChartSold");

    public override IReadOnlyList<ReportColumn> Columns =>
    [
        new(Loc.Get("Str_SalesByHour_ColHour"), 130, false),
        new(Loc.Get("Str_SalesByHour_ColSales"), 90, true),
        new(Loc.Get("Str_SalesByHour_ColSold"), 140, true),
        new(Loc.Get("Str_SalesByHour_ColAverage"), 150, true),
        new(Loc.Get("Str_SalesByHour_ColShare"), 90, true),
    ];

    protected override IEnumerable<SortOption> BuildSortOptions()
    {
        // Hour ascending and descending are listed first, then net and sales each get both
        // directions through AddBoth.
        var options = new List<SortOption>(2)
        {
            new("hour", Loc.Get("Str_SalesByHour_SortHourAsc"), false),
            new("hour", Loc.Get("Str_SalesByHour_SortHourDesc"), true),
        };
        SortChoices.AddBoth(options, Loc, "net", "Str_SalesByHour_ColSold", SortKind.Number);
        SortChoices.AddBoth(options, Loc, "sales", "Str_SalesByHour_ColSales", SortKind.Number);
        return options;
    }

    protected override void SortChanged() => Present();

    private IReadOnlyList<HourlySalesRow> Ordered(HourlySalesResult r)
    {
        // Passes hour ascending as the default key, and the same ordering feeds both the table and
        // the export.
        var (key, descending) = SortBy("hour", fallbackDescending: false);
        return HourlySalesReport.Sort(r.Hours, key, descending);
    }

    /// <summary>
    /// The end hour wraps at midnight, so 23 gives "23:00 - 00:00".
    /// </summary>
    private static string HourLabel(int h) => $"{h:00}:00 - {(h + 1) % 24:00}:00";

    protected override async Task LoadAsync()
    {
        if (!_defaultsSet)
        {
            _defaultsSet = true;
            // Writing the backing field skips OnSelectedWeekdayChanged and so avoids calling
            // Changed in the middle of a load. The explicit notification afterwards still updates
            // the picker.
            _selectedWeekday ??= WeekdayChoices[0]; // first option is always the all-weekdays one
            OnPropertyChanged(nameof(SelectedWeekday));
        }
        var (from, to) = Range();
        var orgId = Session.OrganizationId;
        // Converts the local day range into UTC bounds for the repository query.
        var (fromUtc, toUtc) = Valdarex.Ui.Core.Formatting.LocalDay.RangeUtc(from, to);
        var rows = await sales.GetDeliveredInRangeAsync(orgId, fromUtc, toUtc);
        var place = Locations?.LocationId;
        // Location filtering runs only when a location is picked and a register repository was
        // supplied. Otherwise every delivered sale is kept.
        if (await PeriodSales.PlacesAsync(orgId, place, shifts, registers) is { } locs)
            rows = locs.Filter(rows, place);
        _result = HourlySalesReport.Build(rows, from, to, ActiveZone, SelectedWeekday?.Day);
        Present();
    }

    private void Present()
    {
        Bars.Clear();
        // With no loaded result the table is cleared and the chart is hidden.
        if (_result is not { } r) { ClearResult(); OnPropertyChanged(nameof(ShowChart)); return; }

        var culture = System.Globalization.CultureInfo.CurrentCulture;
        var rows = Ordered(r).Select(h => RowOf(false,
            HourLabel(h.Hour), h.Sales.ToString(culture), Money(h.Net), Money(h.AveragePerDay),
            h.Share.ToString("P1", culture))).ToList();
        // In the total row the daily average is net divided by Days, or 0 when Days is 0. The
        // share shows 100% when net is positive and 0% otherwise.
        rows.Add(RowOf(true,
            Loc.Get("Str_SalesByHour_Total"), r.Sales.ToString(culture), Money(r.Net),
            Money(r.Days > 0 ? r.Net / r.Days : 0), (r.Net > 0 ? 1m : 0m).ToString("P1", culture)));

        // The scale is taken across all hours, and the bars follow r.Hours order rather than the
        // table sort.
        var maxVal = r.Hours.Max(h => ChartByCount ? (decimal)h.Sales : h.Net);
        foreach (var h in r.Hours)
        {
            var val = ChartByCount ? (decimal)h.Sales : h.Net;
            // With maxVal 500 and val 125, height is 120 × 0.25 = 30 px. Any positive value gets
            // at least 4 px so that small hours stay visible.
            var height = maxVal > 0 && val > 0 ? ChartHeightPx * (double)(val / maxVal) : 0;
            var tooltip = HourLabel(h.Hour) + ": " +
                          (ChartByCount ? val.ToString("N0", culture) : Money(val));
            // WeekBar.Label exposes just the hour number ("00".."23").
            Bars.Add(new WeekBar(h.Hour.ToString("00", culture), val,
                Math.Max(height, val > 0 ? 4 : 0), r.BusiestHour == h.Hour, tooltip));
        }

        const string none = "—";
        SetResult(rows,
        [
            new(Loc.Get("Str_SalesByHour_KpiTotal"), Money(r.Net)),
            new(Loc.Get("Str_SalesByHour_KpiBusiest"),
                r.BusiestHour is { } b ? HourLabel(b) + " (" + Money(r.Hours[b].Net) + ")" : none),
            new(Loc.Get("Str_SalesByHour_KpiQuietest"),
                r.QuietestHour is { } q ? HourLabel(q) + " (" + Money(r.Hours[q].Net) + ")" : none),
        ], "");
        OnPropertyChanged(nameof(ShowChart));
        OnPropertyChanged(nameof(ChartTitle));
    }

    protected override IReadOnlyList<IReadOnlyList<XlsxCell>> ExportCells()
    {
        // Returns an empty sheet when nothing has been loaded.
        if (_result is not { } r) return [];
        // Writes raw numbers instead of formatted text. CellsOf multiplies share by 100, so 0.125
        // is exported as 12.5.
        var rows = Ordered(r).Select(h => CellsOf(XlsxCell.OfText(HourLabel(h.Hour)),
            h.Sales, h.Net, h.AveragePerDay, h.Share)).ToList();
        rows.Add(CellsOf(XlsxCell.OfText(Loc.Get("Str_SalesByHour_Total")),
            r.Sales, r.Net, r.Days > 0 ? r.Net / r.Days : 0, r.Net > 0 ? 1m : 0m));
        return rows;
    }

    partial void OnChartByCountChanged(bool value)
    {
        // Switching between amount and count needs no reload, and the refresh is skipped until the
        // report is ready.
        if (IsReady) Present();
    }

    partial void OnSelectedWeekdayChanged(WeekdayChoice? value) => Changed();

    /// <summary>One export row: label, number of sales, net, daily average and share in percent.</summary>
    internal static IReadOnlyList<XlsxCell> CellsOf(XlsxCell first, int sales, decimal net, decimal avg, decimal share) =>
    [
        first,
        XlsxCell.OfNumber(sales),
        XlsxCell.OfNumber(net),
        XlsxCell.OfNumber(avg),
        XlsxCell.OfNumber(share * 100),
    ];
}
