/*
 * Builds a stock valuation report: products that hold stock are valued at cost and at today's
 * price as at the close of a chosen day, grouped by category with subtotals, plus a sales, cost
 * and gross-profit block for a separate period. LoadAsync reads products, lots, movements, prices
 * and sales into the cached _result and _sales fields, then calls Present. Present and ExportCells
 * both read the cache through Ordered, so re-sorting only re-renders and never reloads. Changing
 * AsOf moves the sales period along with it until the operator sets the period themself.
 */
using Valdarex.Ui.Core.Services.Printing;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Localization;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Inventory;
using Valdarex.Inventory.Abstractions;
using Valdarex.Inventory.Entities;
using Valdarex.POS;
using Valdarex.POS.Abstractions;
using Valdarex.Sync;
using Valdarex.Ui.Core.Controls;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Services.Export;
using Valdarex.Ui.Core.Views.Reports;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Valdarex.Ui.Core.Views.Reports;

/// <summary>
/// Inventory worth as at a chosen day, valued at cost and at the current price, plus the sales,
/// cost and gross profit of a chosen period. Cost and Price are real currency amounts, so this report is
/// gated on <c>reports.view</c> and <c>costs.view</c>.
/// <para>
/// An earlier day is rebuilt from the dated stock movements; prices are always today's.
/// </para>
/// </summary>
public partial class InventoryValueViewModel : TabularReportViewModel
{
    private readonly IProductRepository _products;
    private readonly ILotRepository _lots;
    private readonly ILotMovementRepository _movements;
    private readonly ICatalogPriceResolver _prices;
    private readonly ICurrencyRepository _currencies;
    private readonly ISaleRepository? _saleRepository;
    private readonly IShiftRepository? _shifts;
    private readonly ICashRegisterRepository? _cashRegister;
    private readonly ISheetUnitCostsLoader? _sheetLoader;
    private InventoryValueResult? _result;

    public InventoryValueViewModel(
        ISessionService session, IPrintService printService, IFilePicker filePicker, ILocalizationService loc,
        INavigationService navigation, ISettingsRepository settings, ViewingLocation locations,
        IProductRepository products, ILotRepository lots, ILotMovementRepository movements,
        ICatalogPriceResolver prices, ICurrencyRepository currencies,
        ISaleRepository? saleRepository = null, IShiftRepository? shifts = null,
        ICashRegisterRepository? cashRegister = null, ISheetUnitCostsLoader? sheetLoader = null)
        : base(session, printService, filePicker, loc, navigation, settings, locations)
    {
        _products = products;
        _lots = lots;
        _movements = movements;
        _prices = prices;
        _currencies = currencies;
        _saleRepository = saleRepository;
        _shifts = shifts;
        _cashRegister = cashRegister;
        _sheetLoader = sheetLoader;
    }

    /// <summary>The stock as at this day; null means as it stands now. This report is end-of-day, so an
    /// earlier day means "as at the close of that day": movements later in the day are left out.</summary>
    [ObservableProperty] private DateTime? _asOf;

    /// <summary>First day of the sales period. Starts at the first day of <see cref="AsOf"/>'s month.</summary>
    [ObservableProperty] private DateTime? _salesFrom;

    /// <summary>Last day of the sales period. Starts at <see cref="AsOf"/>.</summary>
    [ObservableProperty] private DateTime? _salesTo;

    /// <summary>The period's own sales and cost; null when sales are not shown or the period is invalid.</summary>
    private PeriodSalesFigures? _sales;

    /// <summary>Why the sales block is missing.</summary>
    private string _salesError = string.Empty;

    /// <summary>True once the operator has set the sales period themself; stops <see cref="OnAsOfChanged"/>
    /// from moving it again.</summary>
    private bool _salesTouched;

    /// <summary>True while the period is being moved to match a new <see cref="AsOf"/>, so the property setter
    /// does not also read that as the operator setting it.</summary>
    private bool _syncing;

    /// <summary>Whether sales can be read at all.</summary>
    public bool ShowsSales => _saleRepository is not null && _shifts is not null;

