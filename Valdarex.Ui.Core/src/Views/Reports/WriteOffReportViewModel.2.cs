/*
 * Builds a write-off report: it loads write-off documents for a date range, filters them in memory
 * by reason, place and beneficiary text, and fills a detail list, a grouped summary and a total
 * cost. InitializeAsync must run first. It loads the reason and place choices, sets the default
 * selections, and then sets the ready flag so later filter changes start reloads through the
 * serial reload helper. Printing turns the current rows into a listing document with a total row,
 * and a session permission gates it.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdarex.Inventory;
using Valdarex.Inventory.Abstractions;
using Valdarex.Inventory.Entities;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Services.Printing;
using Valdarex.Ui.Core.Views.Locations;

namespace Valdarex.Ui.Core.Views.Reports;

/// <summary>
/// Informe de mermas: detalle con filtros y resumen agrupado (motivo, persona, lugar).
/// </summary>
public partial class WriteOffReportViewModel : ObservableObject
{
    private readonly IStockWriteOffRepository _writeOffs;
    private readonly IWriteOffReasonRepository _reasonRepository;
    private readonly ILocationRepository _locations;
    private readonly ISessionService _session;
    private readonly IPrintService _printService;
    private readonly ILocalizationService _loc;
    private readonly INavigationService _navigation;

    private readonly SerialReload _loads = new();
    /// <summary>
    /// Stays false until InitializeAsync has set the default selections, so those assignments do
    /// not each start their own load.
    /// </summary>
    private bool _ready;

    /// <summary>
    /// Keyed by reason id and filled with deleted reasons too, so documents whose reason was
    /// deleted still get a label; an id that is not found shows "?".
    /// </summary>
    private Dictionary<Guid, WriteOffReason> _reasons = new();

    public ObservableCollection<WriteOffReportRow> Rows { get; } = new();
    public ObservableCollection<WriteOffSummaryLine> Summary { get; } = new();
    public ObservableCollection<ChoiceOption> ReasonChoices { get; } = new();
    public ObservableCollection<ChoiceOption> PlaceChoices { get; } = new();
    /// <summary>
    /// A new list is built on every read. Its first entry, Reason, is the default grouping chosen
    /// in InitializeAsync.
    /// </summary>
    public IReadOnlyList<WriteOffGroupChoice> GroupChoices =>
    [
        new WriteOffGroupChoice(WriteOffGroup.Reason, _loc.Get("Str_WriteOff_Reason")),
        new WriteOffGroupChoice(WriteOffGroup.Person, _loc.Get("Str_WriteOff_Beneficiary")),
        new WriteOffGroupChoice(WriteOffGroup.Place, _loc.Get("Str_WriteOff_Place")),
    ];

    /// <summary>
    /// The default range is the last 30 days. LoadAsync falls back to the same values when either
    /// date is cleared.
    /// </summary>
    [ObservableProperty] private DateTime? _dateFrom = LocalDay.Today.AddDays(-30);
    [ObservableProperty] private DateTime? _dateTo = LocalDay.Today;
    [ObservableProperty] private ChoiceOption? _selectedReason;
    [ObservableProperty] private ChoiceOption? _selectedPlace;
    [ObservableProperty] private WriteOffGroupChoice? _selectedGroup;
    [ObservableProperty] private string _person = string.Empty;
    [ObservableProperty] private string _totalCostText = string.Empty;
    [ObservableProperty] private string _errorMessage = string.Empty;
    [ObservableProperty] private bool _isLoading;

    public WriteOffReportViewModel(
        IStockWriteOffRepository writeOffRepo,
        IWriteOffReasonRepository reasonRepo,
        ILocationRepository locationRepo,
        ISessionService session,
        IPrintService printService,
        ILocalizationService loc,
        INavigationService navigation)
    {
        _writeOffs = writeOffRepo;
        _reasonRepository = reasonRepo;
        _locations = locationRepo;
        _session = session;
        _printService = printService;
        _loc = loc;
        _navigation = navigation;
    }

    /// <summary>
    /// Runs a load directly without checking the ready flag, unlike the filter change handlers
    /// below.
    /// </summary>
    public Task ReloadAsync() => _loads.RunAsync(LoadAsync);

    public string Title => _loc.Get("Str_Reports_WriteOff_Title");
    public bool CanPrint => _session.Can("reports.export");
    public string Subtitle => $"{DateFrom?.ToString("d", System.Globalization.CultureInfo.CurrentCulture)} - {DateTo?.ToString("d", System.Globalization.CultureInfo.CurrentCulture)}";

    /// <summary>
    /// Every filter change goes through Reload, which does nothing before initialization.
    /// </summary>
    partial void OnDateFromChanged(DateTime? value) => Reload();
    partial void OnDateToChanged(DateTime? value) => Reload();
    partial void OnSelectedReasonChanged(ChoiceOption? value) => Reload();
    partial void OnSelectedPlaceChanged(ChoiceOption? value) => Reload();
    partial void OnSelectedGroupChanged(WriteOffGroupChoice? value) => Reload();
    partial void OnPersonChanged(string value) => Reload();

    private void Reload()
    {
        if (!_ready) return;
        // A failed load shows the localized error prefix followed by the exception message.
        _loads.RunLatest(LoadAsync, ex => ErrorMessage = _loc.Get("Str_Common_Error") + ": " + ex.Message);
    }

    public async Task InitializeAsync()
    {
        var orgId = _session.OrganizationId;
        // One "all" option is shared by both choice lists. Its Guid.Empty id is what LoadAsync
        // treats as "no filter".
        var all = new ChoiceOption(Guid.Empty, _loc.Get("Str_WriteOff_All"));
        var reasons = await _reasonRepository.GetAllIncludingDeletedAsync(orgId);
        _reasons = reasons.ToDictionary(r => r.Id);
        ReasonChoices.Clear();
        ReasonChoices.Add(all);
        // Reasons with a SystemKey sort first, because false orders before true. Each of the two
        // groups is then sorted by name.
        foreach (var r in _reasons.Values.OrderBy(r => r.SystemKey == null).ThenBy(r => r.Name))
            ReasonChoices.Add(new ChoiceOption(r.Id, ReasonLabel(r)));

        PlaceChoices.Clear();
        PlaceChoices.Add(all);
        foreach (var p in await _locations.GetAllAsync(orgId))
            PlaceChoices.Add(new ChoiceOption(p.Id, p.Name));

        SelectedReason = all;
        SelectedPlace = all;
        SelectedGroup = GroupChoices[0];
        // Set only after the selections above, so their change handlers skip reloading; the single
        // initial load runs on the next line.
        _ready = true;
        await _loads.RunAsync(LoadAsync);
    }

    /// <summary>
    /// System reasons take a localized label built from their key. User-defined reasons show their
    /// stored name.
    /// </summary>
    private string ReasonLabel(WriteOffReason r) =>
        r.SystemKey == null ? r.Name : _loc.Get("Str_WriteOff_Reason_" + r.SystemKey);

    private string ReasonLabel(StockWriteOff d) =>
        _reasons.TryGetValue(d.ReasonId, out var reason) ? ReasonLabel(reason) : "?";

    private async Task LoadAsync()
    {
        IsLoading = true;
        try
        {
            var (from, to) = LocalDay.RangeUtc(
                DateFrom ?? LocalDay.Today.AddDays(-30), DateTo ?? LocalDay.Today);
            var orgId = _session.OrganizationId;
            var documents = await _writeOffs.GetRangeAsync(orgId, from, to.AddTicks(1));

            // Place names come from the choice list, so they include the "all" entry. A location
            // id not in the list shows "?".
            var places = PlaceChoices.ToDictionary(p => p.Id, p => p.Label);
            var person = Person.Trim();
            var filtered = documents.Where(d =>
            {
                // Example: with a reason selected, only documents with that ReasonId pass. A
                // person filter of "ar" keeps beneficiaries containing "ar" in any case. A null
                // beneficiary counts as empty, so it fails any non-empty person filter.
                if (SelectedReason is { Id: var rid } && rid != Guid.Empty && d.ReasonId != rid) return false;
                if (SelectedPlace is { Id: var pid } && pid != Guid.Empty && d.LocationId != pid) return false;
                if (person.Length > 0
                    && !(d.Beneficiary ?? string.Empty).Contains(person, StringComparison.CurrentCultureIgnoreCase))
                    return false;
                return true;
            }).ToList();

            var culture = System.Globalization.CultureInfo.CurrentCulture;
            Rows.Clear();
            foreach (var d in filtered)
            {
                // Cancelled documents stay in the detail list with their flag set. The quantity is
                // the sum over all of the document's lines.
                Rows.Add(new WriteOffReportRow(
                    d.Code,
                    LocalDay.ToLocal(d.CreatedAt).ToString("g", culture),
                    ReasonLabel(d),
                    places.GetValueOrDefault(d.LocationId, "?"),
                    d.Beneficiary ?? string.Empty,
                    CatalogTextFormat.Quantity(d.Lines.Sum(l => l.Quantity), culture),
                    d.TotalCost.ToString("N2", culture),
                    d.IsCancelled));
            }

            // A null group falls back to Reason. For Person grouping, blank beneficiaries are
            // gathered under the localized no-person label.
            var group = SelectedGroup?.Value ?? WriteOffGroup.Reason;
            var noPerson = _loc.Get("Str_WriteOff_NoPerson");
            Summary.Clear();
            foreach (var line in WriteOffSummary.By(filtered,
                         d => group switch
                         {
                             WriteOffGroup.Reason => ReasonLabel(d),
                             WriteOffGroup.Place => places.GetValueOrDefault(d.LocationId, "?"),
                             _ => string.IsNullOrWhiteSpace(d.Beneficiary) ? noPerson : d.Beneficiary!
                         }))
            {
                Summary.Add(new WriteOffSummaryLine(
                    line.Key,
                    line.Documents,
                    CatalogTextFormat.Quantity(line.Quantity, culture),
                    line.Cost.ToString("N2", culture)));
            }

            // Cancelled documents are left out of the total. For example, documents of 10.00 and
            // 5.50 plus a cancelled 3.00 give 15.50, formatted for the current culture.
            TotalCostText = filtered.Where(d => !d.IsCancelled)
                .Sum(d => d.TotalCost).ToString("N2", culture);
            ErrorMessage = string.Empty;
            // Subtitle is computed from the dates, so the change must be raised by hand for the
            // header to refresh.
            OnPropertyChanged(nameof(Subtitle));
        }
        finally
        {
            // Cleared even when the load throws. The exception still reaches the caller, and
            // ErrorMessage keeps its old value in that case.
            IsLoading = false;
        }
    }

    public async Task<PrintDocumentModel> GetPrintableListingAsync()
    {
        // There is no real asynchronous work here. The listing is built from Rows as the last
        // completed load left them.
        await Task.CompletedTask;
        var rows = Rows.Select(r => (IReadOnlyList<string>)
            new[] { r.Code, r.DateText, r.Reason, r.Place, r.Person, r.QuantityText,
                r.IsCancelled ? _loc.Get("Str_WriteOff_Cancelled_Short") : r.CostText })
            .ToList();
        // The total row has seven cells, one under each header: the label goes in the beneficiary
        // column and the total in the cost column.
        rows.Add(new[] { "", "", "", "", _loc.Get("Str_WriteOff_TotalCost"), "", TotalCostText });
        return ListingPrintDocumentBuilder.Build(Title, Subtitle, new[]
            {
                _loc.Get("Str_WriteOff_ColCode"), _loc.Get("Str_Reports_ColDate"),
                _loc.Get("Str_WriteOff_Reason"), _loc.Get("Str_WriteOff_Place"),
                _loc.Get("Str_WriteOff_Beneficiary"), _loc.Get("Str_WriteOff_ColQuantity"),
                _loc.Get("Str_WriteOff_ColCost")
            },
            rows, repeatHeaderOnEachPage: true);
    }

    [RelayCommand(CanExecute = nameof(CanPrint))]
    private async Task Print()
    {
        // Checked again inside the method, so calling it directly also respects the export
        // permission.
        if (!CanPrint) return;
        _printService.Print(await GetPrintableListingAsync(), Title);
    }

    [RelayCommand]
    private void Back() => _navigation.NavigateTo<ReportsHubViewModel>();
}
