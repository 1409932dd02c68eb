/*
 * Drives the period result screen. It checks permissions, reads both periods through the
 * repositories, builds the side-by-side statement with PeriodResultReport, and hands rows, KPIs
 * and notes to the base report. LoadAsync works out the previous range and loads the sheet costs,
 * places and reasons once. It then calls PeriodAsync for each period in turn. The finished
 * statement is kept in _statement, which both Present and ExportCells read.
 */
using Valdarex.Ui.Core.Services.Printing;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Controls;
using Valdarex.Catalog.Abstractions;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Valdarex.Inventory.Abstractions;
using Valdarex.Inventory.Entities;
using Valdarex.POS;
using Valdarex.POS.Abstractions;
using Valdarex.POS.Entities;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Services.Export;
using Valdarex.Ui.Core.Views.Expenses;
using LocalDay = Valdarex.Ui.Core.Formatting.LocalDay;
using WriteOffReason = Valdarex.Inventory.Entities.WriteOffReason;

namespace Valdarex.Ui.Core.Views.Reports;

/// <summary>
/// What a period left — and the same report laid over the period before it, so the question
/// "am I doing better than last month?" has an answer on one screen instead of two reports
/// read against each other by hand.
///
/// One column per period; where the other column is shown a variation goes with it.
/// </summary>
/// <remarks>
/// Sales already counts only what actually left. The <b>write-offs</b> are reported too: what
/// was destroyed is a real cost even though the stock record says the product is still there.
/// Cancelled ones are left out here, as everywhere else.
///
/// <b>What you earned after paying for things and for what got lost</b> — the STATEMENT: the
/// sales, their cost and the gross profit they made, then what the business spent and what it
/// lost.
/// The result is what is left; a negative one is still a result, and showing it can never make
/// the business look better than it is.
///
/// Expenses show what the period ACTUALLY took: each expense's share of the range, the way
/// <see cref="ExpenseAllocation"/> counts it.
/// </remarks>
public class PeriodResultViewModel : TabularReportViewModel
{
    // ─── Reading ────────────────────────────────────────────────────────────

    private ISaleRepository _saleRepo;
    private ILotMovementRepository _movementRepo;
    private IShiftRepository _shiftRepo;
    private IExpenseRepository _expenseRepo;
    private IStockWriteOffRepository _writeOffRepo;
    private IWriteOffReasonRepository _reasonRepo;
    /// <summary>
    /// These three may be null. Without a sheet loader, both periods are read with no sheets, and
    /// the fixed-expense service is passed to FixedExpensesNotice as it is.
    /// </summary>
    private ICashRegisterRepository? _registerRepo;
    private ISheetUnitCostsLoader? _sheetCosts;
    private IFixedExpenseService? _fixedExpenseService;

    // ─── State ──────────────────────────────────────────────────────────────

    private IReadOnlyList<StatementLine>? _statement;
    /// <summary>
    /// Set on each load that passes the permission check, and cleared when it fails; Current
    /// exposes it.
    /// </summary>
    private PeriodResult? _current;
    /// <summary>
    /// When null, the fixed-expense note is left out of the notes.
    /// </summary>
    private string? _fixedNotice;

    public PeriodResultViewModel(
        ISessionService session, IPrintService printService, IFilePicker filePicker, ILocalizationService loc,
        INavigationService navigation, ISettingsRepository settings, ViewingLocation locations,
        ISaleRepository saleRepo, ILotMovementRepository movementRepo, IShiftRepository shiftRepo,
        IExpenseRepository expenseRepo, IStockWriteOffRepository writeOffRepo, IWriteOffReasonRepository reasonRepo,
        ICashRegisterRepository? registerRepo = null, ISheetUnitCostsLoader? sheetCosts = null,
        IFixedExpenseService? fixedExpenseService = null)
        : base(session, printService, filePicker, loc, navigation, settings, locations)
    {
        _saleRepo = saleRepo;
        _movementRepo = movementRepo;
        _shiftRepo = shiftRepo;
        _expenseRepo = expenseRepo;
        _writeOffRepo = writeOffRepo;
        _reasonRepo = reasonRepo;
        _registerRepo = registerRepo;
        _sheetCosts = sheetCosts;
        _fixedExpenseService = fixedExpenseService;
    }

    /// <summary>The period being reported, for what the UI has to say next to it.</summary>
    public PeriodResult? Current => _current;

    // ─── ReportViewModelBase ────────────────────────────────────────────────

