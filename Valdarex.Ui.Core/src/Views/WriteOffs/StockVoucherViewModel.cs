/*
 * Keeps a cart of stock-holding products counted against one chosen location, and leaves saving,
 * cancelling, printing and the recent list to subclasses through abstract hooks. InitializeAsync
 * must run first: it loads the active locations and picks a starting place. It then runs the
 * subclass hook and fills the recent list, and only after that turns on live search and adds any
 * products a pending flow request carried. Products reach the cart by typed search, by exact
 * barcode with a search fallback, or by a pick from the matches, and every cart change ends in
 * NotifyCart so the summary and the confirm command stay current. Confirm saves through the
 * subclass, clears the cart, reloads the recent list and may offer to print; an
 * InvalidOperationException from saving or cancelling becomes an alert.
 */
using System.Collections.ObjectModel;
using Valdarex.Catalog;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Inventory;
using Valdarex.Inventory.Abstractions;
using Valdarex.Inventory.Entities;
using Valdarex.Inventory.Enums;
using Valdarex.POS.Abstractions;
using Valdarex.Ui.Core.Controls;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Views.Locations;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Valdarex.Ui.Core.Views.WriteOffs;

/// <summary>
/// The shared body of the forms that take goods off the shelves. The screens read the same way,
/// so the search and the cart live here once.
///
/// Each subclass says what it is at the counter and what goes into a voucher.
/// </summary>
public abstract partial class StockVoucherViewModel : ObservableObject
{
    private readonly IProductRepository _products;
    private readonly ILocationRepository _locations;
    private readonly ICurrentRegister _currentRegister;
    private readonly IDialogService _dialogs;
    private readonly ISessionService _session;
    private readonly ILocalizationService _loc;
    private readonly ViewingLocation _viewing;
    /// <summary>
    /// Source of pending requests addressed to a tab; Finish is called after a discard and after a
    /// successful save.
    /// </summary>
    private readonly IInventoryFlow? _flow;

    /// <summary>
    /// Holds active locations only, as loaded by InitializeAsync; it is empty until then, so
    /// HasSeveralPlaces is false and PickPlace does nothing before the first load.
    /// </summary>
    private List<Location> _places = [];
    /// <summary>
    /// Set at the end of InitializeAsync; until then typing into SearchText runs no search. It
    /// stays true on later calls.
    /// </summary>
    private bool _initialized;

    protected StockVoucherViewModel(
        IProductRepository productRepo,
        ILocationRepository locationRepo,
        ICurrentRegister currentRegister,
        IDialogService dialogService,
        ISessionService session,
        ILocalizationService loc,
        ViewingLocation viewing,
        IInventoryFlow flow)
    {
        _products = productRepo;
        _locations = locationRepo;
        _currentRegister = currentRegister;
        _dialogs = dialogService;
        _session = session;
        _loc = loc;
        _viewing = viewing;
        _flow = flow;
    }

    protected ISessionService Session => _session;
    protected ILocalizationService Loc => _loc;
    protected IDialogService Dialogs => _dialogs;
    protected IProductRepository Products => _products;
    protected ILocationRepository Locations => _locations;

    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private string _note = string.Empty;
    [ObservableProperty] private string _statusMessage = string.Empty;
    /// <summary>
    /// Both flags are set by Report, except after a successful Confirm, which takes the warning
    /// flag from the saved voucher.
    /// </summary>
    [ObservableProperty] private bool _statusIsError;
    [ObservableProperty] private bool _statusIsWarning;
    [ObservableProperty] private bool _isBusy;

    /// <summary>
    /// The cart holds at most one line per product id, newest first, because AddOneAsync raises an
    /// existing line's quantity instead of adding another.
    /// </summary>
    public ObservableCollection<WriteOffLineItem> Lines { get; } = [];
    public ObservableCollection<Product> Matches { get; } = [];
    public ObservableCollection<WriteOffRow> Recent { get; } = [];

    /// <summary>Where the goods come from — the place the cart is counted against.</summary>
    public ChoiceOption? Place { get; private set; }

    /// <summary>Whether anything can be done here right now.</summary>
    public abstract bool CanUse { get; }

    /// <summary>The tab a pending flow request is addressed to.</summary>
    protected abstract string FlowTab { get; }

