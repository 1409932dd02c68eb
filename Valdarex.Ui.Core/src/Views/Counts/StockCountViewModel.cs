/*
 * View model for a physical stock count at one location. InitializeAsync loads the active
 * locations and picks one. Products then come in by typed code, scan or a tapped search match, and
 * each becomes a CountLine whose quantity can be changed. Review sends the lines to
 * StockCountService for a preview and fills Differences. Apply sends the same lines to be
 * committed, then clears the count and offers a printout. IsReviewing and IsBusy gate the
 * commands, and the Notify helpers must run after each change because the derived properties are
 * computed on read.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Valdarex.Catalog;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Inventory;
using Valdarex.Inventory.Abstractions;
using Valdarex.Inventory.Entities;
using Valdarex.Inventory.Enums;
using Valdarex.POS.Abstractions;
using Valdarex.Ui.Core.Controls;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Views.Common;
using Valdarex.Ui.Core.Views.Locations;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Valdarex.Ui.Core.Views.Counts;

/// <summary>Conteo físico — la panadera recorre la estantería y confirma lo que hay.</summary>
/// <remarks>
/// Lo que se escanea es la cantidad que hay. La pantalla no calcula qué cuadra — se lo
/// pregunta al servicio.
/// </remarks>
public partial class StockCountViewModel : ObservableObject
{
    private readonly IProductRepository _productRepo;
    private readonly ILocationRepository _locationRepo;
    private readonly ICurrentRegister _currentRegister;
    private readonly StockCountService _countService;
    private readonly StockCountPrinter _printer;
    private readonly IDialogService _dialog;
    private readonly ISessionService _session;
    private readonly ILocalizationService _loc;
    /// <summary>
    /// Optional. When it is present, its LocationId is tried first when the count place is chosen.
    /// </summary>
    private readonly ViewingLocation? _viewing;

    /// <summary>
    /// Only the active locations, reloaded on every InitializeAsync.
    /// </summary>
    private List<Location> _places = [];
    /// <summary>
    /// Set at the end of InitializeAsync. Search text changes before then do not query products.
    /// </summary>
    private bool _initialized;

    public StockCountViewModel(
        IProductRepository productRepo,
        ILocationRepository locationRepo,
        ICurrentRegister currentRegister,
        StockCountService countService,
        StockCountPrinter printer,
        IDialogService dialogService,
        ISessionService session,
        ILocalizationService loc,
        ViewingLocation? viewing = null)
    {
        _productRepo = productRepo;
        _locationRepo = locationRepo;
        _currentRegister = currentRegister;
        _countService = countService;
        _printer = printer;
        _dialog = dialogService;
        _session = session;
        _loc = loc;
        _viewing = viewing;

        // The collections are created once and only cleared afterwards, so bindings keep the same
        // instances.
        Lines = [];
        Matches = [];
        Differences = [];

        _searchText = string.Empty;
        _note = string.Empty;
        _statusMessage = string.Empty;
    }

    public ObservableCollection<CountLine> Lines { get; }
    public ObservableCollection<Product> Matches { get; }
    public ObservableCollection<CountReviewRow> Differences { get; }

    /// <summary>Dónde se cuenta.</summary>
    public ChoiceOption? Place { get; private set; }

    public bool CanCount => _session.Can("inventory.count");

    /// <summary>
    /// The place picker is only worth showing with two or more active places, and PickPlace returns
    /// early below that.
    /// </summary>
    public bool HasSeveralPlaces => _places.Count > 1;

    public bool HasLines => Lines.Count > 0;

    public string PlaceName => Place?.Label ?? string.Empty;

    /// <summary>
    /// Sums every line's count: lines of 3 and 2.5 give 5.5. It is computed, so NotifyCart raises
    /// its change.
    /// </summary>
    public decimal UnitCount => Lines.Sum(l => l.Counted);

    /// <summary>
    /// The singular key is used only when there is exactly one line. The format gets the line count
    /// first and the formatted unit total second.
    /// </summary>
    public string SummaryText =>
        string.Format(CultureInfo.CurrentCulture,
            _loc.Get(Lines.Count == 1 ? "Str_Count_SummaryOne" : "Str_Count_Summary"),
            Lines.Count,
            CatalogTextFormat.Quantity(UnitCount, CultureInfo.CurrentCulture));

    public string OfflineNote => _loc.Get("Str_Count_OfflineNote");

    #region Listado

    /// <summary>Busca por código (<c>UPC/EAN/SKU</c>) y por nombre. El listado sale a dos caracteres.</summary>
    [ObservableProperty]
    private string _searchText;

    /// <summary>
    /// Hook generated for SearchText. The lookup is started and not awaited, and LoadMatchesAsync
    /// drops results that arrive after the text has moved on.
    /// </summary>
    partial void OnSearchTextChanged(string value)
    {
        if (_initialized)
            _ = LoadMatchesAsync(value);
    }

    [ObservableProperty]
    private string _note;

    #endregion

    #region Revisión

    [ObservableProperty]
    private string _statusMessage;

    [ObservableProperty]
    private bool _statusIsError;

    /// <summary>
    /// Changes to busy state re-evaluate whether Review and Apply can run.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ReviewCommand))]
    [NotifyCanExecuteChangedFor(nameof(ApplyCommand))]
    private bool _isBusy;

    /// <summary>
    /// Switches between counting and reviewing. IsCounting is its inverse and is notified with it.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ReviewCommand))]
    [NotifyCanExecuteChangedFor(nameof(ApplyCommand))]
    [NotifyPropertyChangedFor(nameof(IsCounting))]
    private bool _isReviewing;

    public bool IsCounting => !IsReviewing;

    /// <summary>
    /// These three are computed from Differences, and NotifyReview raises their changes.
    /// </summary>
    public bool HasDifferences => Differences.Any(r => r.Differs);

    /// <summary>Producto con lote o vencimiento: no se ajusta olvidando los lotes.</summary>
    public bool HasBlocked => Differences.Any(r => r.Blocked);

    public int DifferenceCount => Differences.Count(r => r.Differs);

    #endregion

    /// <summary>
    /// Keeps the current Place if it is still an active location. Otherwise it tries, in order: the
    /// viewing location, the register's location (or the organization default when there is no
    /// register or its LocationId is empty), the first Store-kind place, and then any place. With
    /// no active places, Place stays null and Review cannot run.
    /// </summary>
    public async Task InitializeAsync()
    {
        var orgId = _session.OrganizationId;

        var all = await _locationRepo.GetAllAsync(orgId);
        _places = all.Where(l => l.Active).ToList();

        if (Place is null || _places.All(l => l.Id != Place.Id))
        {
            var register = await _currentRegister.GetAsync(orgId);
            // An empty Guid on the register counts as having no location.
            var registerLocation = register is not null && register.LocationId != Guid.Empty
                ? register.LocationId
                : DefaultLocation.IdFor(orgId);
            var chosen = Find(_viewing?.LocationId)
                ?? Find(registerLocation)
                ?? _places.FirstOrDefault(l => l.Kind == LocationKind.Store)
                ?? _places.FirstOrDefault();

            Place = chosen is null ? null : new ChoiceOption(chosen.Id, chosen.Name);
        }

        NotifyPlace();
        _initialized = true;
    }

    /// <summary>
    /// Returns null for a null id or for an id not among the active places, so the ?? chain in
    /// InitializeAsync falls through to the next candidate.
    /// </summary>
    private Location? Find(Guid? id)
    {
        if (id is not { } wanted)
            return null;

        return _places.FirstOrDefault(l => l.Id == wanted);
    }

    /// <summary>
    /// Place is replaced rather than set through a generated property, so every dependent property
    /// is raised by hand here, and NotifyCart refreshes the Review command.
    /// </summary>
    private void NotifyPlace()
    {
        OnPropertyChanged(nameof(Place));
        OnPropertyChanged(nameof(PlaceName));
        OnPropertyChanged(nameof(HasSeveralPlaces));

        NotifyCart();
    }

    [RelayCommand]
    private async Task PickPlace()
    {
        // No change is allowed while reviewing, since Differences belong to the current place.
        if (_places.Count < 2 || IsReviewing)
            return;

        var options = _places
            .Select(l => new ChoiceOption(l.Id, l.Name))
            .ToList();

        var vm = new ChoiceDialogViewModel(_loc.Get("Str_Count_PickPlace"), options, Place?.Id);
        if (!await _dialog.ShowCustomDrawerAsync(_loc.Get("Str_Count_Place"), vm)
            || vm.Result is not { } id || id == Place?.Id)
            return;

        // Existing lines were counted at the old place, so they are dropped only after the user
        // confirms.
        if (HasLines && !await _dialog.ConfirmAsync(
                _loc.Get("Str_Count_Title"), _loc.Get("Str_Count_ChangePlaceAsk"),
                _loc.Get("Str_Count_ChangePlace")))
            return;

        Lines.Clear();
        // The id came from these same options, so First always finds it.
        Place = options.First(o => o.Id == id);
        Say(null);
        NotifyPlace();
    }

    #region Listado

    /// <summary>
    /// Fewer than two trimmed characters just clears the matches. Otherwise up to eight
    /// stock-tracked products are shown.
    /// </summary>
    private async Task LoadMatchesAsync(string query)
    {
        var text = query.Trim();
        if (text.Length < 2)
        {
            Matches.Clear();
            return;
        }

        // Filtering happens after the repository search, so fewer than eight may be shown even
        // when the search found more.
        var found = (await _productRepo.SearchAsync(_session.OrganizationId, text))
            .Where(p => p.TracksStock)
            .Take(8)
            .ToList();

        // Drops stale results. For example, typing "pa" then "pan" sends two searches. If the "pa"
        // result returns last, "pa" differs from "pan" and it is ignored.
        if (!string.Equals(text, SearchText.Trim(), StringComparison.Ordinal))
            return;

        Matches.Clear();
        foreach (var product in found)
            Matches.Add(product);
    }

    [RelayCommand]
    private async Task SubmitSearch()
    {
        // Enter in the search box is treated as a code, not a pick from the list.
        var term = SearchText.Trim();
        if (term.Length == 0)
            return;

        await AddByCodeAsync(term);
    }

    [RelayCommand]
    private async Task Scan()
    {
        var scanned = await _dialog.ShowBarcodeScanDialogAsync();
        if (!string.IsNullOrWhiteSpace(scanned))
            await AddByCodeAsync(scanned.Trim());
    }

    /// <summary>
    /// Tries an exact barcode first. If that fails, it accepts a text search only when exactly one
    /// stock-tracked product matches, and Take(2) is enough to tell one match from many.
    /// </summary>
    private async Task AddByCodeAsync(string code)
    {
        if (IsReviewing)
            return;

        var product = await _productRepo.GetByBarcodeAsync(_session.OrganizationId, code);

        if (product is null)
        {
            var found = (await _productRepo.SearchAsync(_session.OrganizationId, code))
                .Where(p => p.TracksStock)
                .Take(2)
                .ToList();

            if (found.Count == 1)
                product = found[0];
        }

        // A barcode hit on a product that does not track stock is also rejected.
        if (product is null || !product.TracksStock)
        {
            Say("Str_Count_CodeNotFound", code);

            return;
        }

        AddOne(product);
        // Clearing the text also fires OnSearchTextChanged, which clears Matches too.
        SearchText = string.Empty;
        Matches.Clear();
    }

    [RelayCommand]
    private void Add(Product? product)
    {
        if (product is null || IsReviewing)
            return;

        AddOne(product);
        SearchText = string.Empty;
        Matches.Clear();
    }

    /// <summary>
    /// Scanning the same product again raises its count instead of adding a second line. A new
    /// product goes to the top with a count of 1.
    /// </summary>
    private void AddOne(Product product)
    {
        Say(null);

        var line = Lines.FirstOrDefault(l => l.Product.Id == product.Id);
        if (line is null)
            Lines.Insert(0, new CountLine(product, 1));
        else
            line.Counted += 1;

        NotifyCart();
    }

    [RelayCommand]
    private void Increase(CountLine? line)
    {
        if (line is null)
            return;

        line.Counted += 1;
        NotifyCart();
    }

    [RelayCommand]
    private void Decrease(CountLine? line)
    {
        if (line is null)
            return;

        // Stops at zero and keeps the line. A zero count is valid; Remove is what drops a line.
        line.Counted = Math.Max(0, line.Counted - 1);
        NotifyCart();
    }

    /// <summary>Indica que hay quince — no teclear quince veces.</summary>
    [RelayCommand]
    private async Task AskQuantity(CountLine? line)
    {
        if (line is null)
            return;

        SimpleNameResult? result = await _dialog.ShowSimpleNameDialogAsync(
            string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_Count_QuantityPrompt"), line.Name),
            _loc.Get("Str_Count_Counted"),
            line.CountedText);
        if (result is null)
            return;

        // Rejects text that doesn't parse and negative values. Zero skips the unit-of-measure
        // rules, and positive values must pass them for the product's unit.
        if (!DecimalInput.TryParse(result.Name, out var quantity)
            || quantity < 0
            || (quantity > 0 && QuantityRules.Check(quantity, line.Product.UnitOfMeasure) != QuantityCheck.Ok))
        {
            Say("Str_Transfer_QuantityInvalid");

            return;
        }

        Say(null);
        line.Counted = quantity;
        NotifyCart();
    }

    /// <summary>Teclados y Enter de la cantidad desde la línea.</summary>
    [RelayCommand]
    private void SetQuantity(QuantityChange? change)
    {
        // Ignores changes aimed at anything that is not a line in this list.
        if (change?.Target is not CountLine line || !Lines.Contains(line))
            return;

        Say(null);

        var quantity = change.Quantity;
        // Zero and negatives skip the unit rules; negatives are caught by the next test.
        var check = quantity <= 0 ? QuantityCheck.Ok : QuantityRules.Check(quantity, line.Product.UnitOfMeasure);

        if (quantity < 0 || check != QuantityCheck.Ok)
        {
            Say(quantity < 0 ? "Str_Transfer_QuantityInvalid"
                : check == QuantityCheck.NotWhole ? "Str_Common_QuantityMustBeWhole"
                : "Str_Common_QuantityTooPrecise");
            // Counted is left unchanged, and the line is asked to refresh.
            line.Refresh();
            return;
        }

        line.Counted = quantity;
        NotifyCart();
    }

    [RelayCommand]
    private void Remove(CountLine? line)
    {
        if (line is null)
            return;

        Lines.Remove(line);
        NotifyCart();
    }

    [RelayCommand]
    private async Task Discard()
    {
        // Confirmation is only needed when there is something to lose.
        if (HasLines && !await _dialog.ConfirmAsync(
                _loc.Get("Str_Count_Title"), _loc.Get("Str_Count_DiscardAsk"),
                _loc.Get("Str_Count_Discard")))
            return;

        Lines.Clear();
        Differences.Clear();
        IsReviewing = false;
        Say(null);
        NotifyCart();
        NotifyReview();
    }

    /// <summary>
    /// Raises the computed count properties and re-evaluates Review. Apply is refreshed separately,
    /// by NotifyReview.
    /// </summary>
    private void NotifyCart()
    {
        OnPropertyChanged(nameof(HasLines));
        OnPropertyChanged(nameof(UnitCount));
        OnPropertyChanged(nameof(SummaryText));
        ReviewCommand.NotifyCanExecuteChanged();
    }

    #endregion

    #region Revisión

    /// <summary>
    /// Needs permission, at least one line and a place, and nothing running or already under
    /// review.
    /// </summary>
    private bool CanReview() => CanCount && HasLines && Place is not null && !IsBusy && !IsReviewing;

    [RelayCommand(CanExecute = nameof(CanReview))]
    private async Task Review()
    {
        if (Place is null)
            return;

        IsBusy = true;
        try
        {
            // A snapshot of the lines is sent. The service works out the system quantities and the
            // differences.
            var counted = Lines.Select(l => new CountedProduct(l.Product.Id, l.Counted)).ToList();

            var rows = await _countService.PreviewAsync(_session.OrganizationId, Place.Id, counted);
            // Each product appears on one line only, because AddOne merges repeats, so the keys
            // are unique.
            var byId = Lines.ToDictionary(l => l.Product.Id, l => l.Product);

            Differences.Clear();
            // Differing rows come first, then rows are ordered by product name. For example, A
            // (0), B (+2), C (−1) are shown as B, C, A.
            foreach (var row in rows.OrderByDescending(d => d.Difference != 0).ThenBy(d => byId[d.ProductId].Name))
                Differences.Add(new CountReviewRow(
                    byId[row.ProductId], row.SystemQuantity, row.CountedQuantity, row.HasLot));

            // Being in review blocks adding products and changing place until BackToCount or
            // Discard.
            IsReviewing = true;
            Say(null);
            NotifyReview();
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void BackToCount()
    {
        // Lines are kept, so the user can correct counts and review again.
        IsReviewing = false;
        Differences.Clear();
        NotifyReview();
    }

    private void NotifyReview()
    {
        OnPropertyChanged(nameof(HasDifferences));
        OnPropertyChanged(nameof(HasBlocked));
        OnPropertyChanged(nameof(DifferenceCount));
        ApplyCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Applies only when at least one row differs and no row is blocked by lot or expiry tracking.
    /// </summary>
    private bool CanApplyNow() => CanCount && IsReviewing && HasDifferences && !HasBlocked && !IsBusy;

    [RelayCommand(CanExecute = nameof(CanApplyNow))]
    private async Task Apply()
    {
        if (Place is null)
            return;

        IsBusy = true;
        try
        {
            // The lines are sent again, not the reviewed rows, so the service works from the
            // current counts.
            var counted = Lines.Select(l => new CountedProduct(l.Product.Id, l.Counted)).ToList();

            var count = await _countService.ApplyAsync(
                _session.OrganizationId, Place.Id, counted, _session.UserId, Note);

            // State is reset only after the service succeeds. On failure, the review stays open.
            Lines.Clear();
            Differences.Clear();
            IsReviewing = false;
            Note = string.Empty;
            NotifyCart();
            NotifyReview();

            // Counts distinct products in the saved count's lines. With three lines for two
            // products, "Str_Count_Done" is shown with 2.
            var adjusted = count.Lines.Select(l => l.ProductId).Distinct().Count();
            Info(adjusted == 1 ? "Str_Count_DoneOne" : "Str_Count_Done", count.Code,
                adjusted.ToString(CultureInfo.CurrentCulture));

            // Printing is optional and uses the saved count's id.
            if (await _dialog.ConfirmAsync(
                    _loc.Get("Str_Count_Title"), _loc.Get("Str_Count_PrintAsk"),
                    _loc.Get("Str_Common_Print")))
                await _printer.PrintAsync(count.Id);
        }
        catch (InvalidOperationException ex)
        {
            // Only InvalidOperationException is caught and shown. The lines and review stay as
            // they were, so the apply can be retried.
            await _dialog.AlertAsync(
                _loc.Get("Str_Count_Title"),
                string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_Count_Failed"), ex.Message),
                _loc.Get("Str_Common_Understood"));
        }
        finally
        {
            IsBusy = false;
        }
    }

    #endregion

    /// <summary>
    /// A null key clears both the message and the error flag.
    /// </summary>
    private void Say(string? key, params string[] args) => Report(key, error: true, args);

    private void Info(string? key, params string[] args) => Report(key, error: false, args);

    /// <summary>
    /// Arguments are formatted with the current culture, and only when some are given.
    /// </summary>
    private void Report(string? key, bool error, string[] args)
    {
        StatusIsError = key is not null && error;
        StatusMessage = key is null
            ? string.Empty
            : args.Length == 0 ? _loc.Get(key) : string.Format(CultureInfo.CurrentCulture, _loc.Get(key), args);
    }
}