    public override string Title => Loc.Get("Str_PeriodResult_Title");

    /// <summary>
    /// <c>reports.view</c> for the page, and the two permissions the numbers on it need: the
    /// purchase costs behind the result, and the expenses it pays.
    /// </summary>
    public override bool Allowed => Session.Can("reports.view")
        && Session.Can("costs.view")
        && Session.Can("expenses.view");

    protected override string ExportFileStem => "resultado-del-periodo";

    /// <summary>
    /// The last three columns are numeric, so the two period figures and the variation are aligned
    /// as numbers.
    /// </summary>
    public override IReadOnlyList<ReportColumn> Columns =>
    [
        new(Loc.Get("Str_PeriodResult_ColConcept"), 300, false),
        new(Loc.Get("Str_PeriodResult_ColPeriod"), 150, true),
        new(Loc.Get("Str_PeriodResult_ColPrevious"), 150, true),
        new(Loc.Get("Str_PeriodResult_ColVariation"), 110, Right: true),
    ];

    // ─── Loading ────────────────────────────────────────────────────────────

    protected override async Task LoadAsync()
    {
        // Missing any of the three permissions drops the statement and the current result and
        // clears the base result, so nothing from an earlier load stays on screen.
        if (!Allowed)
        {
            _statement = null;
            _current = null;
            ClearResult();
            return; // no full report without the permissions underneath it
        }

        var orgId = Session.OrganizationId;
        var (from, to) = Range();
        // The previous range has the same number of days and ends the day before from.
        var (prevFrom, prevTo) = PeriodResultReport.PreviousRange(from, to);

        // Sheets are loaded once and passed to both periods, so the previous period is costed with
        // the same sheet costs as the current one.
        ISheetUnitCosts? sheets = _sheetCosts is null ? null : await _sheetCosts.LoadAsync(orgId);
        var filter = Locations?.LocationId;
        var places = await PeriodSales.PlacesAsync(orgId, filter, _shiftRepo, _registerRepo);

        // Loaded once for both periods, deleted ones included: a write-off whose reason has
        // since been deleted still has to be named.
        var reasons = (await _reasonRepo.GetAllIncludingDeletedAsync(orgId))
            .ToDictionary(r => r.Id);

        // This period and the one before it, both costed with the same sheets.
        var current = await PeriodAsync(orgId, from, to, sheets, places, reasons);
        // The two periods are read one after the other, sharing the same places, reasons and
        // sheets.
        var previous = await PeriodAsync(orgId, prevFrom, prevTo, sheets, places, reasons);

        _current = current;
        _fixedNotice = await FixedExpensesNotice.TextAsync(_fixedExpenseService, Session, Loc);
        _statement = PeriodResultReport.Statement(current, previous, new PeriodStatementLabels(
            Sales: Loc.Get("Str_PeriodResult_Sales"),
            Cost: Loc.Get("Str_PeriodResult_Cost"),
            GrossProfit: Loc.Get("Str_PeriodResult_GrossProfit"),
            GrossMargin: Loc.Get("Str_PeriodResult_GrossMargin"),
            Expenses: Loc.Get("Str_PeriodResult_Expenses"),
            WriteOffs: Loc.Get("Str_PeriodResult_WriteOffs"),
            Result: Loc.Get("Str_PeriodResult_Result")));
        // Present reads _statement, so it has to come after the statement is built.
        Present(current);
    }

    /// <summary>What one period left of itself, in this business's prices.</summary>
    /// <remarks>
    /// The write-offs are read by UTC instant over the range's local days, up to and
    /// including the last moment of its last day.
    /// </remarks>
    private async Task<PeriodResult> PeriodAsync(Guid orgId, DateTime from, DateTime to,
        ISheetUnitCosts? sheets, SaleLocations places, Dictionary<Guid, WriteOffReason> reasons)
    {
        // A null filter means the whole business.
        var filter = Locations?.LocationId;
        // The local days become a UTC range for the write-off query. The extra tick on the end
        // reaches past the last day's final instant.
        var (fromUtc, toUtc) = LocalDay.RangeUtc(from, to);

        var (delivered, profit) = await PeriodSales.ReadAsync(
            _saleRepo, _movementRepo, orgId, from, to, filter, places, sheets);
        // Expenses are read by date for the whole organisation, with no place filter. That is why
        // a place cut adds the whole-business note.
        var expenses = await _expenseRepo.GetApplyingAsync(
            orgId, DateOnly.FromDateTime(from), DateOnly.FromDateTime(to));
        var written = await _writeOffRepo.GetRangeAsync(
            orgId, fromUtc, toUtc.AddTicks(1));

        // A write-off books against the place it came off, like any other stock movement, so
        // "this place's result" counts only what DID happen there. Whole business, no filter:
        // the same "no place → everything" rule the rest of this screen follows.
        if (filter is { } at)
            written = [.. written.Where(d => d.LocationId == at)];

        // Reasons with a system key are named through localization, and other reasons by their
        // stored name. A reason id not in the dictionary shows as a question mark.
        return PeriodResultReport.Build(delivered, profit, expenses,
            DateOnly.FromDateTime(from), DateOnly.FromDateTime(to), written,
            d => reasons.TryGetValue(d.ReasonId, out var r)
                ? r.SystemKey != null ? Loc.Get("Str_WriteOff_Reason_" + r.SystemKey) : r.Name
                : "?",
            Loc.Get("Str_PeriodResult_NoCategory"));
    }