    public abstract string Title { get; }
    public abstract string EmptyText { get; }
    public abstract string ConfirmLabel { get; }
    public abstract string RecentTitle { get; }
    public abstract string RecentEmptyText { get; }

    protected abstract string PickPlaceText { get; }
    protected abstract string DiscardAskText { get; }
    protected abstract string CancelAskKey { get; }
    protected abstract string CancelledKey { get; }
    protected virtual string? PrintAskText => null;

    /// <summary>Whether the screen shows a reason field.</summary>
    public virtual bool ShowsReason => false;

    /// <summary>Whether the screen shows dates.</summary>
    public virtual bool ShowsDates => false;

    /// <summary>The count behind the "N items · X units" line.</summary>
    public decimal UnitCount => Lines.Sum(l => l.Quantity);

    /// <summary>
    /// Picks the singular key when exactly one line is in the cart; for example, three lines
    /// holding 2, 1.5 and 4 units format with a count of 3 and a quantity of 7.5 in the current
    /// culture.
    /// </summary>
    public string SummaryText => string.Format(
        System.Globalization.CultureInfo.CurrentCulture,
        _loc.Get(Lines.Count == 1 ? "Str_WriteOff_SummaryOne" : "Str_WriteOff_Summary"),
        Lines.Count,
        Formatting.CatalogTextFormat.Quantity(UnitCount, System.Globalization.CultureInfo.CurrentCulture));

    /// <summary>A hook for a subclass's own loading, run before the recent vouchers are read.</summary>
    protected virtual Task OnInitializingAsync() => Task.CompletedTask;

    /// <summary>
    /// May run more than once: the current place is kept while it is still an active location,
    /// otherwise a new one is chosen.
    /// </summary>
    public async Task InitializeAsync()
    {
        var org = _session.OrganizationId;
        // Inactive locations are dropped here, so they can never become the place or appear in the
        // picker.
        _places = (await _locations.GetAllAsync(org)).Where(l => l.Active).ToList();

        if (Place == null || _places.All(l => l.Id != Place.Id))
        {
            var register = await _currentRegister.GetAsync(org);
            // A register with no location, or with an empty id, falls back to the organization's
            // default location.
            var here = register?.LocationId is { } id && id != Guid.Empty
                ? id
                : DefaultLocation.IdFor(org);

            // The order of preference is the location being viewed, then the register's or default
            // one, then the first shop, then any active location; with none active, Place stays
            // null and Confirm cannot run.
            var chosen = Find(_viewing?.LocationId) ?? Find(here)
                         ?? _places.FirstOrDefault(l => l.Kind == LocationKind.Store)
                         ?? _places.FirstOrDefault();
            Place = chosen == null ? null : new ChoiceOption(chosen.Id, chosen.Name);
        }

        await OnInitializingAsync();
        await ReloadRecentAsync();

        // These are raised after the subclass hook and the recent list, so bindings see the new
        // place and picker state together.
        OnPropertyChanged(nameof(Place));
        OnPropertyChanged(nameof(PlaceName));
        OnPropertyChanged(nameof(HasSeveralPlaces));
        NotifyCart();
        // Live search starts only now, so text set during loading does not start a query.
        _initialized = true;

        // A shortcut may have opened this tab with its products in hand. They go into the cart
        // once the load is done.
        var pending = _flow?.TakePending(FlowTab);
        // Each id is looked up in turn; ids that are not found or do not hold stock are skipped
        // without a message, and a repeated id raises that line's quantity.
        if (pending?.ProductIds is { } productIds)
            foreach (var id in productIds)
            {
                var found = await _products.GetByIdAsync(id);
                if (found is { HoldsStock: true })
                    await AddOneAsync(found);
            }
    }

    /// <summary>Several stores, or one list with a single store in it — the answer that decides whether the pick button is there.</summary>
    public bool HasSeveralPlaces => _places.Count > 1;

    public bool HasLines => Lines.Count > 0;
    public bool HasRecent => Recent.Count > 0;

    /// <summary>The place's name on its own.</summary>
    public string PlaceName => Place?.Label ?? string.Empty;

