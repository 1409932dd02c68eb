/*
 * Drives the available-products report screen. InitializeAsync builds the sort options and the
 * currency list, subscribes to place changes when a place selector is given, and then loads rows
 * through ReloadCoreAsync. ReloadCoreAsync asks AvailableProductsReport for rows priced in the
 * selected currency and for the place chosen by SellingLocationAsync. Currency and place changes
 * re-run that load through _loads, while a sort change during idle time only re-sorts the cached
 * _built rows. Row checkboxes feed SelectedCount and the recalculate labels, and the adjust and
 * recalculate commands call the dialog or price service and then reload.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Inventory;
using Valdarex.Inventory.Abstractions;
using Valdarex.Recipes;
using Valdarex.Ui.Core.Controls;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Services.Printing;
using Valdarex.Ui.Core.Views.Products;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Valdarex.Ui.Core.Views.Reports;

/// <summary>Catálogo de productos disponibles, con el precio en la moneda elegida y la opción de recalcular.</summary>
public partial class AvailableProductsViewModel : ObservableObject, IDisposable
{
    private readonly AvailableProductsReport _report;
    private readonly ICurrencyRepository _currencyRepo;
    private readonly ISessionService _session;
    private readonly IPrintService _printService;
    private readonly ILocalizationService _loc;
    private readonly INavigationService _navigation;
    private readonly IDialogService _dialogs;
    private readonly IProductPriceService _priceService;
    private readonly AdjustPriceDialogViewModel _adjustDialog;
    /// <summary>
    /// Every reload goes through this runner. ReloadAsync uses RunAsync and is awaited; currency,
    /// sort and place changes use RunLatest without awaiting it and pass ShowError as the error
    /// handler.
    /// </summary>
    private readonly SerialReload _loads = new();
    /// <summary>
    /// These three dependencies are optional. When they are null, per-place pricing falls back as
    /// described in SellingLocationAsync.
    /// </summary>
    private readonly ILocationRepository? _locationRepo;
    private readonly Valdarex.POS.Abstractions.ICurrentRegister? _currentRegister;
    private readonly ViewingLocation? _locations;
    /// <summary>
    /// Holds the same row objects as Rows, in the order BuildAsync returned them, so
    /// OnSelectedSortChanged can reorder without querying again.
    /// </summary>
    private readonly List<AvailableProductRow> _built = [];
    /// <summary>
    /// Kept so Dispose can unsubscribe the exact delegate instance that was subscribed.
    /// </summary>
    private Action? _placeHandler;
    /// <summary>
    /// Set by Dispose. It stops later place changes from reloading and stops InitializeAsync from
    /// subscribing after a slow place load.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// Set only in InitializeAsync. While it is null, ReloadCoreAsync clears the rows and every
    /// recalculation returns early.
    /// </summary>
    private Currency? _baseCurrency;
    /// <summary>
    /// True while Currencies is refilled, so setting SelectedCurrency does not start a reload.
    /// InitializeAsync reloads once itself at the end.
    /// </summary>
    private bool _loadingCurrencies;

    /// <summary>Place the report should price for — the viewing Place when that
    /// variation is on, otherwise the register's. Null when the
    /// catalog is still genuinely ungrouped (under two Places), so today's
    /// org-wide figures stand.</summary>
    private async Task<Guid?> SellingLocationAsync()
    {
        // A place selector, when present, decides the place outright, whatever its LocationId is.
        if (_locations is not null)
            return _locations.LocationId;
        if (_locationRepo is null)
            return null;
        var locations = await _locationRepo.GetAllAsync(_session.OrganizationId);
        // For example, one active place and three inactive ones count as 1, so null is returned
        // and organisation-wide prices are used.
        if (locations.Count(l => l.Active) < 2)
            return null;
        var register = _currentRegister is not null
            ? await _currentRegister.GetAsync(_session.OrganizationId)
            : null;
        // When there is no register or its LocationId is Guid.Empty, the organisation's default
        // place is used instead.
        return register is not null && register.LocationId != Guid.Empty
            ? register.LocationId
            : DefaultLocation.IdFor(_session.OrganizationId);
    }

    public Task ReloadAsync() => _loads.RunAsync(ReloadCoreAsync);

    /// <summary>
    /// Only the last three parameters are optional. The collections start empty and are filled by
    /// InitializeAsync.
    /// </summary>
    public AvailableProductsViewModel(
        AvailableProductsReport report,
        ICurrencyRepository currencyRepo,
        ISessionService session,
        IPrintService printService,
        ILocalizationService loc,
        INavigationService navigation,
        IDialogService dialogs,
        IProductPriceService priceService,
        AdjustPriceDialogViewModel adjustDialog,
        ILocationRepository? locationRepo = null,
        Valdarex.POS.Abstractions.ICurrentRegister? currentRegister = null,
        ViewingLocation? locations = null)
    {
        _report = report;
        _currencyRepo = currencyRepo;
        _session = session;
        _printService = printService;
        _loc = loc;
        _navigation = navigation;
        _dialogs = dialogs;
        _priceService = priceService;
        _adjustDialog = adjustDialog;
        _locationRepo = locationRepo;
        _currentRegister = currentRegister;
        _locations = locations;

        Rows = [];
        Currencies = [];
        SortOptions = [];
        _errorMessage = string.Empty;
    }

    /// <summary>Selector de place del reporte (variación, que varía el precio).</summary>
    public ViewingLocation? Locations => _locations;

    public string Subtitle
    {
        get
        {
            var place = _locations?.Label;
            // Shows the date alone when there is no selector or its label is empty, and otherwise
            // shows "date · label".
            return string.IsNullOrEmpty(place) ? DateText : $"{DateText} · {_locations!.Label}";
        }
    }

    private void OnPlaceChanged()
    {
        if (_closed) return;
        // Place changes are ignored once the view model has been disposed.
        _loads.RunLatest(ReloadCoreAsync, ShowError);
    }

    public void Dispose()
    {
        _closed = true;
        if (_placeHandler is not null) _locations?.Unsubscribe(_placeHandler);
        _placeHandler = null;
        GC.SuppressFinalize(this);
    }

    public ObservableCollection<AvailableProductRow> Rows { get; }

    /// <summary>Monedas seleccionables (base primero).</summary>
    public ObservableCollection<Currency> Currencies { get; }

    public ObservableCollection<SortOption> SortOptions { get; }

    public string Title => _loc.Get("Str_Reports_Available_Title");

    public string DateText => LocalDay.Now.ToString("D", System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>
    /// Uses an empty code when no currency is selected. OnSelectedCurrencyChanged raises this
    /// property again.
    /// </summary>
    public string PriceHeader => string.Format(System.Globalization.CultureInfo.CurrentCulture,
        _loc.Get("Str_Reports_Available_ColPrice"), SelectedCurrency?.Code ?? string.Empty);

    public bool CanPrint => _session.Can("reports.export");
    /// <summary>Recalcular/corregir precios — permiso de catálogo.</summary>
    public bool CanAdjust => _session.Can("catalog.manage");

    /// <summary>Filas con divergencias actuales (precio del catálogo no coincide con lo esperado).</summary>
    public int DifferingCount => Rows.Count(r => r.HasWarning);
    /// <summary>
    /// False without catalog permission even when warnings exist, so adjust controls bound to it
    /// stay hidden.
    /// </summary>
    public bool HasDifferences => CanAdjust && DifferingCount > 0;
    public string RecalculateSelectedLabel => string.Format(System.Globalization.CultureInfo.CurrentCulture,
        _loc.Get("Str_Reports_Available_RecalcSelected"), SelectedCount);
    /// <summary>
    /// DifferingCount is only re-announced after a reload, so this label does not follow later
    /// edits to rows.
    /// </summary>
    public string RecalculateAllLabel => string.Format(System.Globalization.CultureInfo.CurrentCulture,
        _loc.Get("Str_Reports_Available_RecalcAll"), DifferingCount);

    private bool _allSelected;
    public bool AllSelected
    {
        get => _allSelected;
        set
        {
            // An unchanged value does nothing. A real change sets IsSelected only on rows with a
            // warning, which in turn updates SelectedCount through OnRowChanged.
            if (!SetProperty(ref _allSelected, value)) return;
            // Marca/desmarca solo las que tienen divergencia.
            foreach (var row in Rows.Where(r => r.HasWarning))
                row.IsSelected = value;
        }
    }
    /// <summary>
    /// Recounted from Rows in OnRowChanged and reset to 0 on each reload.
    /// </summary>
    [ObservableProperty] private int _selectedCount;
    public bool HasSelection => SelectedCount > 0;

    [ObservableProperty] private Currency? _selectedCurrency;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private SortOption? _selectedSort;
    [ObservableProperty] private string _errorMessage;

    public async Task InitializeAsync()
    {
        // Sort options are built only once, so calling InitializeAsync again keeps the options and
        // the user's choice.
        if (SortOptions.Count == 0)
        {
            SortOptions.Add(new SortOption("pos", _loc.Get("Str_Reports_Available_SortPos")));
            SortChoices.AddBoth(SortOptions, _loc, "name", "Str_Common_SortFieldName", SortKind.Text);
            SortChoices.AddBoth(SortOptions, _loc, "price", "Str_Common_SortFieldPrice", SortKind.Number);
            // At this point _built is empty and no load is running, so OnSelectedSortChanged
            // returns without doing any work.
            SelectedSort = SortOptions.First(o => o.Value == "name" && !o.Descending);
        }

        var currencies = await _currencyRepo.GetAllAsync(_session.OrganizationId);
        // With no base currency this stays null, and every reload then leaves the table empty.
        _baseCurrency = currencies.FirstOrDefault(c => c.IsBase);

        _loadingCurrencies = true;
        Currencies.Clear();
        // Puts the base currency first and the rest by code; for example, base EUR comes first,
        // then ARS, then USD.
        foreach (var c in currencies.OrderByDescending(c => c.IsBase).ThenBy(c => c.Code))
            Currencies.Add(c);
        SelectedCurrency = _baseCurrency ?? Currencies.FirstOrDefault();

        _loadingCurrencies = false;

        if (_locations is not null)
        {
            await _locations.LoadAsync();
            // A Dispose that happens during the place load ends initialisation here, with no
            // subscription and no load.
            if (_closed) return;
            _placeHandler = OnPlaceChanged;
            _locations.Subscribe(_placeHandler);
        }

        await ReloadAsync();
    }

    private async Task ReloadCoreAsync()
    {
        if (SelectedCurrency is null || _baseCurrency is null)
        {
            Rows.Clear();
            return;
        }

        IsLoading = true;
        try
        {
            // SellingLocationAsync is awaited while the arguments are built, before BuildAsync
            // runs. The sort defaults to name ascending.
            var built = await _report.BuildAsync(
                _session.OrganizationId,
                _baseCurrency,
                SelectedCurrency,
                System.Globalization.CultureInfo.CurrentCulture,
                SelectedSort?.Value ?? "name",
                SelectedSort?.Descending ?? false,
                locationId: await SellingLocationAsync());
            // Handlers are detached before the rows are discarded, so old rows can no longer
            // change SelectedCount.
            foreach (var old in Rows)
                old.PropertyChanged -= OnRowChanged;
            Rows.Clear();
            _built.Clear();
            foreach (var row in built)
            {
                // The permission is copied onto each row at load time, so a permission change
                // shows only after the next reload.
                row.CanAdjust = CanAdjust;
                Rows.Add(row);
                _built.Add(row);
                row.PropertyChanged += OnRowChanged;
            }
            // The backing field is set directly to skip the setter's loop over the new rows, and
            // the change is then announced by hand.
            _allSelected = false;
            OnPropertyChanged(nameof(AllSelected));
            SelectedCount = 0;
            // These values are computed from Rows or the clock, so they must be raised by hand
            // after the rows are replaced.
            OnPropertyChanged(nameof(DifferingCount));
            OnPropertyChanged(nameof(HasDifferences));
            OnPropertyChanged(nameof(RecalculateAllLabel));
            OnPropertyChanged(nameof(CanAdjust));
            OnPropertyChanged(nameof(DateText));
            OnPropertyChanged(nameof(Subtitle));
        }
        finally { IsLoading = false; }
    }

    /// <summary>
    /// Prints Rows in the order shown on screen, using each row's name and its already formatted
    /// price text.
    /// </summary>
    public PrintDocumentModel GetPrintableListing()
        => ListingPrintDocumentBuilder.Build(
            title: Title,
            subtitle: Subtitle,
            headers: [_loc.Get("Str_Reports_Available_ColProduct"), PriceHeader],
            rows: Rows.Select(r => (IReadOnlyList<string>)[r.Name, r.Price]).ToList());

    // Mantener SelectedCount en sincronía con las casillas marcadas.
    private void OnRowChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only checkbox changes matter here. Any other row property change leaves the count as it
        // is.
        if (e.PropertyName == nameof(AvailableProductRow.IsSelected))
            SelectedCount = Rows.Count(r => r.IsSelected);
    }

    [RelayCommand]
    private async Task AdjustPrice(AvailableProductRow? row)
    {
        // A null row or a user without catalog permission makes this command do nothing.
        if (row is null || !CanAdjust)
            return;

        ClearError();
        // Cancellation exceptions pass through; any other failure becomes ErrorMessage.
        try
        {
            // One dialog view model is shared, so it is initialised again for each row before it
            // is shown.
            await _adjustDialog.InitializeAsync(row.ProductId, row.Name);
            var changed = await _dialogs.ShowCustomDrawerAsync(_loc.Get("Str_Products_AdjustPriceTitle"), _adjustDialog);

            // The rows are reloaded only when the drawer reports a change.
            if (changed)
                await ReloadAsync();
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { ShowError(ex); }
    }

    [RelayCommand]
    private async Task Recalculate(AvailableProductRow? row)
    {
        // Recalculates a single product at once, without the confirmation that
        // RecalculateManyAsync asks for.
        if (row is null || !CanAdjust || _baseCurrency is null) return;
        ClearError();
        try
        {
            await _priceService.RecalculateAsync(_session.OrganizationId, _baseCurrency, [row.ProductId]);
            await ReloadAsync();
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { ShowError(ex); }
    }

    private void ClearError() => ErrorMessage = string.Empty;

    private void ShowError(Exception ex) => ErrorMessage = _loc.Get("Str_Common_Error") + ": " + ex.Message;

    /// <summary>
    /// Uses only rows that are both checked and showing a warning; checked rows without a warning
    /// are left out.
    /// </summary>
    [RelayCommand]
    private Task RecalculateSelected()
        => RecalculateManyAsync([.. Rows.Where(r => r.IsSelected && r.HasWarning).Select(r => r.ProductId)]);

    [RelayCommand]
    private Task RecalculateAll()
        => RecalculateManyAsync([.. Rows.Where(r => r.HasWarning).Select(r => r.ProductId)]);

    private async Task RecalculateManyAsync(IReadOnlyList<Guid> ids)
    {
        // An empty list returns before any dialog, so no confirmation with zero products is ever
        // shown.
        if (ids.Count == 0 || !CanAdjust || _baseCurrency is null) return;

        var title = _loc.Get("Str_Reports_Available_RecalcConfirmTitle");
        var confirmed = await _dialogs.ConfirmAsync(title,
            string.Format(System.Globalization.CultureInfo.CurrentCulture,
                _loc.Get("Str_Reports_Available_RecalcConfirmMessage"), ids.Count),
            _loc.Get("Str_Reports_Available_Recalculate"));
        // Cancelling leaves prices and any current error message unchanged.
        if (!confirmed) return;

        ClearError();
        try
        {
            var result = await _priceService.RecalculateAsync(_session.OrganizationId, _baseCurrency, ids);
            // The rows are reloaded before the alert, so the table already shows the updated and
            // skipped counts it reports.
            await ReloadAsync();

            await _dialogs.AlertAsync(title,
                string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    _loc.Get("Str_Reports_Available_RecalcResult"), result.Updated, result.Skipped),
                _loc.Get("Str_Common_Close"));
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { ShowError(ex); }
    }

    [RelayCommand]
    private void Back() => _navigation.NavigateTo<ReportsHubViewModel>();

    [RelayCommand(CanExecute = nameof(CanPrint))]
    private void Print()
    {
        // Checked again here, since the command's CanExecute is not re-queried in this class.
        if (!CanPrint) return;
        _printService.Print(GetPrintableListing(), Title);
    }

    /// <summary>
    /// The header is refreshed even while currencies load; only the reload is held back.
    /// </summary>
    partial void OnSelectedCurrencyChanged(Currency? value)
    {
        OnPropertyChanged(nameof(PriceHeader));
        // Solo al cambiar de verdad: el initializer del ComboBox y el binding TwoWay
        // lo fijan igual; re-entrar mostraba el spinner sin acción del usuario.
        if (!_loadingCurrencies) _loads.RunLatest(ReloadCoreAsync, ShowError);
    }

    /// <summary>
    /// ReloadCoreAsync reads SelectedSort, so a sort change while a load runs queues a reload that
    /// uses the new order.
    /// </summary>
    partial void OnSelectedSortChanged(SortOption? value)
    {
        // Cambiar el orden no necesita volver a consultar: las filas y sus
        // divergencias ya están en memoria.
        if (IsLoading) { _loads.RunLatest(ReloadCoreAsync, ShowError); return; }
        // With no rows loaded yet there is nothing to reorder.
        if (_built.Count == 0) return;

        // Reorders the cached _built rows. Row objects and their checked state are kept, and their
        // handlers stay attached.
        var sorted = AvailableProductsReport.Sort(_built,
            value?.Value ?? "name", value?.Descending ?? false,
            System.Globalization.CultureInfo.CurrentCulture);

        Rows.Clear();
        foreach (var row in sorted)
            Rows.Add(row);
    }

    /// <summary>
    /// Keeps the recalculate-selected label and HasSelection in step with the count.
    /// </summary>
    partial void OnSelectedCountChanged(int value)
    {
        OnPropertyChanged(nameof(RecalculateSelectedLabel));
        OnPropertyChanged(nameof(HasSelection));
    }
}
