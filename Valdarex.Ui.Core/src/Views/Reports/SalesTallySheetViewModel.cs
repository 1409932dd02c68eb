/*
 * Loads every catalog product with its stock into Rows for the session's organization, the
 * optional viewing location and the chosen category, and keeps that list current as filters
 * change. InitializeAsync must run first: it loads the location, subscribes to its changes, fills
 * CategoryOptions and selects the "all" choice before marking the model ready and doing the first
 * load. Category, include-without-stock and location changes all funnel into Reload, which shares
 * one SerialReload with the awaited loads. Printing builds a document from whatever Rows currently
 * hold, and Dispose stops further reloads and detaches from the location.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Services.Printing;
using Valdarex.Ui.Core.Views.Locations;

namespace Valdarex.Ui.Core.Views.Reports;

/// <summary>
/// Tally sheet: every catalog product with its current stock. Counts and reconciles
/// inventory at a glance; print produces the paper sheet.
/// </summary>
public partial class SalesTallySheetViewModel : ObservableObject, IDisposable
{
    private readonly SalesTallySheetReport report;
    private readonly Valdarex.Ui.Core.Services.ISessionService session;
    private readonly Valdarex.Ui.Core.Services.Printing.IPrintService printService;
    private readonly Valdarex.Ui.Core.Localization.ILocalizationService loc;
    private readonly Valdarex.Ui.Core.Services.INavigationService navigation;
    private readonly Valdarex.Catalog.Abstractions.ISettingsRepository settings;
    private readonly Valdarex.Catalog.Abstractions.ICategoryRepository categoryRepo;
    private readonly Valdarex.Ui.Core.Services.ViewingLocation? locations;
    /// <summary>
    /// Every load path uses this one instance: the fire-and-forget RunLatest from Reload and the
    /// awaited RunAsync from InitializeAsync and ReloadAsync.
    /// </summary>
    private readonly SerialReload _loads = new();
    /// <summary>
    /// Holds the handler given to Subscribe so Dispose can unsubscribe it; stays null when no
    /// location service was supplied.
    /// </summary>
    private Action? _placeHandler;
    private bool _closed;
    /// <summary>
    /// Stays false until InitializeAsync has filled the categories, so assigning SelectedCategory
    /// there does not start a load through OnSelectedCategoryChanged; the explicit RunAsync does
    /// the first load instead.
    /// </summary>
    private bool _ready;

    public SalesTallySheetViewModel(
        SalesTallySheetReport report,
        Valdarex.Ui.Core.Services.ISessionService session,
        Valdarex.Ui.Core.Services.Printing.IPrintService printService,
        Valdarex.Ui.Core.Localization.ILocalizationService loc,
        Valdarex.Ui.Core.Services.INavigationService navigation,
        Valdarex.Catalog.Abstractions.ISettingsRepository settings,
        Valdarex.Catalog.Abstractions.ICategoryRepository categoryRepo,
        Valdarex.Ui.Core.Services.ViewingLocation? locations = null)
    {
        this.report = report;
        this.session = session;
        this.printService = printService;
        this.loc = loc;
        this.navigation = navigation;
        this.settings = settings;
        this.categoryRepo = categoryRepo;
        this.locations = locations;
    }

    public ViewingLocation? Locations => locations;

    public ObservableCollection<SalesTallyRow> Rows { get; } = new();

    public ObservableCollection<ChoiceOption> CategoryOptions { get; } = new();

    public string Title => loc.Get("Str_Reports_Tally_Title");

    public bool CanPrint => session.Can("reports.export");

    /// <summary>Place · category for screen title/print header.</summary>
    public string Subtitle
    {
        get
        {
            var parts = new List<string>();
            // Example: location "Main" and category "Drinks" give "Main · Drinks"; the "all"
            // choice has Guid.Empty and is left out, giving "Main"; with neither, the result is an
            // empty string.
            if (locations is { Label.Length: > 0 })
            {
                parts.Add(locations.Label);
            }

            var category = SelectedCategory;
            if (category is not null && category.Id != Guid.Empty)
            {
                parts.Add(category.Label);
            }

            return string.Join(" · ", parts);
        }
    }

    [ObservableProperty]
    private ChoiceOption? selectedCategory;

    [ObservableProperty]
    private bool includeWithoutStock;

    [ObservableProperty]
    private bool isLoading;

    [ObservableProperty]
    private string errorMessage = string.Empty;

    partial void OnSelectedCategoryChanged(ChoiceOption? value) => Reload();

    partial void OnIncludeWithoutStockChanged(bool value) => Reload();

    /// <summary>Only the newest load's result applies.</summary>
    private void Reload()
    {
        // Ignores filter and place changes before initialization finishes and after Dispose.
        if (!_ready || _closed)
        {
            return;
        }

        // Not awaited; a failed load is reported through ShowError into ErrorMessage.
        _ = _loads.RunLatest(LoadAsync, ShowError);
    }

    /// <summary>
    /// Unlike Reload, passes no error handler and skips the ready and closed checks.
    /// </summary>
    public Task ReloadAsync() => _loads.RunAsync(LoadAsync);

    private void OnPlaceChanged() => Reload();

    /// <summary>Resolves the active place before the first load; reloads on later changes.</summary>
    public async Task InitializeAsync()
    {
        if (locations is not null)
        {
            await locations.LoadAsync();
            if (_closed)
            {
                return;
            }

            _placeHandler = OnPlaceChanged;
            locations.Subscribe(_placeHandler);
        }

        var all = ProductChoiceLists.All(loc);
        CategoryOptions.Clear();
        var categories = ProductChoiceLists.Categories(await categoryRepo.GetAllAsync(session.OrganizationId), all);
        foreach (var option in categories)
        {
            CategoryOptions.Add(option);
        }

        // Selects the same "all" instance that was passed to Categories.
        SelectedCategory = all;
        _ready = true;
        await _loads.RunAsync(LoadAsync);
    }

    private async Task LoadAsync()
    {
        IsLoading = true;
        try
        {
            var rows = await report.BuildAsync(
                session.OrganizationId,
                locations?.LocationId,
                ProductChoiceLists.IdOf(SelectedCategory),
                IncludeWithoutStock,
                System.Globalization.CultureInfo.CurrentCulture);
            // Rows are replaced only after the report returns, so a failing build keeps the
            // previous rows, and ErrorMessage is cleared only on success.
            Rows.Clear();
            foreach (var row in rows)
            {
                Rows.Add(row);
            }

            ErrorMessage = string.Empty;
            // Subtitle is computed, so its change is raised by hand once the load has applied the
            // current place and category.
            OnPropertyChanged(nameof(Subtitle));
        }
        finally
        {
            // Runs on failure too, so the busy flag never stays set.
            IsLoading = false;
        }
    }

    private void ShowError(Exception ex) => ErrorMessage = $"{loc.Get("Str_Common_Error")}: {ex.Message}";

    /// <summary>The off-screen print document for this sheet.</summary>
    public async Task<PrintDocumentModel> GetPrintableDocumentAsync()
    {
        var businessName = (await settings.GetAsync(session.OrganizationId, "app", "business_name"))?.Payload;
        // Example: "Shop" with subtitle "Main · Drinks" gives "Shop · Main · Drinks"; a blank or
        // missing name leaves the subtitle unchanged.
        var subtitle = string.IsNullOrWhiteSpace(businessName) ? Subtitle
            : string.IsNullOrEmpty(Subtitle) ? businessName : $"{businessName} · {Subtitle}";

        var title = Title;
        var subtitle0 = subtitle;
        var productHeader = loc.Get("Str_Reports_Tally_ColProduct");
        var stockHeader = loc.Get("Str_Reports_Tally_ColStock");
        var tallyRows = new List<(string, string)>();
        // Prints the rows already on screen as name and stock text; nothing is reloaded.
        tallyRows.AddRange(Rows.Select(r => (r.Name, r.StockText)));
        return SalesTallyPrintDocumentBuilder.Build(title, subtitle0, productHeader, stockHeader,
            new LightModel<(string, string)>(tallyRows));
    }

    /// <summary>Renders off-screen and hands off to the native print dialog.</summary>
    [RelayCommand(CanExecute = nameof(CanPrint))]
    private async Task Print()
    {
        // Repeats the CanExecute condition so calling the method directly still does nothing
        // without the reports.export permission.
        if (!CanPrint)
        {
            return;
        }

        printService.Print(await this.GetPrintableDocumentAsync(), documentTitle: Title);
    }

    [RelayCommand]
    private void Back() => navigation.NavigateTo<ReportsHubViewModel>();

    public void Dispose()
    {
        // Set first, so Reload does nothing from here on even if a change notice still arrives.
        _closed = true;
        if (_placeHandler is not null)
        {
            locations?.Unsubscribe(_placeHandler);
        }
        _placeHandler = null;
        GC.SuppressFinalize(this);
    }
}
