/*
 * Loads the session organization's write-off documents for a local-date period, filters them in
 * memory by reason, location and beneficiary text, and publishes sorted detail rows, grouped
 * summary lines and a total cost of non-cancelled documents. InitializeAsync fills the reason and
 * place choices and sets the default selections while _ready is still false, so the change
 * handlers skip reloading until setup ends and one load runs at the close. After that, each filter
 * change hands LoadAsync to _loads.RunLatest, while a sort change only re-sorts the cached
 * _filtered list. Printing turns the visible Rows into a listing and adds a totals line.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdarex.Inventory;
using Valdarex.Inventory.Abstractions;
using Valdarex.Inventory.Entities;
using Valdarex.Ui.Core.Controls;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Services.Printing;
using Valdarex.Ui.Core.Views.Locations;

namespace Valdarex.Ui.Core.Views.Reports;

/// <summary>Report of write-offs: filterable and sortable list plus summaries.</summary>
public partial class WriteOffReportViewModel : ObservableObject
{
    private readonly IStockWriteOffRepository _writeOffRepo;
    private readonly IWriteOffReasonRepository _reasonRepo;
    private readonly ILocationRepository _locationRepo;
    private readonly ISessionService _session;
    private readonly IPrintService _printService;
    private readonly ILocalizationService _loc;
    private readonly INavigationService _navigation;
    /// <summary>
    /// Every load goes through this one instance: RunAsync from InitializeAsync and ReloadAsync,
    /// RunLatest from the property change handlers.
    /// </summary>
    private readonly SerialReload _loads = new();
    /// <summary>
    /// Stays false until InitializeAsync has filled the choices, because assigning SelectedReason,
    /// SelectedPlace, SelectedGroup and SelectedSort there raises their change handlers, which
    /// would otherwise start loads against half-built lists.
    /// </summary>
    private bool _ready;

    /// <summary>
    /// Keyed by reason id and includes deleted reasons, so older documents still get a label; a
    /// document whose ReasonId is absent shows "?".
    /// </summary>
    private Dictionary<Guid, WriteOffReason> _reasons = new();
    /// <summary>
    /// The last filtered result in repository order; PresentRows sorts it again whenever the sort
    /// changes, with no new query.
    /// </summary>
    private IReadOnlyList<StockWriteOff> _filtered = Array.Empty<StockWriteOff>();

    public WriteOffReportViewModel(
        IStockWriteOffRepository writeOffRepo,
        IWriteOffReasonRepository reasonRepo,
        ILocationRepository locationRepo,
        ISessionService session,
        IPrintService printService,
        ILocalizationService loc,
        INavigationService navigation)
    {
        _writeOffRepo = writeOffRepo;
        _reasonRepo = reasonRepo;
        _locationRepo = locationRepo;
        _session = session;
        _printService = printService;
        _loc = loc;
        _navigation = navigation;
        // Assigning the backing fields directly sets the default period (the last 30 days up to
        // today) without raising OnDateFromChanged or OnDateToChanged.
        _dateFrom = LocalDay.Today.AddDays(-30);
        _dateTo = LocalDay.Today;
    }

    /// <summary>Detail rows.</summary>
    public ObservableCollection<WriteOffReportRow> Rows { get; } = new();
    /// <summary>Grouped summaries (reason, place or person).</summary>
    public ObservableCollection<WriteOffSummaryLine> Summary { get; } = new();
    /// <summary>Reason filter ("All" plus every reason, deleted too: past data).</summary>
    public ObservableCollection<ChoiceOption> ReasonChoices { get; } = new();
    /// <summary>Place filter ("All" plus every location).</summary>
    public ObservableCollection<ChoiceOption> PlaceChoices { get; } = new();
    /// <summary>Sort options.</summary>
    public ObservableCollection<SortOption> SortOptions { get; } = new();

    /// <summary>The summary kinds offered.</summary>
    public IReadOnlyList<WriteOffGroupChoice> GroupChoices =>
    [
        new(WriteOffGroup.Reason, _loc.Get("Str_WriteOff_Reason")),
        new(WriteOffGroup.Person, _loc.Get("Str_WriteOff_Beneficiary")),
        new(WriteOffGroup.Place, _loc.Get("Str_WriteOff_Place")),
    ];

    /// <summary>Reloads the report without disposing the view model.</summary>
    public Task ReloadAsync() => _loads.RunAsync(LoadAsync);

    /// <summary>Page title.</summary>
    public string Title => _loc.Get("Str_Reports_WriteOff_Title");

    /// <summary>Whether the user can print.</summary>
    public bool CanPrint => _session.Can("reports.export");

    /// <summary>Result subtitle, with the period used.</summary>
    public string Subtitle =>
        (DateFrom?.ToString("d", System.Globalization.CultureInfo.CurrentCulture) ?? "")
        + " - "
        + (DateTo?.ToString("d", System.Globalization.CultureInfo.CurrentCulture) ?? "");

    /// <summary>User start date, inclusive.</summary>
    [ObservableProperty] private DateTime? _dateFrom;

    /// <summary>User end date, inclusive.</summary>
    [ObservableProperty] private DateTime? _dateTo;

    /// <summary>Reason filter.</summary>
    [ObservableProperty]
    private ChoiceOption? _selectedReason;

    /// <summary>Place filter.</summary>
    [ObservableProperty]
    private ChoiceOption? _selectedPlace;

    /// <summary>Summary kind.</summary>
    [ObservableProperty] private WriteOffGroupChoice? _selectedGroup;

    /// <summary>Sort option.</summary>
    [ObservableProperty]
    private SortOption? _selectedSort;

    /// <summary>Beneficiary search text.</summary>
    [ObservableProperty] private string _person = string.Empty;

    /// <summary>Total cost of the active documents in the period, formatted.</summary>
    [ObservableProperty] private string _totalCostText = string.Empty;
    /// <summary>Last error message.</summary>
    [ObservableProperty] private string _errorMessage = string.Empty;
    /// <summary>Whether a query is running.</summary>
    [ObservableProperty] private bool _isLoading;

    private void Reload()
    {
        if (!_ready) return;
        // Failures of background reloads surface only through this callback, as the localized
        // error prefix plus the exception message; a later successful LoadAsync clears the
        // message.
        _loads.RunLatest(LoadAsync, ex => ErrorMessage = _loc.Get("Str_Common_Error") + ": " + ex.Message);
    }

    /// <summary>
    /// Every filter change, including the summary kind, runs a full requery, because Summary is
    /// rebuilt only inside LoadAsync.
    /// </summary>
    partial void OnDateFromChanged(DateTime? value) => Reload();
    partial void OnDateToChanged(DateTime? value) => Reload();
    partial void OnSelectedReasonChanged(ChoiceOption? value) => Reload();
    partial void OnSelectedPlaceChanged(ChoiceOption? value) => Reload();
    partial void OnSelectedGroupChanged(WriteOffGroupChoice? value) => Reload();
    // Sorting works on the rows already loaded: no reload needed, just presentation.
    partial void OnSelectedSortChanged(SortOption? value)
    {
        if (_ready) PresentRows();
    }
    partial void OnPersonChanged(string value) => Reload();

    /// <summary>Prepares filters, sorting and the initial report.</summary>
    public async Task InitializeAsync()
    {
        var orgId = _session.OrganizationId;
        // Guid.Empty marks the "All" entry, and LoadAsync reads that id as no filter; the same
        // instance is placed at the head of both choice lists.
        var all = new ChoiceOption(Guid.Empty, _loc.Get("Str_WriteOff_All"));

        var reasons = await _reasonRepo.GetAllIncludingDeletedAsync(orgId);
        _reasons = reasons.ToDictionary(r => r.Id);
        ReasonChoices.Clear();
        ReasonChoices.Add(all);
        // Reasons with a SystemKey come first, because false orders before true, and the rest
        // follow by stored Name, not by the displayed localized label.
        foreach (var r in _reasons.Values.OrderBy(r => r.SystemKey == null).ThenBy(r => r.Name))
            ReasonChoices.Add(new ChoiceOption(r.Id, ReasonLabel(r)));

        PlaceChoices.Clear();
        PlaceChoices.Add(all);
        foreach (var loc in await _locationRepo.GetAllAsync(orgId))
            PlaceChoices.Add(new ChoiceOption(loc.Id, loc.Name));

        SelectedReason = all;
        SelectedPlace = all;
        SelectedGroup = GroupChoices[0];

        // This guard stops a second InitializeAsync call from adding the sort options twice; the
        // ??= below keeps the user's earlier sort, while the reason, place and group selections
        // are reset.
        if (SortOptions.Count == 0)
        {
            SortChoices.AddBoth(SortOptions, _loc, "date", "Str_Reports_ColDate", SortKind.Date);
            SortChoices.AddBoth(SortOptions, _loc, "cost", "Str_WriteOff_ColCost", SortKind.Number);
            SortChoices.AddBoth(SortOptions, _loc, "quantity", "Str_WriteOff_ColQuantity", SortKind.Number);
            SortChoices.AddBoth(SortOptions, _loc, "reason", "Str_WriteOff_Reason", SortKind.Text);
            SortChoices.AddBoth(SortOptions, _loc, "place", "Str_WriteOff_Place", SortKind.Text);
            SortChoices.AddBoth(SortOptions, _loc, "person", "Str_WriteOff_Beneficiary", SortKind.Text);
        }
        SelectedSort ??= SortOptions[0];

        _ready = true;
        // The first load is awaited, so the report is filled when InitializeAsync completes.
        await _loads.RunAsync(LoadAsync);
    }

    /// <summary>Visible reason name.</summary>
    private string ReasonLabel(WriteOffReason r) =>
        r.SystemKey is { } key ? _loc.Get("Str_WriteOff_Reason_" + key) : r.Name;

    /// <summary>Reason name of a document.</summary>
    private string ReasonOf(StockWriteOff d) =>
        _reasons.TryGetValue(d.ReasonId, out var r) ? ReasonLabel(r) : "?";

    /// <summary>Name of a document's location.</summary>
    private string PlaceOf(StockWriteOff d) =>
        PlaceChoices.FirstOrDefault(p => p.Id == d.LocationId)?.Label ?? "?";

    /// <summary>
    /// With no sort selected, this falls back to "date" descending. ReasonOf and PlaceOf are passed
    /// in so text sorts compare the same labels the rows show, using a current-culture,
    /// case-insensitive comparer.
    /// </summary>
    private void PresentRows()
    {
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        var sorted = WriteOffReportSort.Apply(_filtered, SelectedSort?.Value ?? "date",
            SelectedSort?.Descending ?? true, ReasonOf, PlaceOf,
            StringComparer.Create(culture, ignoreCase: true));

        Rows.Clear();
        foreach (var d in sorted)
        {
            // The quantity cell is the sum of all line quantities of the document, and cancelled
            // documents are still listed with their flag set.
            Rows.Add(new WriteOffReportRow(
                d.Code,
                LocalDay.ToLocal(d.CreatedAt).ToString("g", culture),
                ReasonOf(d),
                PlaceOf(d),
                d.Beneficiary ?? string.Empty,
                CatalogTextFormat.Quantity(d.Lines.Sum(l => l.Quantity), culture),
                d.TotalCost.ToString("N2", culture),
                d.IsCancelled));
        }
    }

    private async Task LoadAsync()
    {
        // The finally block resets IsLoading even when the query or the formatting throws.
        IsLoading = true;
        try
        {
            // Empty date pickers fall back to the same 30-day default the constructor sets.
            var range = LocalDay.RangeUtc(DateFrom ?? LocalDay.Today.AddDays(-30), DateTo ?? LocalDay.Today);
            var fromUtc = range.Item1;
            var toUtc = range.Item2;
            // The upper bound sent to the repository is range.To moved one tick later.
            var all = await _writeOffRepo.GetRangeAsync(_session.OrganizationId, fromUtc, toUtc.AddTicks(1));

            // Surrounding spaces are ignored, so a search of only whitespace applies no
            // beneficiary filter.
            var person = Person.Trim();
            // Each filter passes when nothing is selected or the "All" id is chosen. The
            // beneficiary test is a current-culture, case-insensitive substring match, so "ann"
            // matches "Joanne", and a null beneficiary counts as empty and fails any non-empty
            // search.
            var filtered = all.Where(d =>
                (SelectedReason is not { Id: var rid } || rid == Guid.Empty || d.ReasonId == rid) &&
                (SelectedPlace is not { Id: var pid } || pid == Guid.Empty || d.LocationId == pid) &&
                (person.Length == 0 ||
                 (d.Beneficiary ?? string.Empty).Contains(person, StringComparison.CurrentCultureIgnoreCase)))
                .ToList();
            _filtered = filtered;

            var culture = System.Globalization.CultureInfo.CurrentCulture;

            PresentRows();

            // Reason is the default grouping; any value other than Reason or Place groups by
            // beneficiary, and blank beneficiaries are gathered under the localized no-person
            // label.
            var group = SelectedGroup?.Value ?? WriteOffGroup.Reason;
            var noPerson = _loc.Get("Str_WriteOff_NoPerson");
            Summary.Clear();
            foreach (var line in WriteOffSummary.By(filtered, d => group switch
            {
                WriteOffGroup.Reason => ReasonOf(d),
                WriteOffGroup.Place => PlaceOf(d),
                _ => string.IsNullOrWhiteSpace(d.Beneficiary) ? noPerson : d.Beneficiary!,
            }))
            {
                Summary.Add(new WriteOffSummaryLine(
                    line.Key,
                    line.Documents,
                    CatalogTextFormat.Quantity(line.Quantity, culture),
                    line.Cost.ToString("N2", culture)));
            }

            // Cancelled documents are left out of the total even though they stay in Rows; for
            // example, active documents of 10 and 4.5 plus a cancelled one of 5 give "14.50" under
            // an en-US culture.
            TotalCostText = filtered.Where(d => !d.IsCancelled).Sum(d => d.TotalCost).ToString("N2", culture);
            ErrorMessage = string.Empty;
            // Subtitle is computed and has no notification of its own, so it is raised here so the
            // displayed period matches the loaded data.
            OnPropertyChanged(nameof(Subtitle));
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>Builds the printable document from the visible rows and sort.</summary>
    public async Task<PrintDocumentModel> GetPrintableListingAsync()
    {
        // No asynchronous work happens here; the awaited completed task returns at once and the
        // listing is built synchronously.
        await Task.CompletedTask;
        // The rows come from Rows, so the printed order follows the on-screen sort, and a
        // cancelled document prints the short cancelled label in place of its cost.
        var rows = Rows.Select(r => (IReadOnlyList<string>)new[]
        {
            r.Code, r.DateText, r.Reason, r.Place, r.Person, r.QuantityText,
            r.IsCancelled ? _loc.Get("Str_WriteOff_Cancelled_Short") : r.CostText,
        }).ToList();
        // This seven-cell totals line matches the seven headers, with the label in the beneficiary
        // column and TotalCostText under cost.
        rows.Add(new[] { "", "", "", "", _loc.Get("Str_WriteOff_TotalCost"), "", TotalCostText });

        return ListingPrintDocumentBuilder.Build(
            Title,
            Subtitle,
            new[]
            {
                _loc.Get("Str_WriteOff_ColCode"), _loc.Get("Str_Reports_ColDate"),
                _loc.Get("Str_WriteOff_Reason"), _loc.Get("Str_WriteOff_Place"),
                _loc.Get("Str_WriteOff_Beneficiary"), _loc.Get("Str_WriteOff_ColQuantity"),
                _loc.Get("Str_WriteOff_ColCost"),
            },
            rows);
    }

    /// <summary>Prints the report.</summary>
    [RelayCommand(CanExecute = nameof(CanPrint))]
    private async Task Print()
    {
        // CanPrint is read from the session on every call, so the check still holds when Print
        // runs without the command's CanExecute being consulted.
        if (!CanPrint) return;
        _printService.Print(await GetPrintableListingAsync(), Title);
    }

    /// <summary>Returns to the reports hub.</summary>
    [RelayCommand]
    private void Back() => _navigation.NavigateTo<ReportsHubViewModel>();
}
