/*
 * Drives the sales screen in two modes, chosen by the session. Management's view searches sales by
 * a date range or a picked shift, narrows them to the viewer's place and an optional category or
 * product, and shows totals, profit and a shift history. The cashier's view only shows the open
 * shift of the current register. InitializeAsync restores the remembered window, loads places,
 * shifts and product choices, then runs GenerateCoreAsync and LoadShiftHistoryAsync. The search
 * result is kept in _allSales, so the pending-payment toggle can re-slice it into Sales without a
 * new read, and Remember saves each pick once Restore has run.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Valdarex.Auth.Abstractions;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Inventory.Abstractions;
using Valdarex.Inventory.Entities;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdarex.POS.Abstractions;
using Valdarex.POS;
using Valdarex.POS.Entities;
using Valdarex.POS.Enums;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Services.Printing;
using Valdarex.Ui.Core.ViewModels;
using Valdarex.Ui.Core.Views.Common;
using Valdarex.Ui.Core.Views.Dashboard;
using Valdarex.Ui.Core.Views.Locations;
using Valdarex.Ui.Core.Views.POS;
using Microsoft.Extensions.Logging;

namespace Valdarex.Ui.Core.Views.Reports;

/// <summary>
/// ViewModel for the sales screen: lists the sales of a period or shift, with totals, average ticket
/// and profit, and the shift history. Filters by shift or date range, and can print a summary ticket.
/// </summary>
public partial class ReportsViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Required services, stored by the constructor. The nullable ones below are optional, and each
    /// feature that needs one stays dormant while it is null.
    /// </summary>
    private readonly ISaleRepository _saleRepo;
    private readonly IShiftRepository _shiftRepo;
    private readonly IUserRepository _userRepo;
    private readonly ICurrencyRepository _currencyRepo;
    private readonly ISaleService _saleService;
    private readonly IDialogService _dialogService;
    private readonly ISessionService _session;
    private readonly IPrintService _printService;
    private readonly ICurrentRegister _currentRegister;
    private readonly INavigationService _navigation;
    private readonly IPendingPaymentsMonitor _pendingPayments;
    private readonly ILocalizationService _loc;
    private readonly ILotMovementRepository _movementRepo;
    private readonly ICashRegisterRepository? _registerRepo;
    private readonly ViewingLocation? _locations;
    private readonly ReportsFilterMemory? _memory;
    private readonly IProductRepository? _productRepo;
    private readonly ICategoryRepository? _categoryRepo;
    private readonly ILotRepository? _lotRepo;
    private readonly ISheetUnitCostsLoader? _sheetLoader;
    private readonly ILogger<ReportsViewModel>? _logger;
    /// <summary>
    /// The one gate every load passes through. The first load and the Generate command use
    /// RunAsync; filter and place changes use RunLatest.
    /// </summary>
    private readonly SerialReload _loads = new();
    /// <summary>
    /// Empty means no error. Reported sets it when a load fails and clears it when a later load
    /// succeeds.
    /// </summary>
    [ObservableProperty] private string _errorMessage = string.Empty;

    public bool HasError => ErrorMessage.Length > 0;

    /// <summary>
    /// HasError is computed and has no backing field, so it must be raised by hand whenever the
    /// message changes.
    /// </summary>
    partial void OnErrorMessageChanged(string value) => OnPropertyChanged(nameof(HasError));

    /// <summary>
    /// Runs a load and reports a failure as the on-screen message instead of an unhandled exception
    /// — a screen that cannot load should say so, not crash the process.
    /// Cancellation is not a failure, and leaves the previous content standing.
    /// </summary>
    private async Task Reported(Func<Task> work)
    {
        try
        {
            await work();
            // Cleared only after the work completes, so a failed reload keeps its message until
            // some later load succeeds.
            ErrorMessage = string.Empty;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger?.LogError(ex, "The sales screen could not load");
            // GetBaseException follows the inner exceptions to the innermost one. With no inner
            // exception it returns ex itself and the detail has one part. A wrapper with an inner
            // exception reads as "Outer: message (Inner: message)".
            var cause = ex.GetBaseException();
            var detail = ReferenceEquals(cause, ex)
                ? $"{ex.GetType().Name}: {ex.Message}"
                : $"{ex.GetType().Name}: {ex.Message} ({cause.GetType().Name}: {cause.Message})";
            // The localized template takes the assembled detail as its only argument, formatted in
            // the current culture.
            ErrorMessage = string.Format(
                CultureInfo.CurrentCulture,
                _loc.Get("Str_Reports_LoadFailed"),
                detail);
        }
    }

    /// <summary>
    /// The place the sales happened at — null when the screen is showing the drawer's own.
    /// </summary>
    public ViewingLocation? Locations => ScopedToRegisterShift ? null : _locations;

    /// <summary>
    /// The selected place, whichever drawer the screen is showing.
    /// </summary>
    private Guid? Place => ScopedToRegisterShift ? null : _locations?.LocationId;

    /// <summary>
    /// Which place each sale and shift happened at — by whose drawer they rang on.
    /// Empty until the registers are loaded.
    /// </summary>
    private SaleLocations _saleLocations = SaleLocations.Build(
        Guid.Empty, Array.Empty<Shift>(), Array.Empty<CashRegister>());

    private async Task LoadSaleLocationsAsync()
    {
        // The map is only needed when a place is selected and registers can be read. Otherwise
        // _saleLocations keeps whatever map it last had, the empty one at first.
        if (Place is null || _registerRepo is null) return;
        var orgId = _session.OrganizationId;

        var shifts = await _shiftRepo.GetAllAsync(orgId);
        // Inactive registers are included, so shifts and sales rung on a register that has since
        // been deactivated still resolve to a place.
        var registers = await _registerRepo.GetAllAsync(orgId, includeInactive: true);
        _saleLocations = SaleLocations.Build(orgId, shifts, registers);
    }

    /// <summary>
    /// Switching places reloads the shifts — they belong to a place, and every figure here
    /// counts only the sales of the place the viewer is now at.
    /// </summary>
    private async Task OnPlaceChangedAsync()
    {
        // The order matters. The shifts, and with them the place map, are reloaded before their
        // drop-down options. The sales search then reads the selected shift option, and the
        // history reads the reloaded _shifts.
        await LoadShiftsAsync();
        await LoadShiftOptionsAsync();
        await GenerateCoreAsync();
        await LoadShiftHistoryAsync();
    }

    /// <summary>
    /// Opens the screen on the pending payments, filter and all — how the KPI card finds them.
    /// Not persisted: a visit is its own occasion, and the next one starts where the last one
    /// was left.
    /// </summary>
    public void ShowOnlyPendingPayments()
    {
        // Does nothing in the cashier's view, which ignores the pending filter. It also does
        // nothing when the filter is already on, so a filter the clerk turned on themselves is
        // never marked as temporary.
        if (ScopedToRegisterShift || OnlyPendingPayments) return;
        // Set before the property, so the Remember call made by the change handler already leaves
        // the pending flag out of the saved snapshot.
        _pendingForThisVisitOnly = true;
        OnlyPendingPayments = true;
    }

    /// <summary>
    /// Why the table is empty, said where it is: nothing in the period or shift searched, nothing
    /// at the selected place, nothing matching the product filter, or nothing pending among the sales.
    /// </summary>
    public string EmptySalesMessage
    {
        get
        {
            var culture = CultureInfo.CurrentCulture;
            // The cashier's view has no filters, so its table can only be empty for one reason.
            if (ScopedToRegisterShift) return _loc.Get("Str_Reports_EmptySales");

            // The checks run from the widest cause to the narrowest: nothing found by the search,
            // then nothing left at the place, then nothing left after the product filter, then the
            // pending toggle hiding sales that do exist.
            if (_inPeriodCount == 0)
            {
                // A searched shift takes precedence over the dates, because that search did not
                // use the dates.
                if (_searchedShiftLabel is not null)
                    return string.Format(culture, _loc.Get("Str_Reports_EmptyShift"), _searchedShiftLabel);
                return string.Format(culture, _loc.Get("Str_Reports_EmptyPeriod"),
                    _searchedFrom.ToString("dd/MM/yyyy", culture),
                    _searchedTo.ToString("dd/MM/yyyy", culture));
            }

            // Names how many sales the search found elsewhere. For example, 12 sales in the period
            // but none at this place gives a message with 12.
            if (_inPlaceCount == 0)
                return string.Format(culture, _loc.Get("Str_Reports_EmptyPlace"),
                    _inPeriodCount, _locations?.Label ?? string.Empty);

            // Passing the place check means the search kept sales, so an empty _allSales here can
            // only come from the product filter.
            if (_allSales.Count == 0 && IsFilteringProducts)
            {
                // Names the product when one is picked, otherwise the category.
                var picked = ProductChoiceLists.IdOf(SelectedProduct) is not null
                    ? SelectedProduct : SelectedCategory;
                return string.Format(culture, _loc.Get("Str_Reports_EmptyFiltered"), picked?.Label ?? string.Empty);
            }

            // Sales exist but the pending toggle hides every one of them; the count tells how many
            // were kept. This matters only while the table is empty.
            if (OnlyPendingPayments && _allSales.Count > 0)
                return string.Format(culture, _loc.Get("Str_Reports_EmptyPendingOnly"), _allSales.Count);

            return _loc.Get("Str_Reports_EmptySales");
        }
    }

    // ---- Period and totals ---------------------------------------------------

    [ObservableProperty] private DateTime _dateFrom = LocalDay.Today;
    /// <summary>
    /// Both ends of the range start on today's local day until Restore puts back a remembered
    /// window.
    /// </summary>
    [ObservableProperty] private DateTime _dateTo = LocalDay.Today;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private decimal _totalSold;
    [ObservableProperty] private decimal _totalCollected;
    [ObservableProperty] private int _saleCount;
    [ObservableProperty] private decimal _averageTicket;
    [ObservableProperty] private ShiftFilterOption? _selectedShiftOption;

    /// <summary>
    /// Each pick is saved as soon as it changes. Remember itself ignores changes made before
    /// Restore has finished.
    /// </summary>
    partial void OnDateFromChanged(DateTime value) => Remember();
    partial void OnDateToChanged(DateTime value) => Remember();
    /// <summary>
    /// The captions are formatted from these values and have no backing field, so they are raised
    /// by hand.
    /// </summary>
    partial void OnTotalCollectedChanged(decimal value) => OnPropertyChanged(nameof(KpiSoldCaption));
    partial void OnAverageTicketChanged(decimal value) => OnPropertyChanged(nameof(KpiCountCaption));
    partial void OnSelectedShiftOptionChanged(ShiftFilterOption? value) => Remember();

    // ---- Filters -------------------------------------------------------------

    [ObservableProperty] private ChoiceOption? _selectedCategory;
    [ObservableProperty] private ChoiceOption? _selectedProduct;

    /// <summary>
    /// Every product read for the filter. It feeds both the product list and the category lookup
    /// handed to SalesProductFilter.Create.
    /// </summary>
    private List<Product> _catalog = new();
    /// <summary>
    /// Ids of products that have stock on hand or have ever been sold. Only these are offered in
    /// the product box.
    /// </summary>
    private HashSet<Guid> _sellable = new();
    /// <summary>
    /// Keeps the change handlers quiet while the code itself fills the boxes.
    /// </summary>
    private bool _fillingProducts;
    /// <summary>
    /// Stays false until the first fill is done, so putting back the remembered picks does not
    /// trigger a reload of its own.
    /// </summary>
    private bool _filtersReady;
    /// <summary>
    /// Remembered category and product ids, held until the choices exist, then cleared.
    /// </summary>
    private Guid? _restoredCategoryId;
    private Guid? _restoredProductId;

    partial void OnSelectedCategoryChanged(ChoiceOption? value)
    {
        // A new category refills the product box. The current product is kept only if it is still
        // listed under that category. FillProducts raises its flag while it does this, so the
        // product handler stays quiet and only one reload runs for both changes.
        if (!_filtersReady || _fillingProducts || _closed) return;
        FillProducts(ProductChoiceLists.IdOf(SelectedProduct));
        FilterChanged();
    }

    partial void OnSelectedProductChanged(ChoiceOption? value)
    {
        // Runs only for the viewer's own picks, after the first fill and before Dispose.
        if (!_filtersReady || _fillingProducts || _closed) return;
        FilterChanged();
    }

    /// <summary>
    /// The category choices: an "All" entry, then every category worth offering — see
    /// <see cref="ProductChoiceLists.Categories"/>. Empty when the catalog was not supplied.
    /// </summary>
    public ObservableCollection<ChoiceOption> CategoryOptions { get; } = new();

    /// <summary>
    /// The product choices, narrowed to the category picked: an "All" entry plus every product that
    /// has stock or has been sold. Empty when the catalog was not supplied.
    /// </summary>
    public ObservableCollection<ChoiceOption> ProductOptions { get; } = new();

    /// <summary>
    /// Whether the screen can filter by product at all. The filter needs the catalog to fill it;
    /// the drawer's own shift never shows a filter at all.
    /// </summary>
    public bool ShowProductFilter => ShowFilters && _productRepo is not null && _categoryRepo is not null;

    /// <summary>
    /// Null in the cashier's view. Otherwise it is built from both picks plus each product's
    /// category, so a category pick can be matched against sale lines by product id.
    /// </summary>
    private SalesProductFilter? ActiveFilter => ScopedToRegisterShift
        ? null
        : SalesProductFilter.Create(
            ProductChoiceLists.IdOf(SelectedProduct),
            ProductChoiceLists.IdOf(SelectedCategory),
            _catalog.Select(p => (p.Id, p.CategoryId)));

    /// <summary>
    /// What the sales in the table are limited to, said in words — empty when nothing is narrowed.
    /// With a product picked that is the product's name; with only a category, the category's.
    /// </summary>
    public bool IsFilteringProducts => ActiveFilter is not null;

    public string FilterLabel =>
        IsFilteringProducts
            ? string.Format(CultureInfo.CurrentCulture,
                ProductChoiceLists.IdOf(SelectedProduct) is not null
                    ? _loc.Get("Str_Reports_SubtitleProduct")
                    : _loc.Get("Str_Reports_SubtitleCategory"),
                (ProductChoiceLists.IdOf(SelectedProduct) is not null ? SelectedProduct : SelectedCategory).Label)
            : string.Empty;

    /// <summary>
    /// The page-header subtitle: the drawer's shift when there is one, otherwise what the sales
    /// are limited to.
    /// </summary>
    public string HeaderSubtitle =>
        ShiftSubtitle.Length > 0 ? ShiftSubtitle : FilterLabel;

    /// <summary>
    /// What the table above adds up to, once a filter is narrowing the sales — count, units of the
    /// product (for a product) and money. Empty when there is no filter: the totals already say so.
    /// </summary>
    [ObservableProperty] private string _filterFiguresText = string.Empty;

    /// <summary>
    /// Computed from the figures text; raised by hand in the handler below.
    /// </summary>
    public bool HasFilterFigures => FilterFiguresText.Length > 0;

    partial void OnFilterFiguresTextChanged(string value) => OnPropertyChanged(nameof(HasFilterFigures));

    /// <summary>
    /// Null when no filter is active; the figures line is then cleared.
    /// </summary>
    private void SetFilterFigures(SalesProductFilter? filter)
    {
        if (filter is null)
        {
            FilterFiguresText = string.Empty;
            return;
        }

        // Totals the matching lines of _allSales, which is already narrowed, so the figures agree
        // with the table above.
        var (quantity, amount) = filter.LineTotals(_allSales);
        var culture = CultureInfo.CurrentCulture;
        // Uses the product's label when a product is picked, otherwise the category's.
        var name = (ProductChoiceLists.IdOf(SelectedProduct) is not null
            ? SelectedProduct : SelectedCategory)?.Label ?? string.Empty;

        // A product is a quantity; a category is a mix of them, so sum the money and say that.
        FilterFiguresText = filter.SingleProduct
            ? string.Format(culture, _loc.Get("Str_Reports_ProductLineSummaryQty"),
                name, CatalogTextFormat.Quantity(quantity, culture), amount.ToString("N2", culture))
            : string.Format(culture, _loc.Get("Str_Reports_ProductLineSummary"),
                name, amount.ToString("N2", culture));
    }

    /// <summary>
    /// Fills the filter boxes: one catalog read, what has ever been sold and what has stock on hand.
    /// Neither set is narrowed by the period or shift the table is showing. Dormant when those
    /// repositories were not supplied.
    /// </summary>
    private async Task LoadProductChoicesAsync()
    {
        // ShowProductFilter guarantees both the product and the category repositories are present,
        // which is why they are dereferenced with ! below.
        if (!ShowProductFilter) return;
        var org = _session.OrganizationId;

        var catalog = await _productRepo!.GetAllAsync(org, true);
        _catalog = catalog.ToList();
        // Without a lot repository, only products that have been sold count as sellable.
        var onHand = _lotRepo is null
            ? (IEnumerable<Guid>)Array.Empty<Guid>()
            : (await _lotRepo.GetAllAsync(org)).Select(l => l.ProductId);

        var sold = await _saleRepo.GetSoldProductIdsAsync(org);
        // The HashSet collapses a product that has both stock and sales into one entry.
        _sellable = onHand.Concat(sold).ToHashSet();

        // The shared "All" entry heads both boxes; picking it narrows nothing.
        var all = ProductChoiceLists.All(_loc);

        CategoryOptions.Clear();
        // A category is worth offering when something it holds has stock on hand or has been sold.
        foreach (var category in ProductChoiceLists.Categories(
                     await _categoryRepo!.GetAllAsync(org, false), all))
            CategoryOptions.Add(category);

        // The remembered category and its product list are restored as one, without either change
        // reloading the sales on its own.
        _fillingProducts = true;
        try
        {
            // Falls back to the "All" entry when nothing was remembered or the remembered category
            // is no longer offered.
            SelectedCategory = CategoryOptions.FirstOrDefault(o => o.Id == _restoredCategoryId) ?? all;
            // FillProducts finds the flag already set and puts it back to true, so only the
            // finally below turns it off.
            FillProducts(_restoredProductId);
        }
        finally
        {
            _fillingProducts = false;
        }

        // Cleared so a later refill never reapplies an old pick. _filtersReady is set last, so
        // only the viewer's own later picks reach the change handlers.
        _restoredCategoryId = null; _restoredProductId = null;
        _filtersReady = true;
    }

    /// <summary>
    /// Fills the product box with what the selected category up top lets through — everything
    /// when the category is the "All" entry. Keeps the pick when it is still listed; settles on
    /// "All" products otherwise.
    /// </summary>
    private void FillProducts(Guid? keep)
    {
        // Null for the "All" entry, which lets every sellable product through.
        var category = ProductChoiceLists.IdOf(SelectedCategory);
        // Products are ordered by name in the current culture, ignoring case, before the list and
        // its selection are built. The kept id survives only if it is among them.
        var (options, selected) = ProductChoiceLists.Products(
            _catalog.Where(p => _sellable.Contains(p.Id)
                && (category is null || p.CategoryId == category))
                .OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase)
                .Select(p => (p.Id, p.Name)),
            ProductChoiceLists.All(_loc),
            keep);

        // Clearing and refilling the box moves the selection; the flag keeps the change handlers
        // from reacting to it.
        var wasFilling = _fillingProducts;
        // The earlier value is restored rather than false, because LoadProductChoicesAsync calls
        // this while it already holds the flag.
        _fillingProducts = true;
        try
        {
            ProductOptions.Clear();
            foreach (var product in options) ProductOptions.Add(product);
            SelectedProduct = selected;
        }
        finally { _fillingProducts = wasFilling; }
    }

    /// <summary>
    /// Saves the pick, refreshes what is worded from it and reloads the sales.
    /// </summary>
    private void FilterChanged()
    {
        // The filter labels below have no backing field and depend on both picks, so they are
        // raised here before the reload.
        Remember();
        OnPropertyChanged(nameof(IsFilteringProducts));
        OnPropertyChanged(nameof(FilterLabel));
        OnPropertyChanged(nameof(HeaderSubtitle));
        // Goes through the same gate as every other load, with Reported turning a failure into the
        // on-screen message.
        _loads.RunLatest(() => Reported(GenerateCoreAsync));
    }

    // ---- Profit --------------------------------------------------------------

    /// <summary>
    /// Whether this screen shows profit at all. The same guard the dashboard's profit card uses.
    /// The drawer's own shift never shows it.
    /// </summary>
    public bool CanSeeProfit => !ScopedToRegisterShift && ProfitPresentation.CanSee(_session);

    /// <summary>
    /// False until the first costing has produced a result, as well as whenever profit is hidden or
    /// the sales tab is not showing.
    /// </summary>
    public bool ShowProfitSummary => CanSeeProfit && ShowSalesContent && PeriodProfit is not null;

    public string ProfitSalesText => PeriodProfitSales.ToString(CultureInfo.CurrentCulture);

    public string ProfitCostText => PeriodProfit?.Cost.ToString("N2", CultureInfo.CurrentCulture) ?? string.Empty;
    public string ProfitAmountText => PeriodProfit is null ? string.Empty : ProfitPresentation.Amount(PeriodProfit);
    public string ProfitMarginText => PeriodProfit is null ? string.Empty : ProfitPresentation.Margin(PeriodProfit);

    /// <summary>
    /// The caption under the profit card: the margin and the cost of what was sold.
    /// </summary>
    public string ProfitCaption => PeriodProfit is null
        ? string.Empty
        : string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_Reports_KpiProfitCaption"),
            ProfitMarginText, ProfitCostText);

    /// <summary>
    /// Non-empty only when the period result reports lines left out, and then it gives their count.
    /// </summary>
    public string ProfitLeftOutNote => PeriodProfit is { LinesLeftOut: > 0 } profit
        ? string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_Reports_ProfitLeftOut"), profit.LinesLeftOut)
        : string.Empty;

    public bool ShowProfitNote => ShowProfitSummary && ProfitLeftOutNote.Length > 0;

    /// <summary>
    /// Results for each sale, keyed by sale id. Each LoadProfitAsync replaces the whole dictionary,
    /// and SaleProfitText reads it row by row.
    /// </summary>
    private IReadOnlyDictionary<Guid, SaleProfitResult> _saleProfit =
        new Dictionary<Guid, SaleProfitResult>();

    /// <summary>
    /// Every profit caption derives from this result, so each one is raised whenever it changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ProfitCostText), nameof(ProfitAmountText), nameof(ProfitMarginText),
        nameof(ProfitCaption), nameof(ProfitLeftOutNote), nameof(ShowProfitNote), nameof(ShowProfitSummary))]
    private SaleProfitResult? _periodProfit;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ProfitSalesText))]
    private int _periodProfitSales;

    /// <summary>
    /// Gives an empty cell when profit is hidden or the sale was not costed.
    /// </summary>
    public string SaleProfitText(Sale sale) =>
        CanSeeProfit && _saleProfit.TryGetValue(sale.Id, out var profit)
            ? ProfitPresentation.Cell(profit)
            : string.Empty;

    /// <summary>
    /// Costs every sale in the table and the whole period they belong to. The period total is
    /// never the two summed — see <see cref="SaleProfit.Compute"/>.
    /// Only read when profit will actually be shown.
    /// </summary>
    private async Task LoadProfitAsync(
        Guid orgId,
        IReadOnlyList<Sale> tableSales,
        Guid? shiftId,
        DateTime fromUtc,
        DateTime toUtc,
        SalesProductFilter? filter = null)
    {
        // Clears both results, so no earlier figures remain on screen while profit is hidden.
        if (!CanSeeProfit)
        {
            PeriodProfit = null;
            _saleProfit = new Dictionary<Guid, SaleProfitResult>();
            return;
        }

        IReadOnlyList<Sale> period;
        // With a shift picked, the period is that shift's delivered sales. Otherwise it is the
        // date range passed in, which GenerateCoreAsync fills only when no shift is picked.
        if (shiftId is not null)
        {
            var id = shiftId.Value;
            period = await _saleRepo.GetDeliveredInShiftsAsync(orgId, [id]);
        }
        else
        {
            period = await _saleRepo.GetDeliveredInRangeAsync(orgId, fromUtc, toUtc);
        }

        // The same place narrowing the table below makes — so the profit above it is of the same
        // sales it adds to, not of the whole organization's.
        period = _saleLocations.Filter(period, Place);

        // The product filter reaches the profit too.
        if (filter is not null) period = filter.Filter(period);

        // The table's sales that fall outside the period are costed too, for their own rows.
        var inPeriod = period.Select(p => p.Id).ToHashSet();
        // Table sales outside the period are added once each, and the id set keeps a sale in both
        // from being costed twice. For example, a period of {A,B} and a table of {B,C} gives
        // {A,B,C}.
        var all = period.Concat(tableSales.Where(s => !inPeriod.Contains(s.Id))).ToList();

        // Only delivered sales can ever count, so reading the rest is work that can never matter.
        var movements = await _movementRepo.GetSaleMovementsAsync(
            orgId, Valdarex.POS.SaleReporting.Delivered(all).Select(s => s.Id).ToList());

        // Stays null when no sheet-cost loader was supplied.
        ISheetUnitCosts? sheetCosts = _sheetLoader is null ? null : await _sheetLoader.LoadAsync(orgId);

        // Costs for each sale cover the whole union. The period total and count below use only the
        // period's sales, so a table row outside the period never enters them.
        _saleProfit = SaleProfit.PerSale(all, movements, sheetCosts);
        PeriodProfitSales = Valdarex.POS.SaleReporting.Delivered(period).Count();
        PeriodProfit = SaleProfit.Compute(period, movements, sheetCosts);
    }

    /// <summary>
    /// Read from the session each time it is asked for. It decides which of the two modes every
    /// other member follows.
    /// </summary>
    public bool ScopedToRegisterShift => Valdarex.Ui.Core.Services.SalesScope.SeesOnlyRegisterShift(_session);

    /// <summary>
    /// The window's title: the drawer's own shift's own screen, or the sales screen.
    /// Both reuse this one ViewModel — see <see cref="LoadRegisterShiftAsync"/>.
    /// </summary>
    public string PageTitle => _loc.Get(ScopedToRegisterShift ? "Str_Sales_MyShiftTitle" : "Str_Reports_Title");

    /// <summary>The drawer's own screen never offers filters: it only ever shows its own shift.</summary>
    public bool ShowFilters => !ScopedToRegisterShift;

    /// <summary>Management's overview has shift history tabs; the cashier's drawer never does.</summary>
    public bool ShowShiftHistory => !ScopedToRegisterShift;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowNoShift))]
    private bool _isShiftLoaded;

    /// <summary>
    /// Opening or losing the shift changes which parts of the screen show, so every visibility flag
    /// built on it is raised.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowNoShift), nameof(ShowContent), nameof(ShowSalesContent),
        nameof(ShowKpis), nameof(ShowProfitSummary), nameof(ShowProfitNote))]
    private bool _hasOpenShift;

    [ObservableProperty] private string _shiftSubtitle = string.Empty;

    partial void OnShiftSubtitleChanged(string value) => OnPropertyChanged(nameof(HeaderSubtitle));

    /// <summary>
    /// Shows the no-shift notice only once the cashier's load has finished, so it does not appear
    /// before the register has been read.
    /// </summary>
    public bool ShowNoShift => ScopedToRegisterShift && IsShiftLoaded && !HasOpenShift;
    public bool ShowContent => !ScopedToRegisterShift || HasOpenShift;
    public bool CanOpenShift => _session.Can("shifts.open");

    [RelayCommand(CanExecute = nameof(CanOpenShift))]
    private void OpenShift()
    {
        // Back to the dashboard when the user's role has its key figures, otherwise straight to the POS.
        if (_session.Can("reports.view") || _session.Can("inventory.view"))
            _navigation.NavigateTo<DashboardViewModel>();
        else
            _navigation.NavigateTo<PosViewModel>();
    }

    public string KpiCountCaption => string.Format(CultureInfo.CurrentCulture,
        _loc.Get("Str_Reports_KpiAverageTicket"),
        AverageTicket.ToString("N2", CultureInfo.CurrentCulture));

    public string KpiSoldCaption => string.Format(CultureInfo.CurrentCulture,
        _loc.Get("Str_Reports_KpiCollected"),
        TotalCollected.ToString("N2", CultureInfo.CurrentCulture));

    /// <summary>Management sees two tabs; the drawer's own shift only ever has one screen.</summary>
    public bool HasTabs => ShowShiftHistory;

    /// <summary>
    /// Values passed as the SetTab command parameter. Any other value selects the sales tab.
    /// </summary>
    public const string SalesTab = "ventas";
    public const string ShiftsTab = "turnos";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSalesTab), nameof(IsShiftsTab),
        nameof(ShowSalesFilters), nameof(ShowSalesContent), nameof(ShowKpis),
        nameof(ShowProfitSummary), nameof(ShowProfitNote))]
    private string _currentTab = SalesTab;

    /// <summary>
    /// Without tabs the screen always counts as being on the sales tab.
    /// </summary>
    public bool IsShiftsTab => HasTabs && CurrentTab == ShiftsTab;
    public bool IsSalesTab => !IsShiftsTab;
    public bool ShowSalesFilters => ShowFilters && IsSalesTab;
    public bool ShowSalesContent => ShowContent && IsSalesTab;

    /// <summary>Not the drawer's own shift: a clerk's countable figures are not management's scorecard.</summary>
    public bool ShowKpis => ShowSalesContent && !ScopedToRegisterShift;

    /// <summary>
    /// Only ShiftsTab, and only while tabs exist, selects the history. Anything else, null
    /// included, falls back to sales.
    /// </summary>
    [RelayCommand]
    private void SetTab(string tab) => CurrentTab = tab == ShiftsTab && HasTabs ? ShiftsTab : SalesTab;

    // ---- Collections ---------------------------------------------------------

    public ObservableCollection<Sale> Sales { get; } = new();
    public ObservableCollection<ShiftHistoryRow> ShiftHistory { get; } = new();
    public ObservableCollection<ShiftFilterOption> ShiftOptions { get; } = new();

    /// <summary>
    /// The shifts in the current scope. LoadShiftsAsync sets it, and the drop-down options and the
    /// history both read it.
    /// </summary>
    private List<Shift> _shifts = new();

    // ---- Constructor & lifecycle ---------------------------------------------

    public ReportsViewModel(
        ISaleRepository saleRepo,
        IShiftRepository shiftRepo,
        IUserRepository userRepo,
        ICurrencyRepository currencyRepo,
        ISaleService saleService,
        IDialogService dialogService,
        ISessionService session,
        IPrintService printService,
        ICurrentRegister currentRegister,
        INavigationService navigation,
        IPendingPaymentsMonitor pendingPayments,
        ILocalizationService loc,
        ILotMovementRepository movementRepo,
        ICashRegisterRepository? registerRepo = null,
        ViewingLocation? locations = null,
        ReportsFilterMemory? memory = null,
        IProductRepository? productRepo = null,
        ICategoryRepository? categoryRepo = null,
        ILotRepository? lotRepo = null,
        ISheetUnitCostsLoader? sheetLoader = null,
        ILogger<ReportsViewModel>? logger = null)
    {
        // Only stores the dependencies. Nothing is read until InitializeAsync runs.
        _saleRepo = saleRepo;
        _shiftRepo = shiftRepo;
        _userRepo = userRepo;
        _currencyRepo = currencyRepo;
        _saleService = saleService;
        _dialogService = dialogService;
        _session = session;
        _printService = printService;
        _currentRegister = currentRegister;
        _navigation = navigation;
        _pendingPayments = pendingPayments;
        _loc = loc;
        _movementRepo = movementRepo;
        _registerRepo = registerRepo;
        _locations = locations;
        _memory = memory;
        _productRepo = productRepo;
        _categoryRepo = categoryRepo;
        _lotRepo = lotRepo;
        _sheetLoader = sheetLoader;
        _logger = logger;
    }

    /// <summary>
    /// Stays false until Restore finishes, which keeps Remember silent during the restore.
    /// </summary>
    private bool _remembering;
    /// <summary>
    /// Waits for LoadShiftOptionsAsync, which applies it and clears it.
    /// </summary>
    private Guid? _restoredShiftId;

    /// <summary>
    /// Picks up where the person left off: whatever window they last had open, where it is still
    /// there.
    /// </summary>
    private void Restore()
    {
        // Recall is keyed by the user, so each user gets back their own window.
        var memory = _memory?.Recall(_session.UserId);
        if (memory is not null)
        {
            DateFrom = memory.DateFrom;
            DateTo = memory.DateTo;
            // Only ever turns the filter on, never off.
            OnlyPendingPayments |= memory.OnlyPending;
            // Shift, category and product are only parked here, because their choices do not exist
            // yet. The loaders apply them once they do.
            _restoredShiftId = memory.ShiftId;
            _restoredCategoryId = memory.CategoryId;
            _restoredProductId = memory.ProductId;
        }

        // Set last. The property setters above all call Remember, which does nothing until now, so
        // a half-restored window is never saved.
        _remembering = true;
    }

    /// <summary>
    /// Records what the screen is showing, so leaving it costs nothing. Switched on only once
    /// the saved window has been put back — see <see cref="Restore"/> — so a blank screen can
    /// never overwrite the window it is about to pick up.
    /// </summary>
    private void Remember()
    {
        // Does nothing for an empty user id, so a session without a user leaves no snapshot.
        if (!_remembering || _memory is null || _session.UserId == Guid.Empty) return;

        // The pending flag is saved only when the clerk turned it on; a visit opened by
        // ShowOnlyPendingPayments saves it as off.
        _memory.Remember(new ReportsFilterMemory.Snapshot(
            _session.UserId,
            DateFrom,
            DateTo,
            SelectedShiftOption?.ShiftId,
            OnlyPendingPayments && !_pendingForThisVisitOnly,
            ProductChoiceLists.IdOf(SelectedCategory),
            ProductChoiceLists.IdOf(SelectedProduct)));
    }

    /// <summary>
    /// Loads the screen for the first time, reporting a failure on screen.
    /// </summary>
    public Task InitializeAsync() => _loads.RunAsync(() => Reported(InitializeCoreAsync));

    private async Task InitializeCoreAsync()
    {
        // IsLoading is raised for the whole first load. GenerateCoreAsync also sets and clears it
        // in its own finally.
        IsLoading = true;
        try
        {
            // Runs first, so the remembered dates and pending flag are in place before any search.
            Restore();

            // The drawer's own sales — no filter controls, no "other shifts".
            if (ScopedToRegisterShift)
            {
                await GenerateCoreAsync();
                return;
            }

            // The viewer picks the place, exactly as the dashboard's header does, and a change of
            // place reloads the screen.
            if (_locations is not null)
            {
                // The places load before the shifts, because Place decides which shifts and sales
                // are kept.
                await _locations.LoadAsync();
                if (_closed) return;
                _placeHandler = OnPlaceChanged;
                _locations.Subscribe(_placeHandler);
            }

            // Shifts, then their options, so the restored shift can be matched against the options
            // just built.
            await LoadShiftsAsync();
            await LoadShiftOptionsAsync();

            // The product choices before the sales: the sales are narrowed by what they pick.
            await LoadProductChoicesAsync();
            // The restored picks have just been applied without going through FilterChanged, so
            // the labels built from them are raised here.
            OnPropertyChanged(nameof(IsFilteringProducts));
            OnPropertyChanged(nameof(FilterLabel));
            OnPropertyChanged(nameof(HeaderSubtitle));

            await GenerateCoreAsync();
            await LoadShiftHistoryAsync();
        }
        finally
        {
            IsLoading = false;
            // Set in finally, so even a failed first load counts as done and the empty message can
            // appear.
            IsFirstLoadDone = true;
            OnPropertyChanged(nameof(IsFirstLoadDone));
        }
    }

    /// <summary>
    /// False until the initial search has finished — a blank before any search has ever run
    /// must not read as a real "no sales match my filters".
    /// </summary>
    public bool IsFirstLoadDone { get; private set; }

    /// <summary>
    /// Kept so <see cref="Dispose"/> can remove exactly the subscription this screen added.
    /// </summary>
    private Action? _placeHandler;

    private void OnPlaceChanged()
    {
        // After Dispose the screen is gone, and a reload would be wasted work.
        if (_closed) return;
        // Goes through the same gate as every other load, with Reported turning a failure into the
        // on-screen message.
        _loads.RunLatest(() => Reported(OnPlaceChangedAsync));
    }

    private bool _closed;

    public void Dispose()
    {
        // Set first, so a place change already on its way is ignored by OnPlaceChanged and the
        // filter handlers.
        _closed = true;
        // Removes exactly the delegate added in InitializeAsync. In the cashier's view none was
        // added, and this is skipped.
        if (_placeHandler is not null) _locations?.Unsubscribe(_placeHandler);
        _placeHandler = null;
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Loads the shifts the screen offers: the drawer's own user's for a cashier, otherwise those
    /// of the selected place.
    /// </summary>
    private async Task LoadShiftsAsync()
    {
        // Reads every shift of the organization and narrows it here. The cashier keeps only their
        // own shifts; management keeps those whose register belongs to the selected place.
        var all = await _shiftRepo.GetAllAsync(_session.OrganizationId);
        await LoadSaleLocationsAsync(); // what each shift rang on, so the shifts below can be
                                        // narrowed by the same place the viewer picked.
        _shifts = (ScopedToRegisterShift
                ? all.Where(s => s.UserId == _session.UserId)
                : _saleLocations.Filter(all, Place))
            .ToList();
    }

    /// <summary>
    /// Each shift, newest first, for the filter's drop-down: who ran it and when it opened.
    /// </summary>
    private async Task LoadShiftOptionsAsync()
    {
        // The first entry has a null shift id. It stands for all shifts and is the fallback
        // selection.
        ShiftOptions.Clear();
        ShiftOptions.Add(new ShiftFilterOption(null, _loc.Get("Str_Reports_AllShifts")));

        foreach (var s in _shifts.OrderByDescending(s => s.OpenedAt))
        {
            // One user read per shift; a user that cannot be read shows the placeholder name.
            var user = await _userRepo.GetByIdAsync(s.UserId);
            ShiftOptions.Add(new ShiftFilterOption(
                s.Id,
                $"{user?.Name ?? _loc.Get("Str_Common_NA")} — {LocalDay.ToLocal(s.OpenedAt):dd/MM/yy HH:mm}"));
        }

        // Setting the selection calls Remember. After Restore this saves the restored or fallback
        // shift, and the parked id is then cleared.
        SelectedShiftOption = ShiftOptions.FirstOrDefault(o => o.ShiftId == _restoredShiftId)
            ?? ShiftOptions[0];
        _restoredShiftId = null;
    }

    [RelayCommand]
    private Task Generate()
        => _loads.RunAsync(() => Reported(GenerateCoreAsync));

    private async Task GenerateCoreAsync()
    {
        IsLoading = true;

        try
        {
            // The cashier's view never uses the filters. LoadRegisterShiftAsync replaces the whole
            // search.
            if (ScopedToRegisterShift)
            {
                await LoadRegisterShiftAsync();
                return;
            }

            var orgId = _session.OrganizationId;

            if (ScopedToRegisterShift)
                await LoadShiftsAsync();
            else
                await LoadSaleLocationsAsync();

            // The period the profit is costed over: the date range, when no shift is picked.
            DateTime profitFromUtc = default, profitToUtc = default;

            IReadOnlyList<Sale> items;
            IReadOnlyList<SalePayment> payments;
            // A picked shift overrides the date range. The profit range then stays at its default,
            // because LoadProfitAsync reads by shift instead.
            if (SelectedShiftOption?.ShiftId is { } shiftId)
            {
                // All sales of the picked shift, in any status.
                items = await _saleRepo.GetByShiftAsync(shiftId);
                // Everything that entered the shift's drawer — sales and refunds alike.
                payments = await _saleRepo.GetPaymentsByShiftAsync(orgId, shiftId);
            }
            else
            {
                // The picked local days are turned into a UTC range, which feeds both the search
                // and the profit period.
                var (fromUtc, toUtc) = LocalDay.RangeUtc(DateFrom, DateTo);
                profitFromUtc = fromUtc;
                profitToUtc = toUtc;
                items = await _saleRepo.GetByDateRangeAsync(orgId, fromUtc, toUtc);
                payments = await _saleRepo.GetPaymentsByDateRangeAsync(orgId, fromUtc, toUtc);
            }

            // What the search turned up before the viewer's place is applied — what the empty
            // table is explained from.
            _inPeriodCount = items.Count;
            // Records the values actually searched, so the empty message describes this search
            // even if the pickers move afterwards.
            _searchedShiftLabel = SelectedShiftOption?.ShiftId is null ? null : SelectedShiftOption.Label;
            _searchedFrom = DateFrom;
            _searchedTo = DateTo;

            // Then narrowed to the selected place.
            if (Place is not null)
            {
                items = _saleLocations.Filter(items, Place);
                payments = _saleLocations.Filter(payments, Place);
            }

            // For example, 12 sales in the period and none at this place leave _inPeriodCount at
            // 12 and this count at 0, so EmptySalesMessage names 12.
            _inPlaceCount = items.Count;

            // The drawer's own sales are the screen's whole job; management sees everything the
            // filters turn up.
            _allSales = ScopedToRegisterShift
                ? items.Where(s => s.CreatedByUserId == _session.UserId).ToList()
                : items.ToList();

            // Read once, so the same filter narrows the sales, the profit and the payments.
            var filter = ActiveFilter;

            // Narrowed once, so the table, the totals, the pending count, the figures and the
            // profit all look at the same sales.
            if (filter is not null) _allSales = filter.Filter(_allSales).ToList();

            // Costed before the pending toggle is applied, so profit covers every kept sale, not
            // only the visible ones.
            await LoadProfitAsync(orgId, _allSales, SelectedShiftOption?.ShiftId, profitFromUtc, profitToUtc, filter);

            // The toggle changes only what Sales shows. Every figure below uses _allSales.
            ApplyPendingFilter();

            // Billing-relevant ones: delivered only — an open order or a hold has taken nothing
            // into the cash yet.
            var delivered = Valdarex.POS.SaleReporting.Delivered(_allSales).ToList();

            // For example, delivered totals of 10, 20 and 30 give a count of 3, a total sold of 60
            // and an average of 20. With no delivered sales the average is set to 0, since Average
            // would throw on an empty sequence.
            SaleCount = delivered.Count;
            TotalSold = delivered.Sum(s => s.Total);
            AverageTicket = SaleCount > 0 ? delivered.Average(s => s.Total) : 0m;
            // Counted over every kept sale, delivered or not, whatever the pending toggle shows.
            PendingPaymentCount = _allSales.Count(s => s.PaymentState == PaymentState.PendingConfirmation);
            SetFilterFigures(filter);

            // The money side of the same window: confirmed payments only, each kept in its base
            // amount — see SaleReporting.KeptInBase.
            var collected = Valdarex.POS.SaleReporting.Confirmed(payments)
                .Where(p => !ScopedToRegisterShift || p.Sale?.CreatedByUserId == _session.UserId)
                .ToList();

            // The product filter narrows the money to the payments of the sales it lets through.
            if (filter is not null) collected = SalesProductFilter.PaymentsOf(collected, _allSales).ToList();

            // Collected money comes from confirmed payments, not from sale totals, so for the same
            // window it can differ from TotalSold.
            TotalCollected = collected.Sum(Valdarex.POS.SaleReporting.KeptInBase);
        }
        finally { IsLoading = false; }
    }

    /// <summary>
    /// The drawer screen's whole job: the open shift (or its absence), its countable sales and
    /// what actually entered the till — no filter can change any of that.
    /// </summary>
    private async Task LoadRegisterShiftAsync()
    {
        var orgId = _session.OrganizationId;
        // The open shift decides the whole view: without one, the rows are cleared and the figures
        // set to zero.
        var shift = await _currentRegister.GetOpenShiftAsync(orgId);

        // Cleared before anything else, so rows from an earlier load never stay on screen.
        Sales.Clear();
        _allSales = new List<Sale>();

        if (shift is null)
        {
            HasOpenShift = false;
            IsShiftLoaded = true;
            ShiftSubtitle = string.Empty;
            SaleCount = 0; TotalSold = 0m; TotalCollected = 0m;
            return;
        }

        var register = await _currentRegister.GetAsync(orgId);

        // The shift's own sales and payments, not a date range.
        var sales = await _saleRepo.GetTouchingShiftAsync(orgId, shift.Id);
        var payments = await _saleRepo.GetPaymentsByShiftAsync(orgId, shift.Id);
        // RegisterShiftSales.Compute takes the sales and payments read for this shift id and
        // yields the shift's sales, its sale count, what was sold and what was collected.
        var figures = RegisterShiftSales.Compute(shift.Id, sales, payments);

        _allSales = figures.Sales.ToList();
        ApplyPendingFilter();

        SaleCount = figures.SaleCount;
        TotalSold = figures.Sold;
        TotalCollected = figures.Collected;
        // Shows the register's name, or a placeholder when it cannot be read, with the shift's
        // local opening time as HH:mm.
        ShiftSubtitle = string.Format(
            CultureInfo.CurrentCulture,
            _loc.Get("Str_Sales_ShiftSubtitle"),
            register?.Name ?? _loc.Get("Str_Common_NA"),
            LocalDay.ToLocal(shift.OpenedAt).ToString("HH:mm", CultureInfo.CurrentCulture));
        // Set after the figures, so the content appears together with them.
        HasOpenShift = true;
        IsShiftLoaded = true;
    }

    [ObservableProperty] private int _pendingPaymentCount;

    /// <summary>Filters the sales to those with a payment still awaiting confirmation — see <see cref="ApplyPendingFilter"/>.</summary>
    [ObservableProperty] private bool _onlyPendingPayments;

    /// <summary>
    /// A visit that opened on the pending payments is the exception, not a change of habit:
    /// it must not be written over what the clerk left — see
    /// <see cref="ShowOnlyPendingPayments"/>.
    /// </summary>
    private bool _pendingForThisVisitOnly;

    [RelayCommand]
    private void TogglePendingFilter() => OnlyPendingPayments = !OnlyPendingPayments;

    partial void OnOnlyPendingPaymentsChanged(bool value)
    {
        // Turning the filter off ends the one-visit exception, so a later manual turn-on is saved
        // as usual.
        if (!value) _pendingForThisVisitOnly = false;
        // Re-slices the kept search without a new read, then saves the pick.
        ApplyPendingFilter();
        Remember();
    }

    private int _inPeriodCount;
    private int _inPlaceCount;
    private DateTime _searchedFrom = LocalDay.Today;
    private DateTime _searchedTo = LocalDay.Today;
    private string? _searchedShiftLabel;

    /// <summary>
    /// The search's own result (from <see cref="GenerateCoreAsync"/>/<see cref="LoadRegisterShiftAsync"/>),
    /// kept here so <see cref="ApplyPendingFilter"/> can toggle the pending filter instantly —
    /// just copying these references into <see cref="Sales"/> — without asking the database
    /// again.
    /// </summary>
    private List<Sale> _allSales = new();

    private void ApplyPendingFilter()
    {
        // The cashier's view ignores the toggle and always shows every kept sale.
        var visible = OnlyPendingPayments && !ScopedToRegisterShift
            ? _allSales.Where(s => s.PaymentState == PaymentState.PendingConfirmation)
            : _allSales;

        Sales.Clear();
        foreach (var sale in visible) Sales.Add(sale);

        // The empty message depends on what the table holds, so it is raised after every refill.
        OnPropertyChanged(nameof(EmptySalesMessage));
    }

    public bool CanPrint => !ScopedToRegisterShift && _session.Can("reports.export");

    /// <summary>Opens the sale's detail, handing it the reload to run after a change.</summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task ViewSale(Sale sale)
        => await _dialogService.ShowSaleDetailAsync(sale.Id, Generate);

    /// <summary>
    /// Only a sale with a payment still awaiting confirmation, for a viewer allowed to confirm
    /// payments.
    /// </summary>
    private bool CanConfirmPayment(Sale? sale)
        => sale is not null
           && sale.Fulfilment != SaleFulfilment.Cancelled
           && _session.Can("payments.confirm")
           && sale.Payments.Any(p => p.IsPendingConfirmation);

    [RelayCommand(CanExecute = nameof(CanConfirmPayment))]
    private async Task ConfirmPayment(Sale? sale)
    {
        // Checked again inside, since the command can also be invoked directly.
        if (!CanConfirmPayment(sale)) return;

        // The check above rules out a null sale.
        var pending = sale!.Payments.Where(p => p.IsPendingConfirmation).ToList();
        // With more than one pending payment, the quick confirm cannot tell which one is meant, so
        // the sale's detail opens instead.
        if (pending.Count != 1)
        {
            await ViewSale(sale);
            return;
        }

        // The shared confirmation flow asks through the dialog service and reports whether it went
        // through. Only then is the search rerun, so the row and the totals update.
        if (await PaymentConfirmation.RunAsync(_session, _loc,
                (t, m, c) => _dialogService.ConfirmAsync(t, m, c), _saleService, _pendingPayments,
                sale.Id, pending[0].Id))
            await Generate();
    }

    private bool CanCancelSale(Sale? sale) => SaleCancellation.Can(_session, sale);

    [RelayCommand(CanExecute = nameof(CanCancelSale))]
    private async Task CancelSale(Sale? sale)
    {
        // Reloads only when the cancellation flow reports that the sale was cancelled.
        if (await SaleCancellation.RunAsync(_session, _loc,
                (title, label) => _dialogService.ShowSimpleNameDialogAsync(title, label, string.Empty), _saleService, sale!))
            await Generate();
    }

    [RelayCommand(CanExecute = nameof(CanPrint))]
    private void Print()
    {
        // Checked again inside, since the command can also be invoked directly.
        if (!CanPrint) return;

        // The summary is built from the figures and history already on screen. The date pickers
        // are always printed, even when a shift was picked.
        var doc = ReportPrintDocumentBuilder.Build(
            PageTitle,
            DateFrom.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture),
            DateTo.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture),
            SelectedShiftOption?.Label ?? _loc.Get("Str_Reports_AllShifts"),
            SaleCount, TotalSold, TotalCollected, AverageTicket, ShiftHistory, _loc,
            _locations?.Label ?? string.Empty,
            // What the sales are limited to, only when a filter narrows them.
            IsFilteringProducts ? FilterLabel : string.Empty,
            FilterFiguresText);

        _printService.Print(doc, PageTitle);
    }

    // ---- Shift history (all shifts, not just this period's filter) -----------

    private async Task LoadShiftHistoryAsync()
    {
        ShiftHistory.Clear();
        var orgId = _session.OrganizationId;

        // Summarizes only the shifts in scope; the date range and the picked shift above have no
        // effect here.
        var shiftIds = _shifts.Select(s => s.Id).ToList();

        // One sales read and one payments read for every listed shift at once.
        var figuresByShift = new Dictionary<Guid, ShiftSalesFigures>();
        // Skipped when there are no shifts, leaving every row without figures.
        if (shiftIds.Count > 0)
        {
            var sales = await _saleRepo.GetDeliveredInShiftsAsync(orgId, shiftIds);
            var payments = await _saleRepo.GetPaymentsByShiftsAsync(orgId, shiftIds);

            // The same costing as the profit above — see SaleProfit.
            IReadOnlyList<LotMovement>? shiftMovements = null;
            // Movements are read only when profit may be shown. Without them the sheet costs are
            // skipped too, and the rows get no profit cell.
            if (CanSeeProfit)
            {
                shiftMovements = await _movementRepo.GetSaleMovementsAsync(
                    orgId, sales.Select(x => x.Id).ToList());
            }

            ISheetUnitCosts? sheetCosts = shiftMovements is null || _sheetLoader is null
                ? null
                : await _sheetLoader.LoadAsync(orgId);

            // One pass for the summary, the cash collected and the cost — see ShiftSales.Compute.
            foreach (var entry in ShiftSales.Compute(shiftIds, sales, payments, shiftMovements, sheetCosts))
                figuresByShift[entry.Key] = entry.Value;
        }

        // Rows keep the order of _shifts. A shift with no entry in the figures shows 0 sales and 0
        // collected.
        foreach (var shift in _shifts)
        {
            // One user read per row; a user that cannot be read shows the placeholder name.
            var cashier = await _userRepo.GetByIdAsync(shift.UserId);
            // The cash difference, summed over every counted line.
            var difference = shift.CashCounts.Sum(c => c.Difference ?? 0m);
            // Null for a shift that has no entry in the computed figures.
            var figures = figuresByShift.GetValueOrDefault(shift.Id);
            ShiftHistory.Add(new ShiftHistoryRow(
                cashier?.Name ?? _loc.Get("Str_Common_NA"),
                shift.OpenedAt,
                shift.ClosedAt,
                _loc.Get(shift.Status == ShiftStatus.Open ? "Str_Dashboard_Shift" : "Str_Reports_ShiftClosed"),
                difference,
                difference != 0m,
                figures?.SalesCount ?? 0,
                figures?.Collected ?? 0m,
                figures?.Profit is { } profit ? ProfitPresentation.Cell(profit) : string.Empty,
                shift.Id));
        }
    }

    // ---- Grouped shift history -----------------------------------------------

    public bool CanViewShift => !ScopedToRegisterShift && _session.Can("shifts.view");

    /// <summary>Opens the shift-detail modal for the clicked history row.</summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task ViewShift(ShiftHistoryRow? row)
    {
        // Ignores a missing row, a row without a shift id, and viewers who may not view shifts.
        if (row is null || row.ShiftId == Guid.Empty || !CanViewShift) return;

        var orgId = _session.OrganizationId;
        var shift = await _shiftRepo.GetByIdAsync(row.ShiftId);
        // The shift may have been removed between load and click — nothing to show.
        if (shift is null) return;

        var currencies = await _currencyRepo.GetAllAsync(orgId, true);
        var payments = await _saleRepo.GetPaymentsByShiftAsync(orgId, shift.Id);
        // The collected amount is formatted with N0, so it is rounded to whole units in the
        // current culture.
        await _dialogService.ShowShiftDetailsDialogAsync(
            shift, payments, currencies, row.CashierName, "$" + row.Collected.ToString("N0", CultureInfo.CurrentCulture));
    }
}
