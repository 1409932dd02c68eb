/*
 * Drives the control report screen. It holds the stock or entries mode, a date range, a search
 * text, an expiry filter with a day window, and a sort choice. It loads matching rows from
 * ProductControlReport into Rows, prints them, and opens a lot dates editor for a row. Changes to
 * the mode, range, search, expiry, day window, sort or place each call Reload, which hands
 * LoadAsync to the shared _loads runner. Reloads stay off until InitializeAsync has built the sort
 * list and subscribed to the place selector, then one awaited load runs. Dispose sets _closed and
 * detaches the place handler.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdarex.Catalog.Abstractions;
using Valdarex.Ui.Core.Controls;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Services.Printing;

namespace Valdarex.Ui.Core.Views.Reports;

/// <summary>
/// The control report as a view: stock or entry movements with an expiry side, over a
/// set date range, at the working place. Localizable and printable.
/// </summary>
public partial class ProductControlViewModel : ObservableObject, IDisposable
{
    private readonly ProductControlReport _report;
    private readonly ISessionService _session;
    private readonly IPrintService _printService;
    private readonly ILocalizationService _loc;
    private readonly INavigationService _navigation;
    private readonly IDialogService _dialogs;
    private readonly ISettingsRepository _settings;
    private readonly LotDatesDialogViewModel _datesDialog;
    /// <summary>
    /// Optional; when null, there is no place subscription, no place label in Subtitle, and a null
    /// location id is passed to the report.
    /// </summary>
    private readonly ViewingLocation? _locations;

    /// <summary>Expired notices within this many days count as "coming due".</summary>
    public const int SoonDays = 7;

    /// <summary>Serializes the async loads so out-of-order results cannot overwrite newer state.</summary>
    private readonly Services.SerialReload _loads = new();

    /// <summary>The location-change callback, retained so Dispose can unsubscribe.</summary>
    private Action? _placeHandler;

    /// <summary>Set on dispose so a place change CANNOT reload a closed view.</summary>
    private bool _closed;

    /// <summary>False until the sort options and place selector are set up, so earlier
    /// changes cannot trigger a reload first.</summary>
    private bool _ready;

    /// <summary>
    /// Only stores dependencies. Nothing loads here, because _ready stays false until
    /// InitializeAsync finishes its setup.
    /// </summary>
    public ProductControlViewModel(ProductControlReport report, ISessionService session,
        IPrintService printService, ILocalizationService loc, INavigationService navigation,
        IDialogService dialogs, ISettingsRepository settings, LotDatesDialogViewModel datesDialog,
        ViewingLocation? locations = null)
    {
        _report = report;
        _session = session;
        _printService = printService;
        _loc = loc;
        _navigation = navigation;
        _dialogs = dialogs;
        _settings = settings;
        _datesDialog = datesDialog;
        _locations = locations;
    }

    /// <summary>The place selector; null in contexts without one.</summary>
    public ViewingLocation? Locations => _locations;

    /// <summary>
    /// Replaced as a whole by each successful load. Printing reads it as it stands.
    /// </summary>
    public ObservableCollection<ProductControlRow> Rows { get; } = new();

    public ObservableCollection<SortOption> SortOptions { get; } = new();

    // Stock / entries mode as a two-way toggle.
    public bool EntriesSelected
    {
        get => IsEntries;
        // Assigning Mode runs OnModeChanged, so flipping this toggle reloads once the screen is
        // ready.
        set => Mode = value ? ProductControlMode.Entries : ProductControlMode.Stock;
    }

    /// <summary>
    /// A new array is built on every read, so SelectedExpiryChoice finds its entry by Value rather
    /// than keeping an instance.
    /// </summary>
    public IReadOnlyList<ExpiryChoice> ExpiryChoices => new[]
    {
        new ExpiryChoice(ProductControlExpiryFilter.All, _loc.Get("Str_Reports_Control_ExpiryAll")),
        new ExpiryChoice(ProductControlExpiryFilter.Expired, _loc.Get("Str_Reports_Control_ExpiryExpired")),
        new ExpiryChoice(ProductControlExpiryFilter.WithinDays, _loc.Get("Str_Reports_Control_ExpiryWithin"))
    };

    public ExpiryChoice? SelectedExpiryChoice
    {
        get => ExpiryChoices.FirstOrDefault(c => c.Value == ExpiryFilter);
        // A null set is ignored and leaves ExpiryFilter as it is.
        set { if (value is not null) ExpiryFilter = value.Value; }
    }

    public string DaysText
    {
        get => Days.ToString(System.Globalization.CultureInfo.InvariantCulture);
        set
        {
            // With NumberStyles.None after Trim, " 12 " sets Days to 12. Empty text, "-5", "1,000"
            // or a number too large for int fail to parse, and Days keeps its previous value.
            if (int.TryParse(value?.Trim(), System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out var parsed))
            {
                Days = parsed;
            }
        }
    }

    public string Title => _loc.Get("Str_Reports_Control_Title");

    public bool IsEntries => Mode == ProductControlMode.Entries;

    public bool CanPrint => _session.Can("reports.export");

    public bool CanEditDates => _session.Can("inventory.adjust");

    /// <summary>The days field applies only to the within-days option.</summary>
    public bool UsesDays => ExpiryFilter == ProductControlExpiryFilter.WithinDays;

    public string ModeLabel => _loc.Get(IsEntries
        ? "Str_Reports_Control_ModeEntries"
        : "Str_Reports_Control_ModeStock");

    public string Subtitle
    {
        get
        {
            // Example: entries mode with both dates set and a place label gives mode · from - to ·
            // label. Stock mode leaves the range out even when dates are set.
            var parts = new List<string> { ModeLabel };
            // Only the entries mode shows the date range.
            if (IsEntries && DateFrom is { } from && DateTo is { } to)
            {
                parts.Add($"{from.ToString("d", System.Globalization.CultureInfo.CurrentCulture)}"
                    + $" - {to.ToString("d", System.Globalization.CultureInfo.CurrentCulture)}");
            }

            if (Locations?.Label is { Length: > 0 })
            {
                parts.Add(Locations.Label);
            }

            return string.Join(" · ", parts);
        }
    }

    /// <summary>
    /// These initializers assign the backing fields directly, so the change handlers do not run at
    /// construction. The range starts at the last 30 days up to today.
    /// </summary>
    [ObservableProperty] private ProductControlMode _mode = ProductControlMode.Stock;
    [ObservableProperty] private DateTime? _dateFrom = LocalDay.Today.AddDays(-30);
    [ObservableProperty] private DateTime? _dateTo = LocalDay.Today;
    [ObservableProperty] private string _search = string.Empty;
    [ObservableProperty] private ProductControlExpiryFilter _expiryFilter = ProductControlExpiryFilter.All;
    [ObservableProperty] private int _days = 30;
    [ObservableProperty] private SortOption? _selectedSort;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string _errorMessage = string.Empty;

    // Each change reloads.
    partial void OnModeChanged(ProductControlMode value)
    {
        // IsEntries is computed from Mode, so the view is told it changed.
        OnPropertyChanged(nameof(IsEntries));
        Reload();
    }

    partial void OnDateFromChanged(DateTime? value) => Reload();
    partial void OnDateToChanged(DateTime? value) => Reload();

    partial void OnSearchChanged(string value) => Reload();

    partial void OnExpiryFilterChanged(ProductControlExpiryFilter value)
    {
        OnPropertyChanged(nameof(UsesDays));
        Reload();
    }

    partial void OnDaysChanged(int value)
    {
        // The day count only matters for the within-days filter, so typing a number in other modes
        // loads nothing.
        if (UsesDays)
        {
            Reload();
        }
    }

    partial void OnSelectedSortChanged(SortOption? value) => Reload();

    /// <summary>Runs one load and waits for it; the change handlers use the fire-and-forget <see cref="Reload" />.</summary>
    public async Task InitializeAsync()
    {
        // The guard keeps a second call from adding the sort options twice. On the first call
        // _ready is still false, so setting SelectedSort starts no load.
        if (SortOptions.Count == 0)
        {
            SortChoices.AddBoth(SortOptions, _loc, "expires", "Str_Reports_Control_SortExpiry", SortKind.Upcoming);
            SortChoices.AddBoth(SortOptions, _loc, "entry", "Str_Reports_Control_SortEntry", SortKind.Upcoming);
            SortChoices.AddBoth(SortOptions, _loc, "manufactured", "Str_Reports_Control_SortManufactured", SortKind.Upcoming);
            SortChoices.AddBoth(SortOptions, _loc, "description", "Str_Reports_Control_SortDescription", SortKind.Text);
            SortChoices.AddBoth(SortOptions, _loc, "code", "Str_Reports_Control_SortCode", SortKind.Text);
            // First throws if SortOptions holds no ascending "expires" option.
            SelectedSort = SortOptions.First(o => o.Value == "expires" && !o.Descending);
        }

        // The place selector: it also drives the subtitle caption.
        if (_locations is not null)
        {
            await _locations.LoadAsync();
            // If Dispose ran during the await, this returns before subscribing and before _ready
            // is set, so the closed view never loads.
            if (_closed)
            {
                return;
            }
            // The same delegate instance is kept so Dispose can pass it to Unsubscribe.
            _placeHandler = OnPlaceChanged;
            _locations.Subscribe(_placeHandler);
        }

        _ready = true;

        // Awaited, so a failing first load reaches the caller instead of ShowError.
        await _loads.RunAsync(LoadAsync);
    }

    /// <summary>Re-reads the list on the current sort/filter/range.</summary>
    public Task ReloadAsync() => _loads.RunAsync(LoadAsync);

    private async Task LoadAsync()
    {
        IsLoading = true;
        try
        {
            // DateOnly.FromDateTime drops the time of day, and a null date stays null.
            var from = DateFrom is { } f ? DateOnly.FromDateTime(f) : (DateOnly?)null;
            var to = DateTo is { } t ? DateOnly.FromDateTime(t) : (DateOnly?)null;
            // A negative Days is sent as 0, for example -3 becomes 0. With no sort chosen, it
            // sorts by "expires" ascending.
            var rows = await _report.BuildAsync(
                _session.OrganizationId, Mode, from, to, _locations?.LocationId, Search,
                ExpiryFilter, Math.Max(0, Days), DateOnly.FromDateTime(LocalDay.Today),
                System.Globalization.CultureInfo.CurrentCulture,
                SelectedSort?.Value ?? "expires", SelectedSort?.Descending ?? false, SoonDays);

            // Rows is cleared only after BuildAsync returns, so a failed build leaves the old rows
            // and ErrorMessage as they were.
            Rows.Clear();
            foreach (var row in rows)
            {
                Rows.Add(row);
            }

            ErrorMessage = string.Empty;
            // Subtitle and ModeLabel raise no change events of their own, so they are raised once
            // the new filters are applied.
            OnPropertyChanged(nameof(Subtitle));
            OnPropertyChanged(nameof(ModeLabel));
        }
        finally
        {
            // Reset in finally so a failed build does not leave the busy state on.
            IsLoading = false;
        }
    }

    private void ShowError(Exception ex)
    {
        ErrorMessage = _loc.Get("Str_Common_Error") + ": " + ex.Message;
    }

    /// <summary>Column headers, shared by the list (code-behind) and the print document.</summary>
    public string[] Headers => new[]
    {
        _loc.Get("Str_Reports_Control_ColCode"),
        _loc.Get("Str_Reports_Control_ColDescription"),
        _loc.Get("Str_Reports_Control_ColUnit"),
        _loc.Get("Str_Reports_Control_ColEntry"),
        _loc.Get("Str_Reports_Control_ColManufactured"),
        _loc.Get("Str_Reports_Control_ColExpires"),
        _loc.Get("Str_Reports_Control_ColQuantity")
    };

    /// <summary>Document for print-preview or PDF: business name + subtitle header.</summary>
    public async Task<PrintDocumentModel> GetPrintableListingAsync()
    {
        // The business name is read on every print. When it is missing or blank, the document
        // subtitle is just Subtitle.
        var setting = await _settings.GetAsync(_session.OrganizationId, "app", "business_name", default);
        var business = setting?.Payload;
        var subtitle = string.IsNullOrWhiteSpace(business)
            ? Subtitle
            : business + " · " + Subtitle;
        return ListingPrintDocumentBuilder.Build(
            Title,
            subtitle,
            Headers,
            Rows.Select(r => (IReadOnlyList<string>)new[]
            {
                r.Code, r.Description, r.Unit, r.EntryText, r.ManufacturedText,
                r.ExpiresText, r.QuantityText
            }).ToList(),
            true);
    }

    [RelayCommand(CanExecute = nameof(CanPrint))]
    private async Task Print()
    {
        // Checked again in the body, so invoking the command directly without the right prints
        // nothing.
        if (!CanPrint)
        {
            return;
        }
        _printService.Print(await GetPrintableListingAsync(), Title);
    }

    private void OnPlaceChanged() => Reload();

    /// <summary>Opens the lot dates editor for one row. Reloads when a save landed.</summary>
    [RelayCommand]
    private async Task EditDates(ProductControlRow? row)
    {
        // This command has no CanExecute, so the right is checked here, and without it the drawer
        // never opens.
        if (row is null || !CanEditDates)
        {
            return;
        }
        try
        {
            // The dialog model is shared, so it is set to this row each time before it is shown.
            _datesDialog.Initialize(row);
            var saved = await _dialogs.ShowCustomDrawerAsync(
                _loc.Get("Str_LotDates_Title"), _datesDialog, DrawerWidth.Standard);
            // Reloads only when the drawer reports a save. Errors from that reload land in the
            // catch below and go to ErrorMessage.
            if (saved)
            {
                await ReloadAsync();
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            ShowError(ex);
        }
    }

    /// <summary>Returns to the report hub.</summary>
    [RelayCommand]
    private void Back() => _navigation.NavigateTo<ReportsHubViewModel>();

    /// <summary>Reloads once the current inputs are in place. Fire-and-forget - failures are
    /// reported to the screen.</summary>
    private void Reload()
    {
        // Changes arriving before setup finishes or after Dispose start no load.
        if (_ready && !_closed)
        {
            // Failures of this unawaited run go to ShowError. Awaited runs through ReloadAsync
            // pass them to the caller instead.
            _loads.RunLatest(LoadAsync, ShowError);
        }
    }

    public void Dispose()
    {
        // Set first, so place or property changes arriving later start no new loads.
        _closed = true;
        if (_placeHandler is not null)
        {
            // Unsubscribes only when InitializeAsync got as far as subscribing.
            _locations?.Unsubscribe(_placeHandler);
        }
        _placeHandler = null;
        GC.SuppressFinalize(this);
    }
}
