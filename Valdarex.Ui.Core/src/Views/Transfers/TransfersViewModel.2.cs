using System.Collections.ObjectModel;
using System.Globalization;
using Valdarex.POS.Abstractions;
using Valdarex.Ui.Core.Controls;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Localization;
using Valdarex.Catalog;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Inventory;
using Valdarex.Inventory.Abstractions;
using Valdarex.Inventory.Entities;
using Valdarex.Inventory.Enums;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Views.Common;
using Valdarex.Ui.Core.Views.Locations;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Valdarex.Ui.Core.Views.Transfers;

/// <summary>
/// Moves sellable stock from one place to another — floor to storage, store to store. Search or
/// scan what's to move, set how much, then move it; the source place starts as the viewed
/// location and is changeable from the strip above.
/// </summary>
public partial class TransfersViewModel : ObservableObject
{
    // Serialises the loads: a search keystroke landing mid-load can't clear the tiles under it,
    // and the two-location numbers come from one consistent snapshot.
    private readonly SemaphoreSlim _gate = new(1, 1);
    private List<Location> _places = [];
    private bool _initialized;

    private readonly IProductRepository _products;
    private readonly ILocationRepository _locations;
    private readonly ILotMovementRepository _movements;
    private readonly ICurrentRegister _currentRegister;
    private readonly TransferService _transfers;
    private readonly TransferPrinter _printer;
    private readonly ITransferLauncher _launcher;
    private readonly IProductImageRepository _images;
    private readonly IProductImageCache _imageCache;
    private readonly IDialogService _dialog;
    private readonly ISessionService _session;
    private readonly ILocalizationService _loc;
    private readonly ViewingLocation? _viewing;

    public TransfersViewModel(
        IProductRepository productRepo,
        ILocationRepository locationRepo,
        ILotMovementRepository movementRepo,
        ICurrentRegister currentRegister,
        TransferService transferService,
        TransferPrinter printer,
        ITransferLauncher launcher,
        IProductImageRepository productImageRepo,
        IProductImageCache imageCache,
        IDialogService dialogService,
        ISessionService session,
        ILocalizationService loc,
        ViewingLocation? viewing = null)
    {
        _products = productRepo;
        _locations = locationRepo;
        _movements = movementRepo;
        _currentRegister = currentRegister;
        _transfers = transferService;
        _printer = printer;
        _launcher = launcher;
        _images = productImageRepo;
        _imageCache = imageCache;
        _dialog = dialogService;
        _session = session;
        _loc = loc;
        _viewing = viewing;
    }

    public ObservableCollection<TransferTileRow> Products { get; } = new();

    public ObservableCollection<TransferCartLine> Lines { get; } = new();

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    private bool _statusIsError;

    [ObservableProperty]
    private bool _isBusy;

    partial void OnIsBusyChanged(bool value) => MoveNowCommand.NotifyCanExecuteChanged();

    public ChoiceOption? From { get; private set; }

    public ChoiceOption? To { get; private set; }

    // ── availability ────────────────────────────────────────────────────────────

    public bool CanTransfer => _session.Can("inventory.transfer");

    public bool HasLines => Lines.Count > 0;

    public string FromName => From?.Label ?? string.Empty;

    public string ToName => To?.Label ?? string.Empty;

    // Nothing pickable until both places exist — without them the tiles have nothing to show,
    // and there's no shape of transfer without a destination.
    public bool IsReady => From is not null && To is not null;

    public decimal UnitCount => Lines.Sum(l => l.Quantity);