    /// <summary>
    /// A null id and an id outside the active list both give null, so the next fallback in the
    /// chain takes over.
    /// </summary>
    private Location? Find(Guid? id) => id is { } wanted ? _places.FirstOrDefault(l => l.Id == wanted) : null;

    /// <summary>
    /// Refills the same collection instead of replacing it, so bound views keep their instance.
    /// </summary>
    protected async Task ReloadRecentAsync()
    {
        var rows = await LoadRecentAsync();
        Recent.Clear();
        foreach (var row in rows) Recent.Add(row);
        OnPropertyChanged(nameof(HasRecent));
    }

    protected abstract Task<IReadOnlyList<WriteOffRow>> LoadRecentAsync();

    [RelayCommand]
    private async Task PickPlace()
    {
        // Matches HasSeveralPlaces: with one location there is nothing to choose.
        if (_places.Count < 2) return;

        var options = _places.Select(l => new ChoiceOption(l.Id, l.Name)).ToList();
        var vm = new ChoiceDialogViewModel(PickPlaceText, options, Place?.Id);
        if (!await _dialogs.ShowCustomDrawerAsync(_loc.Get("Str_WriteOff_Place"), vm, DrawerWidth.Standard))
            return;
        // A dismissed drawer, no selection or the same place again leaves Place as it was.
        if (vm.Result is not { } id || id == Place?.Id)
            return;

        // The cart is kept when the place changes; only the place it is counted against moves.
        Place = options.First(o => o.Id == id);
        OnPropertyChanged(nameof(Place));
        OnPropertyChanged(nameof(PlaceName));
    }

    // ---------------- search & the cart ----------------

    private async Task LoadMatchesAsync(string query)
    {
        var text = query.Trim();
        // A query shorter than two characters after trimming clears the list without searching.
        if (text.Length < 2)
        {
            Matches.Clear();
            return;
        }

        // Only stock-holding products are shown, at most eight.
        var found = (await _products.SearchAsync(_session.OrganizationId, text)).Where(p => p.HoldsStock).Take(8).ToList();

        // the search came back while another was still being typed — its results are stale
        if (!string.Equals(text, SearchText.Trim(), StringComparison.Ordinal)) return;

        Matches.Clear();
        foreach (var p in found) Matches.Add(p);
    }

    [RelayCommand]
    private async Task SubmitSearch()
    {
        var text = SearchText.Trim();
        // Enter in the search box treats the text as a code rather than picking from the matches.
        if (text.Length > 0) await AddByCodeAsync(text);
    }

    [RelayCommand]
    private async Task Scan()
    {
        var code = await _dialogs.ShowBarcodeScanDialogAsync();
        if (!string.IsNullOrWhiteSpace(code)) await AddByCodeAsync(code.Trim());
    }

    /// <summary>Exact — a barcode that matches nothing says so instead of filling the cart with something else.</summary>
    private async Task AddByCodeAsync(string code)
    {
        var product = await _products.GetByBarcodeAsync(_session.OrganizationId, code);
        if (product == null)
        {
            // a SKU or a name is not a barcode, but it is worth one more look before the
            // screen says nothing came up
            var matches = (await _products.SearchAsync(_session.OrganizationId, code))
                .Where(p => p.HoldsStock).Take(2).ToList();
            // Exactly one stock-holding result is accepted; two mean the text is ambiguous, which
            // is why taking two is enough to tell.
            if (matches.Count == 1) product = matches[0];
        }

        // A barcode hit that does not hold stock is refused here too, with the code echoed in the
        // message.
        if (product == null || !product.HoldsStock)
        {
            Say("Str_WriteOff_CodeNotFound", code);
            return;
        }

        await AddOneAsync(product);
        // Clearing the text readies the box for the next scan; the matches are emptied directly as
        // well.
        SearchText = string.Empty;
        Matches.Clear();
    }

    [RelayCommand]
    private async Task Add(Product product)
    {
        if (product == null) return;
        await AddOneAsync(product);
        SearchText = string.Empty;
        Matches.Clear();
    }

