/*
 * Drives the product-lot control report screen: it holds the filter, sort and print choices, loads
 * matching rows from ProductControlReport into Rows, and prints, exports or edits what is on
 * screen. Each filter property's change handler calls Reload, which queues LoadAsync on the shared
 * _loads runner. Reloads stay off until InitializeAsync has filled the sort, category and product
 * lists and set _ready. That way the settings made during setup do not each start a load, and one
 * load runs at the end. Printing and exporting read only the current Rows. Dispose sets _closed so
 * later changes load nothing, and it detaches from the storehouse choice.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdarex.Catalog.Abstractions;
using Valdarex.Ui.Core.Controls;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Services.Export;
using Valdarex.Ui.Core.Services.Printing;
using Valdarex.Ui.Core.Views.Locations;

namespace Valdarex.Ui.Core.Views.Reports;

public partial class ProductControlViewModel : ObservableObject, IDisposable
{
    private readonly ProductControlReport _report;
    private readonly ISessionService _session;
    private readonly IPrintService _printService;
    private readonly IFilePicker _filePicker;
    private readonly ILocalizationService _loc;
    private readonly INavigationService _navigation;
    private readonly IDialogService _dialogs;
    private readonly ICategoryRepository _categoryRepo;
    private readonly LotDatesDialogViewModel _datesDialog;
    private readonly ViewingLocation? _locations;
    /// <summary>
    /// Every load, whether started by a filter change, by Refresh or after an edit, goes through
    /// this one runner, so loads do not run side by side against the same Rows.
    /// </summary>
    private readonly SerialReload _loads = new();

    /// <summary>
    /// Keeps the exact delegate passed to Subscribe, so Dispose can pass the same instance to
    /// Unsubscribe.
    /// </summary>
    private Action? _placeHandler;
    private bool _closed;
    /// <summary>
    /// False until InitializeAsync has built the choice lists; until then Reload and the category
    /// handler return at once, so the defaults set during setup start no loads.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// Set only while FillProductsAsync assigns SelectedProduct, so that assignment does not start
    /// a second load of its own.
    /// </summary>
    private bool _fillingProducts;

    public ProductControlViewModel(ProductControlReport report,
                                   ISessionService session,
                                   IPrintService printService,
                                   IFilePicker filePicker,
                                   ILocalizationService loc,
                                   INavigationService navigation,
                                   IDialogService dialogs,
                                   ISettingsRepository settings,
                                   ICategoryRepository categoryRepo,
                                   LotDatesDialogViewModel datesDialog,
                                   ViewingLocation? locations = null)
    {
        _report = report;
        _session = session;
        _printService = printService;
        _filePicker = filePicker;
        _loc = loc;
        _navigation = navigation;
        _dialogs = dialogs;
        _categoryRepo = categoryRepo;
        _datesDialog = datesDialog;
        _locations = locations;
        // These assign the backing fields directly, so the generated change handlers (such as
        // OnDaysChanged) do not run during construction. Thirty is the day window the within-days
        // filter starts with.
        _days = 30;
        _hideCodeOnPrint = true;
        _errorMessage = string.Empty;
    }

    // ===================== Data =====================

    /// <summary>Shared storehouse choice. Null when none was given — commands must check.</summary>
    public ViewingLocation? Locations => _locations;

    public ObservableCollection<ProductControlRow> Rows { get; } = [];
    public ObservableCollection<SortOption> SortOptions { get; } = [];
    public ObservableCollection<ChoiceOption> CategoryOptions { get; } = [];
    public ObservableCollection<ChoiceOption> ProductOptions { get; } = [];

    public IReadOnlyList<ExpiryChoice> ExpiryChoices =>
    [
        new(ProductControlExpiryFilter.All, _loc.Get("Str_Reports_Control_ExpiryAll")),
        new(ProductControlExpiryFilter.Expired, _loc.Get("Str_Reports_Control_ExpiryExpired")),
        new(ProductControlExpiryFilter.WithinDays, _loc.Get("Str_Reports_Control_ExpiryWithin")),
    ];

    /// <summary>Which date decides whether a lot is within the range — see
    /// <see cref="ProductControlDateKind"/> for what each one means.</summary>
    public IReadOnlyList<DateKindChoice> DateKindChoices =>
    [
        new(ProductControlDateKind.Entry, _loc.Get("Str_Reports_Control_DateKindEntry")),
        new(ProductControlDateKind.Manufactured, _loc.Get("Str_Reports_Control_DateKindManufactured")),
        new(ProductControlDateKind.Expires, _loc.Get("Str_Reports_Control_DateKindExpires")),
    ];

    public DateKindChoice? SelectedDateKindChoice
    {
        // DateKindChoices builds a new list on every read, so the getter finds the entry by Value
        // instead of keeping an instance; a null set is ignored and leaves DateKind as it is.
        get => DateKindChoices.FirstOrDefault(c => c.Value == DateKind);
        set { if (value is not null) DateKind = value.Value; }
    }

    /// <summary>The single-select source for the expiry filter; mirrors
    /// <see cref="ExpiryFilter"/> so the shared chip control can drive it.</summary>
    public ExpiryChoice? SelectedExpiryChoice
    {
        get => ExpiryChoices.FirstOrDefault(c => c.Value == ExpiryFilter);
        set { if (value is not null) ExpiryFilter = value.Value; }
    }

    /// <summary>The day count bound to the entry box, kept as text: using
    /// <see cref="Days"/> directly would need a converter that quietly swallows a half-typed
    /// number instead of leaving the previous value in place while the person is still typing.</summary>
    public string DaysText
    {
        // With NumberStyles.None, text such as "12" sets Days to 12. Empty text, "-5", "1,000",
        // "12a" or a number too large for int all fail to parse, and Days keeps its previous
        // value.
        get => Days.ToString(CultureInfo.InvariantCulture);
        set { if (int.TryParse(value?.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var d)) Days = d; }
    }

    /// <summary>True only while the within-days filter is applied — the number means nothing in
    /// the other two modes.</summary>
    public bool UsesDays => ExpiryFilter == ProductControlExpiryFilter.WithinDays;

    /// <summary>How close a lot has to be to expiring to count as soon to expire.</summary>
    public const int SoonDays = 7;

    /// <summary>
    /// Title is used for the print document, the print job name and the spreadsheet sheet.
    /// </summary>
    public string Title => _loc.Get("Str_Reports_Control_Title");

    // Printing/exporting is part of Reports-level access; the row's Edit action is a write to lot
    // dates, guarded by the stock adjustment right.
    public bool CanPrint => _session.Can("reports.export");
    public bool CanEditDates => _session.Can("inventory.adjust");

    /// <summary>The report's mode, shown first in the subtitle.</summary>
    public string ModeLabel => _loc.Get("Str_Reports_Control_ModeStock");

    public string Subtitle
    {
        get
        {
            // Example: with a storehouse label, a specific category and grouping on, the result is
            // mode · storehouse · category · grouped. Options whose Id is Guid.Empty (the "All"
            // entries) add no segment.
            var segments = new List<string> { ModeLabel };
            if (_locations?.Label is { Length: > 0 }) segments.Add(_locations.Label);
            if (SelectedCategory is { } && SelectedCategory.Id != Guid.Empty) segments.Add(SelectedCategory.Label);
            if (SelectedProduct is { } && SelectedProduct.Id != Guid.Empty) segments.Add(SelectedProduct.Label);
            if (GroupByProduct) segments.Add(_loc.Get("Str_Reports_Control_GroupedSubtitle"));
            return string.Join(" · ", segments);
        }
    }

    // ===================== Initialization =====================

    [ObservableProperty] private ChoiceOption? _selectedCategory;
    [ObservableProperty] private ChoiceOption? _selectedProduct;
    [ObservableProperty] private bool _groupByProduct;
    [ObservableProperty] private ProductControlExpiryFilter _expiryFilter;
    [ObservableProperty] private int _days;
    [ObservableProperty] private ProductControlDateKind _dateKind;
    [ObservableProperty] private DateTime? _dateFrom;
    [ObservableProperty] private DateTime? _dateTo;
    [ObservableProperty] private SortOption? _selectedSort;
    [ObservableProperty] private bool _blankQuantityOnPrint;
    [ObservableProperty] private bool _hideCodeOnPrint;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string _errorMessage;

    /// <summary>Loads once the view is on screen: the filter lists and the first report together,
    /// so the screen never shows a half-built result list.</summary>
    public async Task InitializeAsync()
    {
        // The guard keeps a second InitializeAsync call from adding the sort options twice. The
        // category list below is cleared and rebuilt each time.
        if (SortOptions.Count == 0)
        {
            SortChoices.AddBoth(SortOptions, _loc, "expires", "Str_Reports_Control_SortExpiry", SortKind.Upcoming);
            SortChoices.AddBoth(SortOptions, _loc, "entry", "Str_Reports_Control_SortEntry", SortKind.Upcoming);
            SortChoices.AddBoth(SortOptions, _loc, "manufactured", "Str_Reports_Control_SortManufactured", SortKind.Upcoming);
            SortChoices.AddBoth(SortOptions, _loc, "description", "Str_Reports_Control_SortDescription", SortKind.Text);
            SortChoices.AddBoth(SortOptions, _loc, "code", "Str_Reports_Control_SortCode", SortKind.Text);
            // The whole point of the report is what is closest to expiring, so that is what it
            // opens on.
            SelectedSort = SortOptions.First(o => o.Value == "expires" && !o.Descending);
        }

        if (_locations is not null)
        {
            // The storehouse list has to be loaded before the first report, because LoadAsync
            // reads _locations.LocationId.
            await _locations.LoadAsync().ConfigureAwait(true);
            if (_closed) return;
            _placeHandler = OnPlaceChanged;
            _locations.Subscribe(_placeHandler);
        }

        var organizationId = _session.OrganizationId;
        var allCategories = ProductChoiceLists.All(_loc);
        CategoryOptions.Clear();
        var categories = await _categoryRepo.GetAllAsync(organizationId).ConfigureAwait(true);
        foreach (var option in ProductChoiceLists.Categories(categories, allCategories))
            CategoryOptions.Add(option);
        SelectedCategory = allCategories;

        await FillProductsAsync().ConfigureAwait(true);
        // _ready is set only after both lists are filled, and the first load is awaited, so
        // failures here reach the caller of InitializeAsync rather than ShowError.
        _ready = true;
        await _loads.RunAsync(LoadAsync).ConfigureAwait(true);
    }

    // ===================== Choosing =====================

    /// <summary>Refills the product list for the current category, keeping the product picked
    /// before when the new list still has it.</summary>
    private async Task FillProductsAsync()
    {
        var categoryId = ProductChoiceLists.IdOf(SelectedCategory);
        var raw = await _report.ProductChoicesAsync(_session.OrganizationId, categoryId).ConfigureAwait(true);
        // The previous product's Id is passed in so that Products can keep it selected when the
        // refreshed list for the new category still contains it.
        var (items, selected) = ProductChoiceLists.Products(raw, ProductChoiceLists.All(_loc), SelectedProduct?.Id);

        ProductOptions.Clear();
        foreach (var option in items) ProductOptions.Add(option);

        // The try/finally clears the flag even if the assignment throws, so later product choices
        // still trigger reloads.
        _fillingProducts = true;
        try { SelectedProduct = selected; }
        finally { _fillingProducts = false; }
    }

    private void OnPlaceChanged() => Reload();

    /// <summary>A filter changed: react immediately, single-flight.</summary>
    private void Reload()
    {
        // _closed stops storehouse or property changes that arrive after Dispose from starting
        // work on a closed screen.
        if (!_ready || _closed) return;
        // Failures from this unawaited run reach ShowError, which puts them in ErrorMessage;
        // awaited runs through ReloadAsync pass their exceptions to the caller instead.
        _ = _loads.RunLatest(LoadAsync, ShowError);
    }

    private void ShowError(Exception ex)
        => ErrorMessage = _loc.Get("Str_Common_Error") + ": " + ex.Message;

    /// <summary>Awaitable form for the view's Refresh button and after a row is edited.</summary>
    public Task ReloadAsync() => _loads.RunAsync(LoadAsync);

    private async Task LoadAsync()
    {
        // IsLoading is reset in finally, so a failed build does not leave the busy state on. On
        // failure the old Rows and ErrorMessage are left as they were.
        IsLoading = true;
        try
        {
            // Category and product options with an empty Id are sent as null, meaning no filter. A
            // negative Days is sent as 0, for example -3 becomes 0. DateFrom and DateTo lose their
            // time of day when turned into DateOnly.
            var rows = await _report.BuildAsync(
                _session.OrganizationId,
                _locations?.LocationId,
                SelectedCategory is { } category && category.Id != Guid.Empty ? category.Id : null,
                SelectedProduct is { } product && product.Id != Guid.Empty ? product.Id : null,
                ExpiryFilter,
                Math.Max(0, Days),
                DateOnly.FromDateTime(LocalDay.Today),
                CultureInfo.CurrentCulture,
                sortBy: SelectedSort?.Value ?? "expires",
                descending: SelectedSort?.Descending == true,
                soonDays: SoonDays,
                groupByProduct: GroupByProduct,
                lotCountFormat: _loc.Get("Str_Reports_Control_LotCount"),
                dateKind: DateKind,
                dateFrom: DateFrom is { } from ? DateOnly.FromDateTime(from) : null,
                dateTo: DateTo is { } to ? DateOnly.FromDateTime(to) : null).ConfigureAwait(true);

            // The list is replaced as a whole. The export command's CanExecute depends on
            // Rows.Count, so it is refreshed right after.
            Rows.Clear();
            foreach (var row in rows) Rows.Add(row);

            ((IRelayCommand)ExportExcelCommand).NotifyCanExecuteChanged();
            ErrorMessage = string.Empty;
            // Subtitle and ModeLabel are computed properties with no change events of their own,
            // so they are raised here once the new filters have been applied.
            OnPropertyChanged(nameof(Subtitle));
            OnPropertyChanged(nameof(ModeLabel));
        }
        finally
        {
            IsLoading = false;
        }
    }

    partial void OnSelectedCategoryChanged(ChoiceOption? value)
    {
        // Unlike the other filters this handler queues its own work, so the product list is
        // refilled first and only then is the report built with the product selection that
        // results.
        if (!_ready || _closed) return;
        // Fills the product list (which may reset its own selection back to "All"), then loads
        // once on its own: Reload's fire-and-forget would have started its run the moment
        // the category changed, possibly against the product list from before.
        _ = _loads.RunLatest(async () =>
        {
            await FillProductsAsync().ConfigureAwait(true);
            await LoadAsync().ConfigureAwait(true);
        }, ShowError);
    }

    // _fillingProducts keeps the selection set while refilling the product list from reloading.
    partial void OnSelectedProductChanged(ChoiceOption? value) { if (!_fillingProducts) Reload(); }
    /// <summary>
    /// Grouping changes the rows BuildAsync returns and adds a segment to Subtitle, so it needs a
    /// full reload.
    /// </summary>
    partial void OnGroupByProductChanged(bool value) => Reload();
    partial void OnExpiryFilterChanged(ProductControlExpiryFilter value)
    {
        // UsesDays is computed from ExpiryFilter, so the view has to be told it changed.
        OnPropertyChanged(nameof(UsesDays));
        Reload();
    }
    /// <summary>
    /// In the All and Expired modes the day count is not used, so typing a number there reloads
    /// nothing until within-days is chosen.
    /// </summary>
    partial void OnDaysChanged(int value) { if (UsesDays) Reload(); }
    partial void OnDateKindChanged(ProductControlDateKind value)
    {
        // Only matters while there is a range to compare against — naming which date the range
        // applies to changes nothing until there is a range at all.
        if (DateFrom is not null || DateTo is not null) Reload();
    }
    partial void OnDateFromChanged(DateTime? value) => Reload();
    partial void OnDateToChanged(DateTime? value) => Reload();
    partial void OnSelectedSortChanged(SortOption? value) => Reload();

    // ===================== Printing / exporting =====================

    // Quantity cells are left blank on paper when BlankQuantityOnPrint is set, to be filled in
    // by hand.
    public string[] Headers =>
    [
        _loc.Get("Str_Reports_Control_ColCode"), _loc.Get("Str_Reports_Control_ColDescription"),
        _loc.Get("Str_Reports_Control_ColUnit"), _loc.Get("Str_Reports_Control_ColEntry"),
        _loc.Get("Str_Reports_Control_ColManufactured"), _loc.Get("Str_Reports_Control_ColExpires"),
        _loc.Get("Str_Reports_Control_ColQuantity"),
    ];

    /// <summary>
    /// Skip(1) drops the first header, the code column, so the headers line up with the six-cell
    /// rows built when HideCodeOnPrint is set.
    /// </summary>
    private string[] PrintHeaders => HideCodeOnPrint ? Headers.Skip(1).ToArray() : Headers;

    public Task<PrintDocumentModel> GetPrintableListingAsync()
    {
        var cells = new List<IReadOnlyList<string>>();
        // The name cell uses ProductName and falls back to Description when ProductName is null or
        // empty. With BlankQuantityOnPrint set, the quantity cell is printed empty.
        cells.AddRange(Rows.Select(r => (IReadOnlyList<string>)(HideCodeOnPrint
            ? [r.ProductName is { Length: > 0 } ? r.ProductName : r.Description, r.Unit, r.EntryText, r.ManufacturedText, r.ExpiresText, BlankQuantityOnPrint ? string.Empty : r.QuantityText]
            : [r.Code, r.ProductName is { Length: > 0 } ? r.ProductName : r.Description, r.Unit, r.EntryText, r.ManufacturedText, r.ExpiresText, BlankQuantityOnPrint ? string.Empty : r.QuantityText])));
        // The listing is built at once from the rows in memory; the Task only matches the
        // awaitable signature that Print uses.
        return Task.FromResult(ListingPrintDocumentBuilder.Build(
            Title, string.Empty, PrintHeaders, cells, landscape: true));
    }

    /// <summary>
    /// CanPrint is checked again in the body as well as in CanExecute, so calling the command
    /// directly without the right prints nothing.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanPrint))]
    private async Task Print() { if (CanPrint) _printService.Print(await GetPrintableListingAsync(), Title); }

    /// <summary>One export line per row currently on screen.</summary>
    public IReadOnlyList<IReadOnlyList<XlsxCell>> ExportCells()
    {
        var cells = new List<IReadOnlyList<XlsxCell>>();
        // Unlike the printout, the export always has all seven columns, with dates and quantity
        // written as typed date and number cells instead of display text.
        cells.AddRange(Rows.Select(r => (IReadOnlyList<XlsxCell>)[XlsxCell.OfText(r.Code), XlsxCell.OfText(r.Description), XlsxCell.OfText(r.Unit), XlsxCell.OfDate(r.EntryDate), XlsxCell.OfDate(r.ManufacturedOn), XlsxCell.OfDate(r.ExpiresOn), XlsxCell.OfNumber(r.Quantity)]));
        return cells;
    }

    /// <summary>
    /// The command is disabled when the list is empty, and its CanExecute is refreshed after every
    /// load.
    /// </summary>
    private bool CanExportExcel => CanPrint && Rows.Count > 0;

    [RelayCommand(CanExecute = nameof(CanExportExcel))]
    private async Task ExportExcel()
    {
        if (!CanExportExcel) return;
        try
        {
            // The name carries a timestamp to the minute, so two exports made in the same minute
            // suggest the same file name.
            var fileName = "control-productos_" + LocalDay.Now.ToString("yyyyMMdd_HHmm") + ".xlsx";
            var path = await _filePicker.PickFileToSaveAsync("Excel (*.xlsx)|*.xlsx", fileName).ConfigureAwait(true);
            // A null path means the save dialog was dismissed, so the method returns without
            // writing and leaves ErrorMessage unchanged.
            if (path is null) return;
            XlsxWriter.Write(path, Title, Headers, ExportCells());
            ErrorMessage = string.Empty;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            ErrorMessage = _loc.Get("Str_Reports_Control_ExportExcelError") + ": " + ex.Message;
        }
    }

    // ===================== Row actions =====================

    /// <summary>Opens the lot dates drawer for the row, telling it whether the report is grouped
    /// by product, and reloads when the drawer confirms. A null row is ignored.</summary>
    [RelayCommand]
    private async Task EditDates(ProductControlRow? row)
    {
        // CanEditDates is checked here because the command has no CanExecute; without the right,
        // the drawer is never opened.
        if (row is null || !CanEditDates) return;
        try
        {
            // The dialog model is shared and reused, so it is initialized with this row and the
            // grouping state each time, before it is shown.
            _datesDialog.Initialize(row, GroupByProduct);
            // The report is reloaded only when the drawer returns true; errors from that reload
            // land in the same catch and go to ErrorMessage.
            if (await _dialogs.ShowCustomDrawerAsync(_loc.Get("Str_LotDates_Title"),
                                                     _datesDialog, DrawerWidth.Standard).ConfigureAwait(true))
                await ReloadAsync().ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            ShowError(ex);
        }
    }

    /// <summary>
    /// Back has no guard and leaves the screen at any time, even while a load is running.
    /// </summary>
    [RelayCommand]
    private void Back() => _navigation.NavigateTo<ReportsHubViewModel>();

    public void Dispose()
    {
        // _closed is set first, so a reload already running cannot be followed by new ones from
        // late property changes.
        _closed = true;
        if (_placeHandler is not null) _locations?.Unsubscribe(_placeHandler);
        _placeHandler = null;
        GC.SuppressFinalize(this);
    }
}