    // ─── Presentation ───────────────────────────────────────────────────────

    /// <summary>How a percentage variation reads — a signed figure in the current culture.</summary>
    private static string Percent(decimal? v) => v is { } p ? p.ToString("P1", CultureInfo.CurrentCulture) : "—";

    /// <summary>
    /// Builds the texts for one row, in the order label, current, previous, variation.
    /// </summary>
    private string[] Texts(StatementLine l)
    {
        // Amounts go through Money and the margin row through Percent, whose P1 format expects a
        // fraction (0.25 shows as 25.0 with a percent sign). A null value becomes a dash, and the
        // variation is always shown as a percentage.
        string Fmt(decimal? v) => l.IsPercent ? Percent(v) : v is { } m ? Money(m) : "—";
        return [l.Label, Fmt(l.Current), Fmt(l.Previous), Percent(l.Variation)];
    }

    private void Present(PeriodResult current)
    {
        // Called only from LoadAsync, after _statement has been set.
        var rows = _statement!.Select(l => RowOf(l.Bold, Texts(l))).ToList();

        // The fine print under the table: the recurring expenses folded into the statement,
        // the whole-business note when the cut is a place, and what a line left out means.
        var notes = new List<string>();
        if (_fixedNotice != null) notes.Add(_fixedNotice);
        if (Locations?.LocationId is not null) notes.Add(Loc.Get("Str_PeriodResult_NoteExpensesWholeBusiness"));
        // The number of sale lines left out of the cost is filled into the localized note in the
        // current culture.
        if (current.LinesLeftOut > 0)
            notes.Add(string.Format(CultureInfo.CurrentCulture, Loc.Get("Str_PeriodResult_NoteLinesLeftOut"), current.LinesLeftOut));

        // The notes are joined with single spaces into one line. The KPIs show sales, gross profit
        // and result for the current period only.
        SetResult(rows,
        [
            new ReportKpi(Loc.Get("Str_PeriodResult_Sales"), Money(current.Sales)),
            new ReportKpi(Loc.Get("Str_PeriodResult_GrossProfit"), Money(current.GrossProfit)),
            new ReportKpi(Loc.Get("Str_PeriodResult_Result"), Money(current.Result)),
        ], string.Join(" ", notes));
    }

    // ─── Export ─────────────────────────────────────────────────────────────

    /// <summary>The statement as its numbers, one column per period.</summary>
    /// <remarks>
    /// The percentages are numbers too, in percentage points (3,14 is 3.14 %) rather than as a
    /// 0–1 fraction.
    /// </remarks>
    protected override IReadOnlyList<IReadOnlyList<XlsxCell>>? ExportCells() =>
        _statement == null
            ? []
            : _statement.Select(l => (IReadOnlyList<XlsxCell>)
            [
                XlsxCell.OfText(l.Label),
                // A percentage is written into the cell, not printed: a printed "25%" is text,
                // and a spreadsheet sums THAT as zero.
                Num(l.Current, l.IsPercent),
                Num(l.Previous, l.IsPercent),
                Num(l.Variation, percent: true),
            ]).ToList();

    /// <summary>
    /// Percentages arrive as fractions, so 0.0314 is written as 3.14. A missing value becomes an
    /// empty cell rather than zero.
    /// </summary>
    private static XlsxCell Num(decimal? v, bool percent) =>
        v is { } n ? XlsxCell.OfNumber(percent ? n * 100m : n) : XlsxCell.Empty;
}