    private async Task AddOneAsync(Product product)
    {
        // Any earlier error is cleared first, so a not-found message does not outlive a successful
        // add.
        Say(null);

        var line = Lines.FirstOrDefault(l => l.Product.Id == product.Id);
        if (line == null)
        {
            // The subclass hook runs before the line is inserted, so during the hook the cart does
            // not yet contain it.
            line = NewLine(product);
            await OnLineAddedAsync(line);
            // Inserting at index 0 keeps the newest product on top.
            Lines.Insert(0, line);
        }
        else
            line.Quantity += 1m;

        NotifyCart();
    }

    /// <summary>The line a product starts with — one unit of it.</summary>
    protected virtual WriteOffLineItem NewLine(Product product) => new(product, 1m);

    /// <summary>For whatever a subclass has to check when a line is added.</summary>
    protected virtual Task OnLineAddedAsync(WriteOffLineItem line) => Task.CompletedTask;

    /// <summary>The last word before saving — `null` when everything is in order.</summary>
    protected virtual (string Key, string[] Args)? CheckBeforeSaving() => null;

    [RelayCommand]
    private void Increase(WriteOffLineItem? line)
    {
        if (line == null) return;
        // Adds one whole unit without the QuantityRules check that SetQuantity applies.
        line.Quantity += 1m;
        NotifyCart();
    }

    [RelayCommand]
    private void Decrease(WriteOffLineItem? line)
    {
        if (line == null) return;
        // At one unit or less a decrease removes the line, so a line of 0.5 drops out instead of
        // going to -0.5.
        if (line.Quantity > 1m) line.Quantity -= 1m;
        else Lines.Remove(line);
        NotifyCart();
    }

    [RelayCommand]
    private void SetQuantity(QuantityChange? change)
    {
        // Ignores changes aimed at anything other than a line still in the cart, such as a late
        // edit to a line already removed.
        if (change?.Target is not WriteOffLineItem line || !Lines.Contains(line)) return;

        Say(null);
        var value = change.Quantity;
        // Zero or a negative value removes the line, the same end Decrease reaches at its bottom.
        if (value <= 0m)
        {
            Lines.Remove(line);
            NotifyCart();
            return;
        }

        // a whole-unit product cannot hold 2.5 of anything
        var check = QuantityRules.Check(value, line.Product.UnitOfMeasure);
        if (check != QuantityCheck.Ok)
        {
            Say(check == QuantityCheck.MustBeWhole ? "Str_Common_QuantityMustBeWhole" : "Str_Common_QuantityTooPrecise");
            // The quantity keeps its previous value and the line is refreshed, so a refused 2.5 on
            // a whole-unit product leaves the old number in place.
            line.Refresh();
            return;
        }

        line.Quantity = value;
        NotifyCart();
    }

    [RelayCommand]
    private void Remove(WriteOffLineItem? line)
    {
        if (line == null) return;
        Lines.Remove(line);
        NotifyCart();
    }

    [RelayCommand]
    private async Task Discard()
    {
        // An empty cart is discarded without asking; the flow is finished either way once the cart
        // is reset.
        if (HasLines && !await _dialogs.ConfirmAsync(Title, DiscardAskText, _loc.Get("Str_WriteOff_Discard")))
            return;

        Reset();
        _flow?.Finish();
    }

    private void Reset()
    {
        // Lines and note are cleared first, then the subclass's own state, so the cleared status
        // and the cart notifications reflect the empty result.
        Lines.Clear();
        Note = string.Empty;
        OnReset();
        Say(null);
        NotifyCart();
    }

    /// <summary>For what a subclass keeps along with the cart, to be cleared with it.</summary>
    protected virtual void OnReset()
    {
    }