    public string SummaryText => string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_Transfers_Summary"),
        Lines.Count, CatalogTextFormat.Quantity(UnitCount, CultureInfo.CurrentCulture));

    // ── loading ─────────────────────────────────────────────────────────────────

    // Called from the view's Loaded.
    public async Task InitializeAsync()
    {
        var orgId = _session.OrganizationId;

        var all = await _locations.GetAllAsync(orgId);
        _places = all.Where(l => l.Active).ToList();

        // The handoff from the trigger, then two sensible defaults: you're usually standing in
        // the store, and stock travels to the backroom.
        var handoff = _launcher.TakePending();

        var current = await _currentRegister.GetAsync(orgId);
        var storeId = (current?.LocationId is { } linked && linked != Guid.Empty)
            ? linked
            : DefaultLocation.IdFor(orgId);

        var to = Pick(handoff?.ToLocationId)
                 ?? Pick(storeId)
                 ?? _places.FirstOrDefault(l => l.Kind == LocationKind.Warehouse)
                 ?? _places.FirstOrDefault();

        // The place the user happened to be looking at when they triggered the move starts as
        // the source, unless it is also the destination.
        var from = Pick(handoff?.FromLocationId, except: to?.Id)
                   ?? Pick(_viewing?.LocationId, except: to?.Id)
                   ?? _places.FirstOrDefault(l => l.Kind == LocationKind.Store && l.Id != to?.Id)
                   ?? _places.FirstOrDefault(l => l.Id != to?.Id);

        From = from is null ? null : new ChoiceOption(from.Id, from.Name);
        To = to is null ? null : new ChoiceOption(to.Id, to.Name);
        NotifyPlaces();
        _initialized = true;

        await LoadTilesAsync();

        // A product sent from its line lands already picked.
        if (handoff?.ProductId is { } productId)
            await AddRequestedAsync(productId);
    }

    // A wanted id, checked against the list of active places — it could name a place that has
    // since been retired.
    private Location? Pick(Guid? id, Guid? except = null)
        => id is { } wanted && wanted != except ? _places.FirstOrDefault(l => l.Id == wanted) : null;

    private void NotifyPlaces()
    {
        OnPropertyChanged(nameof(From));
        OnPropertyChanged(nameof(To));
        OnPropertyChanged(nameof(FromName));
        OnPropertyChanged(nameof(ToName));
        OnPropertyChanged(nameof(IsReady));
        MoveNowCommand.NotifyCanExecuteChanged();
        SuggestCommand.NotifyCanExecuteChanged();
    }

    private async Task AddRequestedAsync(Guid productId)
    {
        var product = await _products.GetByIdAsync(productId);
        if (product is null || From is null)
            return;

        var values = await _movements.SumQuantityByProductsInLocationAsync(_session.OrganizationId, [productId], From.Id);
        AddProduct(product, values.GetValueOrDefault(productId), 1m);
    }

    // ── places ──────────────────────────────────────────────────────────────────

    // The "Desde" / "Hasta" pickers, behind the boxes in the strip.
    [RelayCommand]
    private async Task PickFrom() => await PickPlaceAsync(isOrigin: true);

    [RelayCommand]
    private async Task PickTo() => await PickPlaceAsync(isOrigin: false);

    private async Task PickPlaceAsync(bool isOrigin)
    {
        var current = isOrigin ? From : To;
        var other = isOrigin ? To : From;

        // A place can't move onto itself — the other end is left out of the list.
        List<ChoiceOption> options =
            [.. _places.Where(l => l.Id != other?.Id).Select(l => new ChoiceOption(l.Id, l.Name))];
        if (options.Count == 0)
            return;

        var vm = new ChoiceDialogViewModel(_loc.Get(isOrigin ? "Str_Transfers_PickFrom" : "Str_Transfers_PickTo"),
            options, current?.Id);
        if (await _dialog.ShowCustomDrawerAsync(_loc.Get(isOrigin ? "Str_Transfer_From" : "Str_Transfer_To"), vm)
            && vm.Result is { } id && id != current?.Id)
        {
            var place = options.First(o => o.Id == id);
            if (isOrigin) From = place;
            else To = place;

            await PlacesChangedAsync();
        }
    }

    [RelayCommand]
    private async Task Swap()
    {
        (From, To) = (To, From);
        await PlacesChangedAsync();
    }

    // Either end moved: the cart was counted against the old origin's stock, so it's emptied,
    // and the tiles are re-read against the new pair of places.
    private async Task PlacesChangedAsync()
    {
        Lines.Clear();
        NotifyPlaces();
        NotifyCart();
        Say(null);

        await LoadTilesAsync();
    }

    // ── tiles ───────────────────────────────────────────────────────────────────

    private async Task LoadTilesAsync()
    {
        if (From is null || To is null) { Products.Clear(); return; }

        await _gate.WaitAsync();
        try
        {
            var orgId = _session.OrganizationId;

            var found = (await _products.SearchAsync(orgId, SearchText))
                .Where(p => p.TracksStock)
                .ToList();

            var ids = found.Select(p => p.Id).ToList();

            // Both numbers on the tile — you move toward things, where there's some at one end
            // and none at the other, and that difference is worth seeing before committing.
            var origin = await _movements.SumQuantityByProductsInLocationAsync(orgId, ids, From.Id);
            var destination = await _movements.SumQuantityByProductsInLocationAsync(orgId, ids, To.Id);

            var missing = _imageCache.MissingFrom(ids);
            if (missing.Count > 0)
            {
                _imageCache.Prime(await _images.GetThumbnailsAsync(orgId, missing));
                _imageCache.MarkAbsent(missing);
            }

            Products.Clear();
            foreach (var p in found)
            {
                var fromStock = origin.GetValueOrDefault(p.Id);
                var toStock = destination.GetValueOrDefault(p.Id);

                Products.Add(new TransferTileRow(p, fromStock, toStock,
                    string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_Transfers_StockNote"),
                        CatalogTextFormat.Quantity(fromStock, CultureInfo.CurrentCulture),
                        CatalogTextFormat.Quantity(toStock, CultureInfo.CurrentCulture)),
                    _imageCache.Find(p.Id),
                    selectable: fromStock > 0));
            }
        }
        finally { _gate.Release(); }
    }

    partial void OnSearchTextChanged(string value)
    {
        if (_initialized)
            _ = LoadTilesAsync();
    }

    [RelayCommand]
    private async Task SubmitSearch()
    {
        var term = SearchText.Trim();

        // A barcode scanner types into this box and ends with Enter — when the value resolves to
        // a product it's added and cleared, ready for the next scan.
        if (term.Length > 0)
            await AddByCodeAsync(term);
    }

    [RelayCommand]
    private async Task Scan()
    {
        var code = await _dialog.ShowBarcodeScanDialogAsync();

        if (!string.IsNullOrWhiteSpace(code))
            await AddByCodeAsync(code.Trim());
    }

    private async Task AddByCodeAsync(string code)
    {
        if (From is null)
            return;

        var product = await _products.GetByBarcodeAsync(_session.OrganizationId, code);
        if (product is null || !product.TracksStock)
        {
            Say("Str_Transfers_CodeNotFound", code);
            return;
        }

        var values = await _movements.SumQuantityByProductsInLocationAsync(_session.OrganizationId, [product.Id], From.Id);
        AddProduct(product, values.GetValueOrDefault(product.Id), 1m);
        SearchText = string.Empty;
    }

    [RelayCommand]
    private void Add(TransferTileRow? row)
    {
        if (row is null) return;
        // One tap, one unit — the same shape as adding a product to a sale.
        AddProduct(row.Product, row.OriginStock, 1m);
    }

    private void AddProduct(Product product, decimal originStock, decimal step)
    {
        Say(null);

        var stock = originStock;

        if (stock <= 0)
        {
            Say("Str_Transfers_NoStockHere", product.Name);
            return;
        }

        var existing = Lines.FirstOrDefault(l => l.Product.Id == product.Id);
        if (existing is null)
        {
            var line = new TransferCartLine(product, stock, 0m);
            // The step stays inside what's on the shelf — adding one of something that has none
            // isn't adding at all.
            var first = Math.Min(step, line.Limit);
            if (first <= 0)
            {
                Say("Str_Transfers_NoStockHere", product.Name);
                return;
            }
            line.Quantity = first;
            Lines.Add(line);
        }
        else if (existing.Quantity + step > existing.Limit)
            Say("Str_Transfers_Max", existing.MaxText, product.Name);
        else
            existing.Quantity += step;

        NotifyCart();
    }

    // ── cart ────────────────────────────────────────────────────────────────────

    // Keypad entry: a unit count, tested against the product's unit rule and confined to
    // what's on the shelf — you move out of here what's in here.
    [RelayCommand]
    private async Task AskQuantity(TransferTileRow? row)
    {
        if (row is null) return;

        if (row.OriginStock <= 0)
        {
            Say("Str_Transfers_NoStockHere", row.Product.Name);
            return;
        }

        var existing = Lines.FirstOrDefault(l => l.Product.Id == row.Product.Id);

        var result = await _dialog.ShowSimpleNameDialogAsync(
            string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_Transfers_QuantityPrompt"), row.Product.Name),
            _loc.Get("Str_Transfers_Quantity"), existing?.QuantityText, null, null);
        if (result is null) return;

        if (!DecimalInput.TryParse(result.Name, out var amount)
            || amount <= 0
            || QuantityRules.Check(amount, row.Product.UnitOfMeasure, fractionTyped: false) != QuantityCheck.Ok)
        {
            Say("Str_Transfer_QuantityInvalid");
            return;
        }

        if (amount > row.OriginStock)
        {
            Say("Str_Transfers_Max", CatalogTextFormat.Quantity(row.OriginStock, CultureInfo.CurrentCulture), row.Product.Name);
            return;
        }

        Say(null);

        if (existing is null)
            Lines.Add(new TransferCartLine(row.Product, row.OriginStock, amount));
        else
            existing.Quantity = amount;

        NotifyCart();
    }

    [RelayCommand]
    private void Increase(TransferCartLine? line)
    {
        if (line is null) return;
        Say(null);

        if (line.Quantity + 1 > line.Limit)
        {
            if (line.Quantity < line.Limit)
                line.Quantity = line.Limit;
            else
                Say("Str_Transfers_Max", line.MaxText, line.Name);
        }
        else
            line.Quantity += 1;

        NotifyCart();
    }

    // The row's inline editor: a quantity the product's unit doesn't allow is refused, one past
    // the stock is pinned at it, zero or less takes it out of the transfer.
    [RelayCommand]
    private void SetQuantity(QuantityChange? change)
    {
        if (change?.Target is not TransferCartLine line || !Lines.Contains(line)) return;

        Say(null);

        var requested = change.Quantity;

        if (requested <= 0)
        {
            Lines.Remove(line);
            NotifyCart();
            return;
        }

        var check = QuantityRules.Check(requested, line.Product.UnitOfMeasure, fractionTyped: false);

        if (check != QuantityCheck.Ok)
        {
            Say(check == QuantityCheck.NotWhole ? "Str_Common_QuantityMustBeWhole" : "Str_Common_QuantityTooPrecise");
            line.Refresh();
            return;
        }

        if (requested > line.Limit)
        {
            line.Quantity = line.Limit;
            Say("Str_Transfers_Max", line.MaxText, line.Name);
        }
        else
            line.Quantity = requested;

        NotifyCart();
    }

    [RelayCommand]
    private void Decrease(TransferCartLine? line)
    {
        if (line is null) return;
        Say(null);

        if (line.Quantity - 1 <= 0)
            Lines.Remove(line);
        else
            line.Quantity -= 1;

        NotifyCart();
    }

    [RelayCommand]
    private void All(TransferCartLine? line)
    {
        if (line is null) return;
        Say(null);

        line.Quantity = line.Limit;
        NotifyCart();
    }

    [RelayCommand]
    private void Remove(TransferCartLine? line)
    {
        if (line is null) return;
        Lines.Remove(line);
        NotifyCart();
    }

    [RelayCommand]
    private void Clear()
    {
        Lines.Clear();
        Say(null);
        NotifyCart();
    }

    private void NotifyCart()
    {
        OnPropertyChanged(nameof(HasLines));
        OnPropertyChanged(nameof(UnitCount));
        OnPropertyChanged(nameof(SummaryText));
        MoveNowCommand.NotifyCanExecuteChanged();
    }

    // ── mover completo ──────────────────────────────────────────────────────────

    // Fill the cart from the gap: the destination's last week of sales weighed against what it
    // holds, drawn from what the origin has to spare.
    [RelayCommand(CanExecute = nameof(IsReady))]
    private async Task Suggest()
    {
        if (From is null || To is null)
            return;

        await _gate.WaitAsync();
        try
        {
            var orgId = _session.OrganizationId;

            var products = (await _products.GetAllAsync(orgId))
                .Where(p => p.TracksStock)
                .ToList();
            var ids = products.Select(p => p.Id).ToList();

            var origin = await _movements.SumQuantityByProductsInLocationAsync(orgId, ids, From.Id);

            // A gap on a shelf the user can't fill makes a cart they can't execute — only what
            // stock the origin place actually has to spare is suggested.
            var supplied = products.Where(p => origin.GetValueOrDefault(p.Id) > 0).ToList();
            var supplyIds = supplied.Select(p => p.Id).ToList();

            var destination = await _movements.SumQuantityByProductsInLocationAsync(orgId, supplyIds, To.Id);
            var sold = await _movements.SumSoldByProductsInLocationAsync(orgId, supplyIds, To.Id, DateTime.UtcNow.AddDays(-7));

            var suggestions = ReplenishmentRule.Suggest(supplied.Select(p => new ReplenishmentCandidate(
                p.Id,
                sold.GetValueOrDefault(p.Id),
                destination.GetValueOrDefault(p.Id),
                origin[p.Id],
                QuantityRules.AllowsFraction(p.UnitOfMeasure))));

            Lines.Clear();
            var byId = supplied.ToDictionary(p => p.Id);

            foreach (var suggestion in suggestions.OrderBy(s => byId[s.ProductId].Name))
                Lines.Add(new TransferCartLine(byId[suggestion.ProductId], origin[suggestion.ProductId], suggestion.Quantity));

            NotifyCart();

            if (Lines.Count == 0)
                Say("Str_Transfers_SuggestNone");
            else
                Info("Str_Transfers_SuggestDone", Lines.Count.ToString(CultureInfo.CurrentCulture), To.Label);
        }
        finally { _gate.Release(); }
    }

    // ── mover ───────────────────────────────────────────────────────────────────

    private bool CanMoveNow() => IsReady && HasLines && !IsBusy && CanTransfer;

    [RelayCommand(CanExecute = nameof(CanMoveNow))]
    private async Task MoveNow()
    {
        if (From is null || To is null)
            return;

        IsBusy = true;
        try
        {
            // The load behind the tiles can still be answering when the cashier hits Move —
            // the same gate keeps the service's re-read of the two numbers on quiet ground.
            await _gate.WaitAsync();
            StockTransfer transfer;
            try
            {
                transfer = await _transfers.TransferProductsAsync(
                    _session.OrganizationId,
                    From.Id,
                    To.Id, [.. Lines.Select(l => (l.Product.Id, l.Quantity))],
                    _session.UserId);
            }
            finally
            {
                _gate.Release();
            }

            var summary = SummaryText;

            Lines.Clear();
            NotifyCart();
            await LoadTilesAsync();

            Info("Str_Transfers_Done", transfer.Code, summary);
            if (await _dialog.ConfirmAsync(_loc.Get("Str_Transfer_Title"), _loc.Get("Str_Transfers_PrintAsk"),
                    _loc.Get("Str_Common_Print"), destructive: false))
            {
                await _printer.PrintAsync(transfer.Id);
            }
        }
        catch (InvalidOperationException ex)
        {
            // The service phrased the refusal — shortfall, vanished product, an empty cart the
            // command already guards. Surfaced whole, and the tiles re-read.
            await _dialog.AlertAsync(_loc.Get("Str_Transfer_Title"),
                string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_Transfer_Failed"), ex.Message),
                _loc.Get("Str_Common_Understood"));
            await LoadTilesAsync();
        }
        finally
        {
            IsBusy = false;
        }
    }

    // ── status ──────────────────────────────────────────────────────────────────

    private void Say(string? key, params string[] args) => Report(key, true, args);

    private void Info(string key, params string[] args) => Report(key, false, args);

    private void Report(string? key, bool error, string[] args)
    {
        StatusIsError = key is not null && error;
        StatusMessage = key is null ? string.Empty
            : args.Length == 0 ? _loc.Get(key)
            : string.Format(CultureInfo.CurrentCulture, _loc.Get(key), args);
    }
}
