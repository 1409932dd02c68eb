/*
 * Drives the stock transfer screen: it resolves an origin and a destination from the active
 * locations, fills tiles with stock-holding products and their amounts at both places, and keeps a
 * cart of lines whose quantities stay within what the origin held when each line was read.
 * Products reach the cart from tiles, barcodes, a launcher request or a purchase package, and a
 * suggestion can rebuild the cart from recent sales at the destination. Loading tiles, suggesting
 * and transferring share one semaphore, and any change of origin or destination empties the cart
 * and reloads the tiles. InitializeAsync must run first; until then search edits load nothing.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Threading;
using Valdarex.Catalog;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Inventory;
using Valdarex.Inventory.Abstractions;
using Valdarex.Inventory.Entities;
using Valdarex.POS.Abstractions;
using Valdarex.Purchasing.Abstractions;
using Valdarex.Purchasing.Entities;
using Valdarex.Ui.Core.Controls;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Views.Common;
using Valdarex.Ui.Core.Views.Locations;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Valdarex.Ui.Core.Views.Transfers;

/// <summary>
/// Move stock between two places: pick the origin and the destination, pick the products and the
/// units of each one, and send them. Products come from the tiles, a scanned code or a typed code.
/// </summary>
public partial class TransfersViewModel : ObservableObject
{
    private readonly IProductRepository _productRepo;
    private readonly ILocationRepository _locationRepo;
    private readonly ILotMovementRepository _movementRepo;
    private readonly ICurrentRegister _currentRegister;
    private readonly TransferService _transferService;
    private readonly TransferPrinter _printer;
    private readonly ITransferLauncher _launcher;
    private readonly IProductImageRepository _productImageRepo;
    private readonly IProductImageCache _imageCache;
    private readonly IDialogService _dialogService;
    private readonly ISessionService _session;
    private readonly ILocalizationService _loc;
    /// <summary>
    /// Optional; when given, its LocationId is a fallback origin in InitializeAsync.
    /// </summary>
    private readonly ViewingLocation? _viewing;
    /// <summary>
    /// Optional; when present it may hand this screen a pending step, and it is finished after a
    /// successful move.
    /// </summary>
    private readonly IInventoryFlow? _flow;
    /// <summary>
    /// AddPackageLotsAsync needs both package repositories; if either is null, a package step adds
    /// nothing.
    /// </summary>
    private readonly IPackageRepository? _packageRepo;
    private readonly ILotOriginRepository? _lotOriginRepo;

    // One gate for loading the tiles, the suggestion and the move, so none of them runs over another.
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Only active locations, read once in InitializeAsync; every pick, swap and default choice
    /// draws from this list until InitializeAsync runs again.
    /// </summary>
    private List<Location> _places = [];
    /// <summary>
    /// Stays false until From and To are resolved, so search edits made before then start no tile
    /// load.
    /// </summary>
    private bool _initialized;

    /// <summary>
    /// The products the origin can give, each with the units it holds and a way to add them to the
    /// move without touching the keyboard.
    /// </summary>
    public ObservableCollection<TransferTileRow> Products { get; }

    /// <summary>The move: one line per product being moved, with the units it carries.</summary>
    public ObservableCollection<TransferCartLine> Lines { get; }

    /// <summary>
    /// Each change reloads the tiles through OnSearchTextChanged; Enter submits the text as a
    /// barcode instead.
    /// </summary>
    [ObservableProperty]
    private string _searchText;

    /// <summary>
    /// Set only through Report; StatusIsError is true only for messages sent through Say.
    /// </summary>
    [ObservableProperty]
    private string _statusMessage;

    [ObservableProperty]
    private bool _statusIsError;

    /// <summary>Set while a move is running: a move is one database transaction, so a repeat must wait.</summary>
    [ObservableProperty]
    private bool _isBusy;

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
        ViewingLocation? viewing = null,
        IInventoryFlow? flow = null,
        IPackageRepository? packageRepo = null,
        ILotOriginRepository? lotOriginRepo = null)
    {
        _productRepo = productRepo;
        _locationRepo = locationRepo;
        _movementRepo = movementRepo;
        _currentRegister = currentRegister;
        _transferService = transferService;
        _printer = printer;
        _launcher = launcher;
        _productImageRepo = productImageRepo;
        _imageCache = imageCache;
        _dialogService = dialogService;
        _session = session;
        _loc = loc;
        _viewing = viewing;
        _flow = flow;
        _packageRepo = packageRepo;
        _lotOriginRepo = lotOriginRepo;

        Products = [];
        Lines = [];

        _searchText = string.Empty;
        _statusMessage = string.Empty;
    }

    /// <summary>
    /// From and To have plain setters, so whoever replaces them must raise the change notifications
    /// itself through NotifyPlaces.
    /// </summary>
    public ChoiceOption? From { get; private set; }

    public ChoiceOption? To { get; private set; }

    /// <summary>
    /// Read on every CanMoveNow evaluation, so the move button follows the session's
    /// inventory.transfer permission.
    /// </summary>
    public bool CanTransfer => _session.Can("inventory.transfer");

    public bool HasLines => Lines.Count > 0;

    public string FromName => From?.Label ?? string.Empty;

    public string ToName => To?.Label ?? string.Empty;

    public bool IsReady => From != null && To != null;

    /// <summary>Units moving in all, what the summary below the list reads.</summary>
    public decimal UnitCount => Lines.Sum(l => l.Quantity);

    /// <summary>
    /// Computed on read, with NotifyCart raising its change after every cart edit. Example: two
    /// lines of 3 and 1.5 give a count of 2 and 4.5 units, formatted for the current culture.
    /// </summary>
    public string SummaryText => string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_Transfers_Summary"), Lines.Count, CatalogTextFormat.Quantity(UnitCount, CultureInfo.CurrentCulture));

    partial void OnSearchTextChanged(string value)
    {
        // The load is not awaited; it queues on the gate, so rapid typing runs the loads one after
        // another instead of letting them overlap.
        if (_initialized)
        {
            _ = LoadTilesAsync();
        }
    }

    partial void OnIsBusyChanged(bool value)
    {
        // The move command's CanExecute includes !IsBusy, so it has to be re-evaluated each time
        // the flag flips.
        MoveNowCommand.NotifyCanExecuteChanged();
    }

    public async Task InitializeAsync()
    {
        var orgId = _session.OrganizationId;

        _places = [.. (await _locationRepo.GetAllAsync(orgId)).Where(l => l.Active)];

        var request = _launcher.TakePending();
        var register = await _currentRegister.GetAsync(orgId);
        // A register with no location or an empty Guid falls back to the organization's default
        // location id; Pick still uses that id only if it is among the active places.
        var register_location = register?.LocationId is { } lid && lid != Guid.Empty ? lid : DefaultLocation.IdFor(orgId);

        // The destination is chosen first so every origin candidate can exclude it. Example: with
        // no request and a register at store S, To is S; From is then the viewing location unless
        // that is S, otherwise the first warehouse other than S, otherwise any other place.
        var to = Pick(request?.ToLocationId) ??
            Pick(register_location) ??
            _places.FirstOrDefault(l => l.Kind == global::Valdarex.Inventory.Enums.LocationKind.Store) ??
            _places.FirstOrDefault();

        var from = Pick(request?.FromLocationId, to?.Id) ??
            Pick(_viewing?.LocationId, to?.Id) ??
            _places.FirstOrDefault(l => l.Kind == global::Valdarex.Inventory.Enums.LocationKind.Warehouse && l.Id != to?.Id) ??
            _places.FirstOrDefault(l => l.Id != to?.Id);

        // Either end can stay null when no active place qualifies; with a single active location
        // the origin stays null, and IsReady stays false.
        From = from is null ? null : new ChoiceOption(from.Id, from.Name);
        To = to is null ? null : new ChoiceOption(to.Id, to.Name);

        NotifyPlaces();

        // Set only once both ends are known, so from here on search edits reload the tiles.
        _initialized = true;

        await LoadTilesAsync();

        // A single line brought here from another screen goes straight onto the move.
        if (request?.ProductId is { } productId)
        {
            // The requested product gets one unit, measured against origin stock read fresh rather
            // than the tile figures.
            await AddRequestedAsync(productId);
        }

        // The package is added before the listed products, so a product in both starts at its
        // package amount and then gains one more unit if its limit allows.
        if (_flow?.TakePending("traspasos") is { } step)
        {
            // A purchase's flow brought its lot here: every product of the overflow on the move at
            // once, the origin already filled in.
            if (step.PackageId is { } packageId)
            {
                await AddPackageLotsAsync(packageId);
            }

            foreach (var requestedId in step.ProductIds ?? [])
            {
                await AddRequestedAsync(requestedId);
            }
        }
    }

    /// <summary>
    /// The package a purchase flow brought: the origin is where the package was received, or another
    /// place when that is already the destination, and each product goes on the move with what its
    /// lots still hold there.
    /// </summary>
    private async Task AddPackageLotsAsync(Guid packageId)
    {
        // Without both repositories the package cannot be traced to its lots, so nothing is added
        // and From stays as it was.
        if (_packageRepo is null || _lotOriginRepo is null)
        {
            return;
        }

        var package = await _packageRepo.GetByIdAsync(packageId);

        if (package is null)
        {
            return;
        }

        // The origin is where the package was received; when that is the destination, the first
        // other place.
        var origin = Pick(package.LocationId, To?.Id);

        // Pick returns null both when the received place is the destination and when it is not an
        // active place; only the first case picks a substitute origin, and the second keeps the
        // current From.
        if (origin is null && package.LocationId is { } receivedAt && receivedAt == To?.Id)
        {
            origin = _places.FirstOrDefault(l => l.Id != To!.Id);
        }

        if (origin is not null && origin.Id != From?.Id)
        {
            From = new ChoiceOption(origin.Id, origin.Name);

            await PlacesChangedAsync();
        }

        // Raised even when From is unchanged, so the origin label and both commands reflect the
        // package step.
        NotifyPlaces();

        if (From is null)
        {
            return;
        }

        // The pieces leave from the lots the overflow arrived in, so the origin offers exactly what
        // the purchase brought - and how much of it is still sitting there right now.
        Dictionary<Guid, decimal> left = [];

        foreach (var item in package.Items)
        {
            foreach (var link in await _lotOriginRepo.GetByPackageItemAsync(item.Id))
            {
                // The lot's movements at the origin are summed into what it still has there; a sum
                // of zero or less is skipped.
                var sitting = (await _movementRepo.GetByLotAsync(link.LotId))
                    .Where(m => m.LocationId == From.Id)
                    .Sum(m => m.Quantity);

                if (sitting > 0)
                {
                    // Several lots of one item, or several items of one product, add up under the
                    // product id. Example: lots with 4 and 2 left give 6.
                    left[item.ProductId] = left.GetValueOrDefault(item.ProductId) + sitting;
                }
            }
        }

        foreach (var (productId, quantity) in left)
        {
            var product = await _productRepo.GetByIdAsync(productId);

            if (product is null)
            {
                continue;
            }

            // The origin still holds what the find reads now.
            var sitting = (await _movementRepo.SumQuantityByProductsInLocationAsync(_session.OrganizationId, [productId], From.Id))
                .GetValueOrDefault(productId);

            // The lot total can exceed the product's current total at the origin, so the starting
            // quantity is capped by the fresh sum. Example: the lots say 6 but the origin holds 5
            // in all, so the line asks for 5, still subject to the line's own limit.
            AddProduct(product, sitting, Math.Min(quantity, sitting));
        }
    }

    /// <summary>
    /// Returns the active place with the given id, or null when the id is missing, equals except,
    /// or matches no active place.
    /// </summary>
    private Location? Pick(Guid? id, Guid? except = null)
    {
        if (id is not { } wanted || wanted == except)
        {
            return null;
        }

        return _places.FirstOrDefault(l => l.Id == wanted);
    }

    /// <summary>
    /// Every change to From or To has to be followed by this call so that bindings, the move
    /// command and the suggest command refresh.
    /// </summary>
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

    /// <summary>
    /// A single product brought from another screen, added with one unit. Fails in its own words
    /// when the origin does not hold it, like every other add.
    /// </summary>
    private async Task AddRequestedAsync(Guid productId)
    {
        // An unknown product or a missing origin is skipped silently; a product the origin lacks
        // gets the no-stock message from AddProduct.
        var product = await _productRepo.GetByIdAsync(productId);

        if (product is null || From is null)
        {
            return;
        }

        var sitting = (await _movementRepo.SumQuantityByProductsInLocationAsync(_session.OrganizationId, [productId], From.Id)).GetValueOrDefault(productId);

        AddProduct(product, sitting, 1);
    }

    [RelayCommand]
    private async Task PickFrom()
    {
        await PickPlaceAsync(isOrigin: true);
    }

    [RelayCommand]
    private async Task PickTo()
    {
        await PickPlaceAsync(isOrigin: false);
    }

    private async Task PickPlaceAsync(bool isOrigin)
    {
        // One method serves both pickers: isOrigin selects which end changes and which end's id is
        // left out of the options.
        var current = isOrigin ? From : To;
        var other = isOrigin ? To : From;

        // The same place on both ends is the one combination that makes no sense.
        var options = _places
            .Where(l => l.Id != other?.Id)
            .Select(l => new ChoiceOption(l.Id, l.Name))
            .ToList();

        // Empty when the other end is the only active place or when no place exists; the picker is
        // then not shown.
        if (options.Count == 0)
        {
            return;
        }

        var picker = new ChoiceDialogViewModel(_loc.Get(isOrigin ? "Str_Transfers_PickFrom" : "Str_Transfers_PickTo"), options, current?.Id);

        if (!await _dialogService.ShowCustomDrawerAsync(_loc.Get(isOrigin ? "Str_Transfer_From" : "Str_Transfer_To"), picker))
        {
            return;
        }

        // A cancelled or unchanged choice returns before PlacesChangedAsync, so the cart survives
        // re-picking the same place.
        if (picker.Result is not { } id || id == current?.Id)
        {
            return;
        }

        var chosen = options.First(o => o.Id == id);

        if (isOrigin)
        {
            From = chosen;
        }
        else
        {
            To = chosen;
        }

        await PlacesChangedAsync();
    }

    [RelayCommand]
    private async Task Swap()
    {
        (From, To) = (To, From);

        // Swapping makes the old destination the origin, so the cart is dropped and the tiles
        // reread; if one end was null, the tiles end up empty.
        await PlacesChangedAsync();
    }

    /// <summary>
    /// Stock is read where it sits, so changing the origin changes every figure on every tile - and
    /// a line already added could be asking for more than the new origin holds.
    /// </summary>
    private async Task PlacesChangedAsync()
    {
        // The lines carry limits read at the old origin, so they are dropped rather than
        // revalidated.
        Lines.Clear();

        NotifyPlaces();
        NotifyCart();

        // Clears any message left over from the previous places.
        Say(null);

        await LoadTilesAsync();
    }

    private async Task LoadTilesAsync()
    {
        // Without both ends there is nothing to compare, so the tiles are emptied without taking
        // the gate.
        if (From is null || To is null)
        {
            Products.Clear();

            return;
        }

        // Every change of the search text starts a load; the gate keeps two loads from filling the
        // tiles at the same time.
        await _gate.WaitAsync();

        try
        {
            var orgId = _session.OrganizationId;

            // Only products that hold stock are listed, filtered by SearchText exactly as typed.
            var found = (await _productRepo.SearchAsync(orgId, SearchText, null, false))
                .Where(p => p.HoldsStock)
                .ToList();

            var ids = found.Select(p => p.Id).ToList();

            // Both sums are keyed by product id; GetValueOrDefault below reads a product missing
            // from a result as zero.
            var origin = await _movementRepo.SumQuantityByProductsInLocationAsync(orgId, ids, From.Id);
            var destination = await _movementRepo.SumQuantityByProductsInLocationAsync(orgId, ids, To.Id);

            // Thumbnails are fetched in one call, only for ids the cache reports missing, before
            // each tile reads its image through Find.
            var missing = _imageCache.MissingFrom(ids);

            if (missing.Count > 0)
            {
                _imageCache.Prime(await _productImageRepo.GetThumbnailsAsync(orgId, missing));
                _imageCache.MarkAbsent(missing);
            }

            // Cleared only after every read has finished, so the previous tiles stay visible
            // during the awaits.
            Products.Clear();

            foreach (var product in found)
            {
                var fromHere = origin.GetValueOrDefault(product.Id);
                var toThere = destination.GetValueOrDefault(product.Id);

                // The last argument is true only when the origin holds a positive amount; the note
                // formats both figures, for example 3 here and 0 there.
                Products.Add(new TransferTileRow(
                    product,
                    fromHere,
                    toThere,
                    string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_Transfers_StockNote"), CatalogTextFormat.Quantity(fromHere, CultureInfo.CurrentCulture), CatalogTextFormat.Quantity(toThere, CultureInfo.CurrentCulture)),
                    _imageCache.Find(product.Id),
                    fromHere > 0));
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Enter in the search box: the typed text is looked up as a code.</summary>
    [RelayCommand]
    private async Task SubmitSearch()
    {
        // Enter treats the whole trimmed search text as a barcode; blank text does nothing.
        var text = SearchText.Trim();

        if (text.Length == 0)
        {
            return;
        }

        // On a match, AddByCodeAsync empties SearchText, which reloads the tiles with no filter.
        await AddByCodeAsync(text);
    }

    /// <summary>The camera button: a scanned code goes onto the move.</summary>
    [RelayCommand]
    private async Task Scan()
    {
        var code = await _dialogService.ShowBarcodeScanDialogAsync();

        if (!string.IsNullOrWhiteSpace(code))
        {
            await AddByCodeAsync(code.Trim());
        }
    }

    private async Task AddByCodeAsync(string code)
    {
        // With no origin there is no stock to measure against, so the code is ignored silently.
        if (From is null)
        {
            return;
        }

        var product = await _productRepo.GetByBarcodeAsync(_session.OrganizationId, code);

        // An unknown code and a product that holds no stock share one not-found message that
        // echoes the code.
        if (product is null || !product.HoldsStock)
        {
            Say("Str_Transfers_CodeNotFound", code);

            return;
        }

        // Origin stock is read fresh for this product, since it need not be among the filtered
        // tiles.
        var sitting = (await _movementRepo.SumQuantityByProductsInLocationAsync(_session.OrganizationId, [product.Id], From.Id)).GetValueOrDefault(product.Id);

        AddProduct(product, sitting, 1);

        // Cleared only on success, so a code that failed stays in the box for correction.
        SearchText = string.Empty;
    }

    [RelayCommand]
    private void Add(TransferTileRow? row)
    {
        if (row is null)
        {
            return;
        }

        // A tile tap adds one unit, measured against the origin figure read when the tile was
        // drawn.
        AddProduct(row.Product, row.OriginStock, 1);
    }

    /// <summary>
    /// Puts a product on the move, or adds one more unit of it. The limit is what the origin holds
    /// in this same reading, so the cart can never ask for units that are not there.
    /// </summary>
    private void AddProduct(Product product, decimal originStock, decimal step)
    {
        // Every add clears the last message first, so only this add's outcome is shown.
        Say(null);

        if (originStock <= 0)
        {
            Say("Str_Transfers_NoStockHere", product.Name);

            return;
        }

        var existing = Lines.FirstOrDefault(l => l.Product.Id == product.Id);

        if (existing is null)
        {
            // A new line is built with zero units and takes its limit from TransferCartLine, then
            // starts at the smaller of step and that limit. Example: a step of 1 and a limit of
            // 0.4 start the line at 0.4; a limit of 0 or less adds nothing.
            var line = new TransferCartLine(product, originStock, 0);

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
        {
            // An existing line keeps the limit it was created with. Example: a line at 3 with a
            // limit of 3 refuses one more unit, shows the max message and stays at 3.
            Say("Str_Transfers_Max", existing.MaxText, product.Name);
        }
        else
        {
            existing.Quantity += step;
        }

        NotifyCart();
    }

    [RelayCommand]
    private async Task AskQuantity(TransferTileRow? row)
    {
        if (row is null)
        {
            return;
        }

        // Checked before the dialog, so a product the origin lacks never prompts.
        if (row.OriginStock <= 0)
        {
            Say("Str_Transfers_NoStockHere", row.Product.Name);

            return;
        }

        // Fractional units come through too; whole only when the product is sold by pieces.
        var existing = Lines.FirstOrDefault(l => l.Product.Id == row.Product.Id);

        // The prompt is prefilled with the line's current quantity text, or left empty for a
        // product not yet on the move.
        var result = await _dialogService.ShowSimpleNameDialogAsync(
            string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_Transfers_QuantityPrompt"), row.Product.Name),
            _loc.Get("Str_Transfers_Quantity"),
            existing?.QuantityText);

        if (result is null)
        {
            return;
        }

        // Unparsable text, zero or negative amounts, and amounts the unit of measure does not
        // allow all get one message.
        if (!DecimalInput.TryParse(result.Name, out var entered) ||
            entered <= 0 ||
            QuantityRules.Check(entered, row.Product.UnitOfMeasure) != QuantityCheck.Ok)
        {
            Say("Str_Transfer_QuantityInvalid");

            return;
        }

        // The bound is the tile's origin figure, and the typed amount replaces the line's quantity
        // rather than adding to it. Example: a line of 2, an entry of 5 and 6 at the origin leave
        // the line at 5.
        if (entered > row.OriginStock)
        {
            Say("Str_Transfers_Max", CatalogTextFormat.Quantity(row.OriginStock, CultureInfo.CurrentCulture), row.Product.Name);

            return;
        }

        Say(null);

        if (existing is null)
        {
            // A new line takes the tile's origin figure for its limit and the typed amount as its
            // quantity.
            Lines.Add(new TransferCartLine(row.Product, row.OriginStock, entered));
        }
        else
        {
            existing.Quantity = entered;
        }

        NotifyCart();
    }

    [RelayCommand]
    private void Increase(TransferCartLine? line)
    {
        if (line is null)
        {
            return;
        }

        Say(null);

        // Example: with a limit of 2.5 and a quantity of 2, the step to 3 exceeds 2.5, so the line
        // becomes 2.5; at 2.5 the max message shows instead.
        if (line.Quantity + 1 > line.Limit)
        {
            // Up from a fractional amount lands on the whole figure the origin holds.
            if (line.Quantity < line.Limit)
            {
                line.Quantity = line.Limit;
            }
            else
            {
                Say("Str_Transfers_Max", line.MaxText, line.Name);
            }
        }
        else
        {
            line.Quantity++;
        }

        NotifyCart();
    }

    /// <summary>The typed quantity on a cart line: zero takes the line off the move.</summary>
    [RelayCommand]
    private void SetQuantity(QuantityChange? change)
    {
        // Changes aimed at anything other than a line still in the cart are ignored, such as an
        // edit arriving after the line was removed.
        if (change?.Target is not TransferCartLine line || !Lines.Contains(line))
        {
            return;
        }

        Say(null);

        var entered = change.Quantity;

        if (entered <= 0)
        {
            // Zero or less removes the line before any unit rule is checked.
            Lines.Remove(line);
            NotifyCart();

            return;
        }

        // Whole units only when the product is sold by pieces.
        var check = QuantityRules.Check(entered, line.Product.UnitOfMeasure);

        if (check != QuantityCheck.Ok)
        {
            Say(check == QuantityCheck.MustBeWhole ? "Str_Common_QuantityMustBeWhole" : "Str_Common_QuantityTooPrecise");
            // The stored quantity is left untouched on a rejected entry before the line is
            // refreshed.
            line.Refresh();

            return;
        }

        // More than the origin holds puts it at the limit, like the stepper's up button.
        if (entered > line.Limit)
        {
            // Example: a limit of 5 and an entry of 7 store 5 and report the maximum.
            line.Quantity = line.Limit;
            Say("Str_Transfers_Max", line.MaxText, line.Name);
        }
        else
        {
            line.Quantity = entered;
        }

        NotifyCart();
    }

    [RelayCommand]
    private void Decrease(TransferCartLine? line)
    {
        if (line is null)
        {
            return;
        }

        Say(null);

        // The line is removed at one unit or below, including fractions: 1 or 0.5 leaves the cart,
        // while 1.5 becomes 0.5.
        if (line.Quantity - 1 <= 0)
        {
            Lines.Remove(line);
        }
        else
        {
            line.Quantity--;
        }

        NotifyCart();
    }

    /// <summary>Sets the line to what the origin holds - the whole move in one place.</summary>
    [RelayCommand]
    private void All(TransferCartLine? line)
    {
        if (line is null)
        {
            return;
        }

        Say(null);

        // The limit is applied as is, without a unit rule check.
        line.Quantity = line.Limit;

        NotifyCart();
    }

    [RelayCommand]
    private void Remove(TransferCartLine? line)
    {
        if (line is null)
        {
            return;
        }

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
        // Every cart change has to end here, because the summary values are computed on read and
        // the move button depends on HasLines.
        OnPropertyChanged(nameof(HasLines));
        OnPropertyChanged(nameof(UnitCount));
        OnPropertyChanged(nameof(SummaryText));

        MoveNowCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Fills the move out of what each product is doing at the two places: stock at the origin,
    /// stock at the destination and what the destination sold over the last seven days, put through
    /// <see cref="Valdarex.Inventory.ReplenishmentRule"/>.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsReady))]
    private async Task Suggest()
    {
        // Rechecked because the reads below need both ends.
        if (From is null || To is null)
        {
            return;
        }

        // Shares the gate with tile loads and the move, so a suggestion never runs over either of
        // them.
        await _gate.WaitAsync();

        try
        {
            var orgId = _session.OrganizationId;

            // Every stock-holding product is read, not just the filtered tiles, so the suggestion
            // ignores the search text.
            var tracked = (await _productRepo.GetAllAsync(orgId)).Where(p => p.HoldsStock).ToList();
            var ids = tracked.Select(p => p.Id).ToList();

            // The three readings the rule uses: hand at the origin, stock at the destination and
            // what the destination sold over the reading window.
            var origin = await _movementRepo.SumQuantityByProductsInLocationAsync(orgId, ids, From.Id);

            // Only what the origin actually holds can be suggested: the others would only lead to
            // the shortage message the move would give back anyway.
            var supplied = tracked.Where(p => origin.GetValueOrDefault(p.Id) > 0).ToList();
            var supplyIds = supplied.Select(p => p.Id).ToList();

            var destination = await _movementRepo.SumQuantityByProductsInLocationAsync(orgId, supplyIds, To.Id);
            // Sales are counted from seven days before the current UTC time.
            var sold = await _movementRepo.SumSoldByProductsInLocationAsync(orgId, supplyIds, To.Id, DateTime.UtcNow.AddDays(-7));

            // Indexing origin[p.Id] directly is sound because supplied holds only products with a
            // positive origin sum; whether fractions are allowed is passed per product from its
            // unit of measure.
            var suggestions = ReplenishmentRule.Suggest(supplied.Select(p => new ReplenishmentCandidate(
                p.Id,
                sold.GetValueOrDefault(p.Id),
                destination.GetValueOrDefault(p.Id),
                origin[p.Id],
                QuantityRules.AllowsFraction(p.UnitOfMeasure))));

            // The suggestion replaces the whole cart, discarding any lines added by hand.
            Lines.Clear();

            var byId = supplied.ToDictionary(p => p.Id);

            // Lines are ordered by product name, each limited by its origin figure and set to the
            // suggested quantity.
            foreach (var s in suggestions.OrderBy(s => byId[s.ProductId].Name))
            {
                Lines.Add(new TransferCartLine(byId[s.ProductId], origin[s.ProductId], s.Quantity));
            }

            NotifyCart();

            // An empty result is shown as an error-style message; a filled one is shown as
            // information with the line count and the destination name.
            if (Lines.Count == 0)
            {
                Say("Str_Transfers_SuggestNone");

                return;
            }

            Info("Str_Transfers_SuggestDone", Lines.Count.ToString(CultureInfo.CurrentCulture), To.Label);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// IsBusy blocks a second run while the first is still awaiting, and CanTransfer gates the move
    /// by permission.
    /// </summary>
    private bool CanMoveNow() => IsReady && HasLines && !IsBusy && CanTransfer;

    [RelayCommand(CanExecute = nameof(CanMoveNow))]
    private async Task MoveNow()
    {
        if (From is null || To is null)
        {
            return;
        }

        // Set before waiting on the gate so the button disables at once, even while a tile load
        // still holds the gate.
        IsBusy = true;

        try
        {
            StockTransfer transfer;

            await _gate.WaitAsync();

            try
            {
                // The lines are copied into a list of product ids and quantities before the call.
                transfer = await _transferService.TransferProductsAsync(
                    _session.OrganizationId,
                    From.Id,
                    To.Id,
                    Lines.Select(l => (l.Product.Id, l.Quantity)).ToList(),
                    _session.UserId);
            }
            finally
            {
                // Released before LoadTilesAsync below, which waits on the same semaphore;
                // SemaphoreSlim is not reentrant, so still holding it would block that load
                // forever.
                _gate.Release();
            }

            // Captured before the cart is cleared, because SummaryText is computed from the
            // current lines.
            var summary = SummaryText;

            Lines.Clear();

            NotifyCart();

            // The tiles are reread so the origin and destination figures show the moved stock.
            await LoadTilesAsync();

            Info("Str_Transfers_Done", transfer.Code, summary);

            // The success message is set before the print question, and printing uses the saved
            // transfer's id.
            if (await _dialogService.ConfirmAsync(_loc.Get("Str_Transfer_Title"), _loc.Get("Str_Transfers_PrintAsk"), _loc.Get("Str_Common_Print"), false))
            {
                await _printer.PrintAsync(transfer.Id);
            }

            // Done with the flow the move may have come in on.
            _flow?.Finish();
        }
        catch (InvalidOperationException ex)
        {
            // Only InvalidOperationException is shown to the user, and the cart is kept for
            // another attempt; other exceptions propagate, and the finally still resets IsBusy.
            await _dialogService.AlertAsync(_loc.Get("Str_Transfer_Title"), string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_Transfer_Failed"), ex.Message), _loc.Get("Str_Common_Understood"));

            // The move refused on stock that moved under it: the tiles still answer about what was
            // there when they were drawn, so redraw them against what is.
            await LoadTilesAsync();
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Say marks its message as an error; passing null clears the message and resets the error
    /// flag.
    /// </summary>
    private void Say(string? key, params string[] args) => Report(key, error: true, args);

    private void Info(string? key, params string[] args) => Report(key, error: false, args);

    private void Report(string? key, bool error, string[] args)
    {
        // True only for a non-null key sent as an error, so clearing always resets it.
        StatusIsError = key is not null && error;

        // Without arguments the localized text is used as is; with them it serves as a
        // culture-aware format string.
        StatusMessage = key is null
            ? string.Empty
            : args.Length == 0
                ? _loc.Get(key)
                : string.Format(CultureInfo.CurrentCulture, _loc.Get(key), args);
    }
}