    /// <summary>
    /// A null AsOf falls back to today, and Date drops any time part, so every comparison with
    /// LocalDay.Today works on whole days.
    /// </summary>
    private DateTime AsOfDay => (AsOf ?? LocalDay.Today).Date;

    /// <summary>True when the date is before today, so prices and margin mean something different.</summary>
    private bool IsPast => AsOfDay < LocalDay.Today;

    public override string Subtitle
    {
        get
        {
            // When the base subtitle is empty, only the day is shown. Otherwise the day is joined
            // to the scope with a middle dot.
            var scope = base.Subtitle;
            var asOf = string.Format(CultureInfo.CurrentCulture,
                Loc.Get("Str_InventoryValue_SubtitleAsOf"),
                AsOfDay.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture));
            return scope.Length == 0 ? asOf : $"{scope} · {asOf}";
        }
    }

    /// <summary>
    /// Prices are always today's, so for an earlier day the column header carries the "today" mark
    /// to keep it from being read as the price on that day.
    /// </summary>
    private string PriceHeader
        => IsPast
            ? Loc.Get("Str_InventoryValue_ColPrice") + " (" + Loc.Get("Str_InventoryValue_TodayMark")
              + ")"
            : Loc.Get("Str_InventoryValue_ColPrice");

    /// <summary>
    /// A null end of the period falls back to AsOfDay, which matches what LoadAsync reads. The
    /// format has no year, so a period that crosses a year end shows only day and month.
    /// </summary>
    private string SalesTitle => string.Format(CultureInfo.CurrentCulture,
        Loc.Get("Str_InventoryValue_SalesTitle"),
        (SalesFrom ?? AsOfDay).ToString("dd/MM", CultureInfo.CurrentCulture),
        (SalesTo ?? AsOfDay).ToString("dd/MM", CultureInfo.CurrentCulture));

    public override string Title => Loc.Get("Str_InventoryValue_Title");

    /// <summary>
    /// Both permissions are required, because the report shows cost amounts as well as totals.
    /// </summary>
    public override bool Allowed => Session.Can("reports.view") && Session.Can("costs.view");

    public override bool UsesDates => false;

    protected override string ExportFileStem => "valor-del-inventario";

    /// <summary>
    /// This is rebuilt on every read, so the price header follows the current AsOf without any
    /// extra notification.
    /// </summary>
    public override IReadOnlyList<ReportColumn> Columns =>
    [
        new(Loc.Get("Str_InventoryValue_ColProduct"), 260, false),
        new(Loc.Get("Str_InventoryValue_ColUnit"), 80, false),
        new(Loc.Get("Str_InventoryValue_ColQuantity"), 110, true),
        new(Loc.Get("Str_InventoryValue_ColCost"), 130, true),
        new(PriceHeader, 130, true),
        new(Loc.Get("Str_InventoryValue_ColMargin"), 130, true),
    ];

    /// <summary>
    /// These are the sort keys passed to SortBy and InventoryValueReport.Sort. ProductAsc is also
    /// the default in Ordered.
    /// </summary>
    private const string ProductAsc = "name";
    private const string QtyAsc = "quantity";
    private const string CostAsc = "cost";
    private const string PriceAsc = "price";
    private const string MarginAsc = "margin";

    /// <summary>
    /// Each key is registered with its column label resource and a sort kind, text for the name and
    /// number for the amounts, in the same order as the columns.
    /// </summary>
    protected override IEnumerable<SortOption> BuildSortOptions()
    {
        var options = new List<SortOption>();
        SortChoices.AddBoth(options, Loc,
            ProductAsc, "Str_InventoryValue_ColProduct", SortKind.Text);
        SortChoices.AddBoth(options, Loc,
            QtyAsc, "Str_InventoryValue_ColQuantity", SortKind.Number);
        SortChoices.AddBoth(options, Loc,
            CostAsc, "Str_InventoryValue_ColCost", SortKind.Number);
        SortChoices.AddBoth(options, Loc,
            PriceAsc, "Str_InventoryValue_ColPrice", SortKind.Number);
        SortChoices.AddBoth(options, Loc,
            MarginAsc, "Str_InventoryValue_ColMargin", SortKind.Number);
        return options;
    }

    /// <summary>
    /// Sorting re-renders from the cached _result and does not reload from the repositories.
    /// </summary>
    protected override void SortChanged() => Present();

    /// <summary>The stock reordered into the chosen sort. <see cref="Present"/> and
    /// <see cref="ExportCells"/> both read from this, so the displayed order and the exported one
    /// can never disagree.</summary>
    private InventoryValueResult? Ordered()
    {
        // The cache is copied into a local first, so a load that finishes in the middle of this
        // call cannot swap it between the null check and the sort.
        var result = _result;
        if (result is null)
        {
            return null;
        }

        // With no choice made, the sort is by product name, ascending.
        var (by, descending) = SortBy(ProductAsc, false);
        return InventoryValueReport.Sort(result, by, descending,
            StringComparer.Create(CultureInfo.CurrentCulture, ignoreCase: true));
    }

    protected override async Task LoadAsync()
    {
        // Without permission, both caches are cleared so figures from an earlier permitted load
        // cannot reappear through Present or ExportCells.
        if (!Allowed)
        {
            _result = null;
            _sales = null;
            ClearResult();
            return;
        }
        // A future day cannot be rebuilt from movements, so the report is cleared and an error is
        // shown instead.
        if (AsOfDay > LocalDay.Today)
        {
            _result = null;
            _sales = null;
            ClearResult();
            ErrorMessage = Loc.Get("Str_InventoryValue_ErrFutureDate");
            return;
        }

        var orgId = Session.OrganizationId;
        // Only products with HoldsStock are kept, so service-type items never appear in the
        // valuation.
        var products = (await _products.GetAllAsync(orgId, true)).Where(p => p.HoldsStock).ToList();
        var lots = await _lots.GetAllAsync(orgId);
        // Movements are fetched for every lot in the organisation. For a past day, the lazy Where
        // filter below drops those created after the cutoff before Build sees them.
        IEnumerable<LotMovement> movements = await _movements.GetByLotsAsync(
            orgId, lots.Select(l => l.Id).ToList());
        if (IsPast)
        {
            // The cutoff is the end of the chosen day, not its start.
            var cutoff = LocalDay.RangeUtc(AsOfDay, AsOfDay).Item2;
            movements = movements.Where(m => m.CreatedAt <= cutoff);
        }
        // If there is no base currency, prices stay an empty map and Build receives no prices at
        // all.
        IReadOnlyDictionary<Guid, decimal> prices = new Dictionary<Guid, decimal>();
        var currency = await _currencies.GetBaseAsync(orgId);
        if (currency is not null)
        {
            prices = await _prices.ResolveManyAsync(
                orgId, products.Select(p => p.Id).ToList(), currency);
        }
        // A null LocationId is passed straight through when no location selector is present. The
        // culture-aware, case-insensitive comparer is the same one Ordered uses.
        _result = InventoryValueReport.Build(products, lots, movements, prices, Locations?.LocationId,
            Loc.Get("Str_InventoryValue_NoCategory"),
            StringComparer.Create(CultureInfo.CurrentCulture, ignoreCase: true));

        // The sales state is reset on every load, so an earlier period's figures or error do not
        // outlive a new load.
        _sales = null;
        _salesError = string.Empty;
        if (ShowsSales)
        {
            var from = (SalesFrom ?? AsOfDay).Date;
            var to = (SalesTo ?? AsOfDay).Date;
            // For example, a period from the 10th to the 5th sets only the range error. The
            // inventory part is still shown and _sales stays null.
            if (from > to)
            {
                _salesError = Loc.Get("Str_InventoryValue_ErrSalesRange");
            }
            else
            {
                // Without a loader, sheets is null and is passed on as is. The ! on _shifts and
                // _saleRepository is backed by the ShowsSales check above, while _cashRegister may
                // still be null here.
                var sheets = _sheetLoader is null ? null : await _sheetLoader.LoadAsync(orgId);
                var places = await PeriodSales.PlacesAsync(orgId, Locations?.LocationId, _shifts!, _cashRegister);
                _sales = await PeriodSales.ReadAsync(_saleRepository!, _movements, orgId, from, to, Locations?.LocationId,
                    places, sheets);
            }
        }
        Present();
    }

    /// <summary>A margin with one meaning at the top of the screen and in the export: a ratio, shown as a
    /// percentage rather than a second currency figure next to the one above it.</summary>
    private static string Percent(decimal? v) => v is { } x ? x.ToString("P1", CultureInfo.CurrentCulture) : "—";

    private void Present()
    {
        // Ordered returns null only when no result is cached, for example after a refused or
        // future-day load, and the view is then cleared.
        var result = Ordered();
        if (result is null)
        {
            ClearResult();
            return;
        }

        var culture = CultureInfo.CurrentCulture;
        var rows = new List<ReportRowView>();
        // The grand total row is added only when at least one product was counted, so an empty
        // stock shows no zero total line.
        if (result.Products > 0)
        {
            rows.Add(RowOf(true, Loc.Get("Str_InventoryValue_GrandTotal"), string.Empty, string.Empty,
                Money(result.Cost), Money(result.Price), Money(result.Margin)));
        }
        foreach (var group in result.Groups)
        {
            foreach (var r in group.Rows)
            {
                rows.Add(RowOf(false,
                    r.NoCost
                        ? r.Name + " (" + Loc.Get("Str_InventoryValue_NoCostMark") + ")"
                        : r.Name,
                    r.Unit, CatalogTextFormat.Quantity(r.Quantity, culture),
                    Money(r.CostValue), Money(r.PriceValue), Money(r.Margin)));
            }
            // The subtotal margin is worked out here as price minus cost. For example, cost 120
            // and price 200 give 80.
            rows.Add(RowOf(true, string.Format(culture, Loc.Get("Str_InventoryValue_Subtotal"), group.Category),
                string.Empty, string.Empty, Money(group.Cost), Money(group.Price), Money(group.Price - group.Cost)));
        }

        // The notes are joined into one space-separated line. For a past day, the two notes about
        // today's prices and sync are always added.
        var notes = new List<string>();
        if (result.NegativeProducts > 0)
        {
            notes.Add(string.Format(culture, Loc.Get("Str_InventoryValue_NoteNegative"),
                result.NegativeProducts));
        }
        if (result.NoCostProducts > 0)
        {
            notes.Add(string.Format(culture, Loc.Get("Str_InventoryValue_NoteNoCost"), result.NoCostProducts));
        }
        if (IsPast)
        {
            notes.Add(Loc.Get("Str_InventoryValue_NotePastPrice"));
            notes.Add(Loc.Get("Str_InventoryValue_NotePastSync"));
        }

        // The margin KPI is the ratio shown through Percent, for example 0.25 becomes 25.0 %, not
        // a currency amount. A null ratio shows as a dash.
        SetResult(rows,
        [
            new(Loc.Get("Str_InventoryValue_KpiCost"), Money(result.Cost)),
            new(IsPast
                ? Loc.Get("Str_InventoryValue_KpiPrice") + " (" + Loc.Get("Str_InventoryValue_TodayMark")
                  + ")"
                : Loc.Get("Str_InventoryValue_KpiPrice"), Money(result.Price)),
            new(Loc.Get("Str_InventoryValue_KpiMargin"), Percent(result.MarginPercent)),
        ], string.Join(" ", notes));

        // The sales block and the error are mutually exclusive. The error is shown only when no
        // figures were read and a reason was recorded.
        var sales = _sales;
        if (sales is not null)
        {
            SetBlock(SalesTitle,
            [
                new(Loc.Get("Str_InventoryValue_SalesSold"), Money(sales.Sales)),
                new(Loc.Get("Str_InventoryValue_SalesCost"), Money(sales.Cost)),
                new(Loc.Get("Str_InventoryValue_SalesProfit"), Money(sales.GrossProfit)),
            ]);
        }
        else if (_salesError.Length > 0)
        {
            ErrorMessage = _salesError;
        }
    }

    /// <summary>
    /// The rows follow the same order and layout as Present, so the sheet and the screen list the
    /// same lines. The margin column is computed inside Row.
    /// </summary>
    protected override IReadOnlyList<IReadOnlyList<XlsxCell>> ExportCells()
    {
        var result = Ordered();
        if (result is null)
        {
            return Array.Empty<IReadOnlyList<XlsxCell>>();
        }

        var rows = new List<IReadOnlyList<XlsxCell>>();
        if (result.Products > 0)
        {
            // A total line has no single quantity, so it passes null and gets an empty cell rather
            // than a zero.
            rows.Add(Row(Loc.Get("Str_InventoryValue_GrandTotal"), string.Empty, null, result.Cost,
                result.Price));
        }
        foreach (var group in result.Groups)
        {
            rows.AddRange(group.Rows.Select(p => Row(
                p.NoCost ? p.Name + " (" + Loc.Get("Str_InventoryValue_NoCostMark") + ")" : p.Name,
                p.Unit, p.Quantity, p.CostValue, p.PriceValue)));
            rows.Add(Row(string.Format(CultureInfo.CurrentCulture, Loc.Get("Str_InventoryValue_Subtotal"),
                group.Category), string.Empty, null, group.Cost, group.Price));
        }

        // The subtitle carries the scope and the day; it is written here so the file keeps what the screen shows.
        rows.Add(new[] { XlsxCell.OfText(Subtitle) });

        // The sales figures go in the fourth cell, the position of the Cost column, with empty
        // cells before them to line up.
        var sales = _sales;
        if (sales is not null)
        {
            rows.Add(new[] { XlsxCell.OfText(SalesTitle) });
            rows.Add(new[] { XlsxCell.OfText(Loc.Get("Str_InventoryValue_SalesSold")), XlsxCell.Empty,
                XlsxCell.Empty, XlsxCell.OfNumber(sales.Sales) });
            rows.Add(new[] { XlsxCell.OfText(Loc.Get("Str_InventoryValue_SalesCost")), XlsxCell.Empty,
                XlsxCell.Empty, XlsxCell.OfNumber(sales.Cost) });
            rows.Add(new[] { XlsxCell.OfText(Loc.Get("Str_InventoryValue_SalesProfit")), XlsxCell.Empty,
                XlsxCell.Empty, XlsxCell.OfNumber(sales.GrossProfit) });
        }
        return rows;
    }

    /// <summary>
    /// The period follows AsOf only until the operator touches it, and only for a day not in the
    /// future. For example, AsOf on the 17th sets the period to run from the 1st to the 17th of
    /// that month.
    /// </summary>
    partial void OnAsOfChanged(DateTime? value)
    {
        if (!_salesTouched && AsOfDay <= LocalDay.Today)
        {
            // _syncing brackets both assignments so the two handlers below do not count them as
            // operator edits. Changed then runs once, after the period is set.
            _syncing = true;
            SalesFrom = new DateTime(AsOfDay.Year, AsOfDay.Month, 1);
            SalesTo = AsOfDay;
            _syncing = false;
        }
        Changed();
    }

    /// <summary>
    /// Any change made outside the sync marks the period as set by the operator. Nothing in this
    /// class sets _salesTouched back to false, so the period then stays put when AsOf changes.
    /// </summary>
    partial void OnSalesFromChanged(DateTime? value)
    {
        if (!_syncing)
        {
            _salesTouched = true;
            Changed();
        }
    }

    /// <summary>
    /// This mirrors the handler for SalesFrom: an operator edit to either end of the period stops
    /// it following AsOf.
    /// </summary>
    partial void OnSalesToChanged(DateTime? value)
    {
        if (!_syncing)
        {
            _salesTouched = true;
            Changed();
        }
    }

    /// <summary>One sheet row: the product, its unit, its counted quantity, its cost and its price. A
    /// negative balance is written as it is, so the sheet ties back to what the screen showed; no quantity
    /// at all is no cell, not a zero asserted.</summary>
    internal static IReadOnlyList<XlsxCell> Row(string name, string unit, decimal? qty,
        decimal cost, decimal price) =>
    [
        XlsxCell.OfText(name),
        XlsxCell.OfText(unit),
        qty is { } q ? XlsxCell.OfNumber(q) : XlsxCell.Empty,
        XlsxCell.OfNumber(cost),
        XlsxCell.OfNumber(price),
        XlsxCell.OfNumber(price - cost),
    ];
}
