/*
 * Shows the slow-moving stock report. LoadAsync fetches all lots, the movements of those lots and
 * the stock-holding products, turns the chosen local date range into a UTC window and a day count,
 * and builds the result once with SlowMovingReport.Build. Present and ExportCells both read that
 * stored result through Shown, which filters it by the chosen class and sorts it again. So a class
 * or sort change only re-presents, while a threshold change goes through Changed instead. The KPI
 * totals come from the whole result, not from the filtered rows.
 */
using Valdarex.Catalog.Abstractions;
using Valdarex.Inventory.Abstractions;
using Valdarex.Ui.Core.Controls;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Services.Export;
using Valdarex.Ui.Core.Services.Printing;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Valdarex.Ui.Core.Views.Reports;

/// <summary>
/// Stock that does not move: products with no sale in the period, or whose stock would last
/// longer than the threshold at the period's daily sales (<see cref="SlowMovingReport"/>).
/// </summary>
public partial class SlowMovingViewModel(
    ISessionService session, IPrintService printService, IFilePicker filePicker, ILocalizationService loc,
    INavigationService navigation, ISettingsRepository settings, ViewingLocation locations,
    IProductRepository products, ILotRepository lots, ILotMovementRepository movements)
    : TabularReportViewModel(session, printService, filePicker, loc, navigation, settings, locations,
        LocalDay.Today.AddDays(-(SlowMovingReport.DefaultAnalysisDays - 1)))
{
    /// <summary>
    /// Null until the first load finishes; while it is null, Present clears the view and the export
    /// is empty.
    /// </summary>
    private SlowMovingResult? _result;

    /// <summary>
    /// Held as a double for binding. LoadAsync uses the default for NaN or values below 1 and
    /// truncates the rest, so 45.9 becomes 45.
    /// </summary>
    [ObservableProperty] private double _thresholdValue = SlowMovingReport.DefaultThresholdDays;

    [ObservableProperty] private SlowClassChoice? _selectedClass;

    public IReadOnlyList<SlowClassChoice> ClassChoices { get; } =
    [
        new(SlowMovingFilter.All, loc.Get("Str_SlowMoving_ClassAll")),
        new(SlowMovingFilter.NoMovement, loc.Get("Str_SlowMoving_ClassNoMovement")),
        new(SlowMovingFilter.Slow, loc.Get("Str_SlowMoving_ClassSlow")),
    ];

    public override string Title => Loc.Get("Str_SlowMoving_Title");
    protected override string ExportFileStem => "inventario-lento";

    public override IReadOnlyList<ReportColumn> Columns =>
    [
        new(Loc.Get("Str_SlowMoving_ColProduct"), 260, false),
        new(Loc.Get("Str_SlowMoving_ColStock"), 100, true),
        new(Loc.Get("Str_SlowMoving_ColSold"), 100, true),
        new(Loc.Get("Str_SlowMoving_ColCoverage"), 110, true),
        new(Loc.Get("Str_SlowMoving_ColLastSale"), 110, true),
        new(Loc.Get("Str_SlowMoving_ColValue"), 130, true),
    ];

    protected override IEnumerable<SortOption> BuildSortOptions()
    {
        var options = new List<SortOption>();
        SortChoices.AddBoth(options, Loc, "value", "Str_SlowMoving_ColValue", SortKind.Number);
        SortChoices.AddBoth(options, Loc, "coverage", "Str_SlowMoving_ColCoverage", SortKind.Number);
        // "name" is not a key of its own in Sort; Sort's fallback branch orders by name.
        SortChoices.AddBoth(options, Loc, "name", "Str_SlowMoving_ColProduct", SortKind.Text);
        return options;
    }

    protected override void SortChanged() => Present();

    partial void OnThresholdValueChanged(double value) => Changed();

    /// <summary>
    /// Filters the stored result again without reloading, because Build has already classified
    /// every row.
    /// </summary>
    partial void OnSelectedClassChanged(SlowClassChoice? value) => Present();

    protected override async Task LoadAsync()
    {
        var orgId = Session.OrganizationId;
        var (from, to) = Range();
        var (fromUtc, toUtc) = LocalDay.RangeUtc(from, to);
        var lotList = await lots.GetAllAsync(orgId);
        var moves = await movements.GetByLotsAsync(orgId, [.. lotList.Select(l => l.Id)]);
        // Inactive products are included, so dead stock of a discontinued product still appears if
        // it holds stock.
        var stocked = (await products.GetAllAsync(orgId, includeInactive: true)).Where(p => p.HoldsStock);
        var threshold = double.IsNaN(ThresholdValue) || ThresholdValue < 1
            ? SlowMovingReport.DefaultThresholdDays : (int)ThresholdValue;
        // The day count includes both ends. With the default start of today minus 89 days, the
        // range covers 90 days, matching DefaultAnalysisDays.
        _result = SlowMovingReport.Build(stocked, lotList, moves, fromUtc, toUtc,
            (to.Date - from.Date).Days + 1, threshold, Locations.LocationId, LocalDay.ActiveZone, orderByValue: true);
        Present();
    }

    private IReadOnlyList<SlowMovingRow> Shown(SlowMovingResult r)
    {
        var filter = SelectedClass?.Value ?? SlowMovingFilter.All;
        var rows = r.Rows.Where(x => filter == SlowMovingFilter.All
            || (filter == SlowMovingFilter.NoMovement ? x.Class == SlowMovingClass.NoMovement : x.Class == SlowMovingClass.Slow));
        // When no sort has been chosen, rows are ordered by value, descending.
        var (key, descending) = SortBy("value", fallbackDescending: true);
        return SlowMovingReport.Sort(rows, key, descending);
    }

    private void Present()
    {
        if (_result is not { } r) { ClearResult(); return; }
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // NoMovement rows have no coverage, and rows without a sale have no date; both show a
        // dash.
        var rows = Shown(r).Select(x => RowOf(false, x.Name, x.Stock.ToString("N2", culture), x.Sold.ToString("N2", culture),
            x.CoverageDays is { } c ? c.ToString("N0", culture) : "—",
            x.LastSale is { } d ? LocalDay.ToLocal(d).ToString("dd/MM/yyyy", culture) : "—", Money(x.CostValue))).ToList();
        SetResult(rows,
        [
            new ReportKpi(Loc.Get("Str_SlowMoving_ClassNoMovement"), $"{r.NoMovementCount} · {Money(r.NoMovementValue)}"),
            new ReportKpi(Loc.Get("Str_SlowMoving_ClassSlow"), $"{r.SlowCount} · {Money(r.SlowValue)}"),
        ]);
    }

    /// <summary>
    /// Uses the same filter and order as the screen, but writes raw numbers. An empty cell stands
    /// for missing coverage.
    /// </summary>
    protected override IReadOnlyList<IReadOnlyList<XlsxCell>> ExportCells() =>
        _result is not { } r ? [] :
        [.. Shown(r).Select(x => (IReadOnlyList<XlsxCell>)
        [
            XlsxCell.OfText(x.Name), XlsxCell.OfNumber(x.Stock), XlsxCell.OfNumber(x.Sold),
            x.CoverageDays is { } c ? XlsxCell.OfNumber(c) : XlsxCell.Empty,
            XlsxCell.OfDate(x.LastSale is { } d ? DateOnly.FromDateTime(LocalDay.ToLocal(d)) : null),
            XlsxCell.OfNumber(x.CostValue),
        ])];
}