    /// <summary>
    /// Every cart change must end here, because UnitCount and SummaryText are computed and the
    /// confirm command only checks again when told.
    /// </summary>
    protected void NotifyCart()
    {
        OnPropertyChanged(nameof(HasLines));
        OnPropertyChanged(nameof(UnitCount));
        OnPropertyChanged(nameof(SummaryText));
        ConfirmCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// What a subclass adds to the check before the voucher may be confirmed — the cart alone
    /// is not always enough.
    /// </summary>
    protected virtual bool CanConfirmMore => true;

    /// <summary>
    /// Place is null only when no active location exists; IsBusy blocks a second confirm while one
    /// is saving.
    /// </summary>
    private bool CanConfirm() => CanUse && HasLines && Place != null && CanConfirmMore && !IsBusy;

    [RelayCommand(CanExecute = nameof(CanConfirm))]
    private async Task Confirm()
    {
        if (Place == null) return;

        // The subclass's check runs before IsBusy is set, so a refusal leaves the command usable
        // and shows its message as an error.
        if (CheckBeforeSaving() is { } problem)
        {
            Say(problem.Key, problem.Args);
            return;
        }

        IsBusy = true;
        try
        {
            var saved = await SaveAsync(Place.Id);
            // Reset clears the status, so the saved message is written after it and after the
            // recent list reloads.
            Reset();
            await ReloadRecentAsync();

            StatusIsError = false;
            StatusIsWarning = saved.IsWarning;
            StatusMessage = saved.Message;

            // The print offer appears only for subclasses that supply a question; the flow is
            // finished whether or not the user prints.
            if (PrintAskText is { } ask && await _dialogs.ConfirmAsync(Title, ask, _loc.Get("Str_Common_Print")))
                await PrintCoreAsync(saved.Id);

            _flow?.Finish();
        }
        catch (InvalidOperationException ex)
        {
            // Only InvalidOperationException becomes an alert; when SaveAsync throws, Reset has
            // not run and the cart stays as it was.
            await Fail(ex);
        }
        finally
        {
            // Cleared in finally, so after a failure OnIsBusyChanged re-checks the confirm
            // command.
            IsBusy = false;
        }
    }

    protected abstract Task<VoucherSaved> SaveAsync(Guid placeId);

    // ---------------- vouchers ----------------

    [RelayCommand]
    private async Task CancelVoucher(WriteOffRow? row)
    {
        // Null rows, already-cancelled rows and a screen that cannot be used are turned away
        // before any prompt.
        if (row == null || !CanUse || row.IsCancelled) return;

        if (!await _dialogs.ConfirmAsync(Title, string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                _loc.Get(CancelAskKey), row.Code), _loc.Get("Str_WriteOff_CancelDo"), destructive: true))
            return;

        try
        {
            await CancelCoreAsync(row.Id);
            await ReloadRecentAsync();
            // The success message puts the voucher code into the subclass's CancelledKey text.
            Info(CancelledKey, row.Code);
        }
        catch (InvalidOperationException ex)
        {
            await Fail(ex);
        }
    }

    protected abstract Task CancelCoreAsync(Guid id);

    [RelayCommand]
    private async Task PrintVoucher(WriteOffRow? row)
    {
        // Unlike cancelling, printing does not check CanUse or whether the row is cancelled.
        if (row != null) await PrintCoreAsync(row.Id);
    }

    protected abstract Task PrintCoreAsync(Guid id);

    // ---------------- messages ----------------

    private Task Fail(InvalidOperationException ex) => _dialogs.AlertAsync(
        Title,
        string.Format(System.Globalization.CultureInfo.CurrentCulture, _loc.Get("Str_WriteOff_Failed"), ex.Message),
        _loc.Get("Str_Common_Understood"));

    /// <summary>
    /// Say reports as an error, and Say(null) clears the message; Info reports the same way without
    /// the error flag.
    /// </summary>
    protected void Say(string? key, params string[] args) => Report(key, error: true, args);
    protected void Info(string key, params string[] args) => Report(key, error: false, args);

    private void Report(string? key, bool error, string[] args)
    {
        // A null key resets both flags and empties the message; only Confirm ever sets the warning
        // flag.
        StatusIsError = key != null && error;
        StatusIsWarning = false;
        StatusMessage = key == null
            ? string.Empty
            : args.Length == 0
                ? _loc.Get(key)
                : string.Format(System.Globalization.CultureInfo.CurrentCulture, _loc.Get(key), args);
    }

    partial void OnSearchTextChanged(string value)
    {
        // The search runs without being awaited on every change, and LoadMatchesAsync drops
        // results that no longer match the box.
        if (_initialized) _ = LoadMatchesAsync(value);
    }

    /// <summary>
    /// Keeps the confirm button in step with CanConfirm while a save is running.
    /// </summary>
    partial void OnIsBusyChanged(bool value) => ConfirmCommand.NotifyCanExecuteChanged();
}
