/*
 * Backs a product grid that loads pages of products, turns each into a display row with stock,
 * cost sheet, cost, price, thumbnail and presentation, and keeps those rows in place as products
 * are added, edited, toggled, pinned, reordered or have their stock adjusted. InitializeAsync must
 * run first: it loads categories, the base currency and the sort options, hooks the
 * viewing-location and pack handlers, and then triggers the first load. Loading goes through
 * LoadPageAsync and, when a stock filter is on, through an in-memory path; both funnel into
 * BuildRowsAsync. After a single change, rows are usually replaced one at a time rather than
 * reloaded. Inventory actions hand off to IInventoryFlow. The same row list feeds the printed
 * listing.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdarex.Auth.Abstractions;
using Valdarex.Audit.Abstractions;
using Valdarex.Catalog;
using Valdarex.Catalog.Abstractions;
using Valdarex.Audit;
using Valdarex.Catalog.Entities;
using Valdarex.Inventory;
using Valdarex.Inventory.Abstractions;
using Valdarex.Inventory.Enums;
using Valdarex.Recipes;
using Valdarex.Recipes.Abstractions;
using Valdarex.Sync;
using Valdarex.Ui.Core.Controls;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Mvvm;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Services.Printing;
using Valdarex.Ui.Core.Views.Inventory;
using Valdarex.Ui.Core.Views.Locations;
using Valdarex.Ui.Core.Views.Search;

namespace Valdarex.Ui.Core.Views.Products;
/// <summary>Product view model.</summary>
public partial class ProductsViewModel : PagedListViewModelBase, IDisposable
{
    private readonly IProductRepository _products;
    private readonly ICategoryRepository _categories;
    private readonly IBrandRepository _brands;
    private readonly IUnitOfMeasureRepository _unitsOfMeasure;
    private readonly ICurrencyRepository _currencies;
    private readonly ILotRepository _lots;
    private readonly ILotMovementRepository _lotMovements;
    private readonly IUserRepository _users;
    private readonly ICostSheetRepository _costSheets;
    private readonly IProductCostResolver _costResolver;
    private readonly ICatalogPriceResolver _priceResolver;
    private readonly IProductImageRepository _productImages;
    private readonly IProductImageCache _imageCache;
    private readonly IProductGridArranger _arranger;
    private readonly IDialogService _dialogs;
    private readonly IDrawerHost _drawers;
    private readonly ISessionService _session;
    private readonly IAuditLogger _audit;
    private readonly NewProductFlow _newProduct;
    private readonly IPrintService _printing;
    /// <summary>
    /// The nullable dependencies are optional constructor arguments; every feature that uses one
    /// checks it for null, or checks a Can* property that does, so the screen works without
    /// locations, transfers, search handoff, inventory flows or packs.
    /// </summary>
    private readonly ILocationRepository? _locations;
    private readonly ITransferLauncher? _transfers;
    private readonly ViewingLocation? _viewing;
    private readonly ISearchHandoff? _searchHandoff;
    private readonly IInventoryFlow? _flow;
    private readonly IProductPackLauncher? _packs;
    /// <summary>
    /// Kept so Dispose can unsubscribe the exact delegate that InitializeAsync gave to the viewing
    /// location.
    /// </summary>
    private Action? _placeHandler;
    /// <summary>
    /// Kept so Dispose can tell whether the launcher still points at this instance's handler before
    /// clearing it.
    /// </summary>
    private Func<ProductPackRequest, Task>? _packHandler;
    /// <summary>
    /// Set by Dispose; a location-change callback that still fires afterwards checks it and starts
    /// no reload.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// Held as an id, not a Category, so the selection survives Categories being cleared and
    /// refilled; SelectedCategory looks the entity up again each time.
    /// </summary>
    private Guid? _selectedCategoryId;
    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private SortOption? _selectedSort;
    [ObservableProperty] private bool _onlyLowStock;
    [ObservableProperty] private bool _onlyInStock;
    [ObservableProperty] private string _errorMessage = string.Empty;
    [ObservableProperty] private string _baseCurrencyCode = string.Empty;
    [ObservableProperty] private bool _onlySupplies;

    public ProductsViewModel(IProductRepository productRepo, ICategoryRepository categoryRepo, IBrandRepository brandRepo,
        IUnitOfMeasureRepository unitOfMeasureRepo, ICurrencyRepository currencyRepo, ILotRepository lotRepo,
        ILotMovementRepository movementRepo, IUserRepository userRepo, ICostSheetRepository costSheetRepo,
        IProductCostResolver costResolver, ICatalogPriceResolver priceResolver, IProductImageRepository productImageRepo,
        IProductImageCache imageCache, IProductGridArranger arranger, IDialogService dialogService, IDrawerHost drawerHost,
        ISessionService session, IAuditLogger auditLogger, NewProductFlow newProductFlow, IPrintService printService,
        ILocalizationService loc, ILocationRepository? locationRepo = null, ITransferLauncher? transfers = null,
        ViewingLocation? viewing = null, ISearchHandoff? searchHandoff = null, IInventoryFlow? flow = null,
        IProductPackLauncher? packs = null) : base(50, loc)
    {
        _products = productRepo;
        _categories = categoryRepo;
        _brands = brandRepo;
        _unitsOfMeasure = unitOfMeasureRepo;
        _currencies = currencyRepo;
        _lots = lotRepo;
        _lotMovements = movementRepo;
        _users = userRepo;
        _costSheets = costSheetRepo;
        _costResolver = costResolver;
        _priceResolver = priceResolver;
        _productImages = productImageRepo;
        _imageCache = imageCache;
        _arranger = arranger;
        _dialogs = dialogService;
        _drawers = drawerHost;
        _session = session;
        _audit = auditLogger;
        _newProduct = newProductFlow;
        _printing = printService;
        _locations = locationRepo;
        _transfers = transfers;
        _viewing = viewing;
        _searchHandoff = searchHandoff;
        _flow = flow;
        _packs = packs;
    }

    /// <summary>Releases the location and pack handlers.</summary>
    public void Dispose()
    {
        // Set first, so a location callback that fires while the rest of Dispose runs finds the
        // view closed.
        _closed = true;
        if (_placeHandler is not null)
        {
            _viewing?.Unsubscribe(_placeHandler);
        }
        _placeHandler = null;
        // Compares the delegates so that, when another view model has since claimed the launcher,
        // its handler is left in place.
        if (_packs is not null && _packHandler is not null && _packs.Handler == _packHandler)
        {
            _packs.Handler = null;
        }
        _packHandler = null;
        GC.SuppressFinalize(this);
    }

    /// <summary>Gets the selected category.</summary>
    public Category? SelectedCategory => _selectedCategoryId is { } id
        ? Categories.FirstOrDefault(c => c.Id == id) : null;
    /// <summary>Gets a value indicating whether can adjust stock.</summary>
    public bool CanAdjustStock => _session.Can("inventory.adjust");
    /// <summary>
    /// Overload for bare ids: when a viewing location is set, stock is summed only in that place,
    /// otherwise across the organization. AdjustStock and the stock-filtered path use it.
    /// </summary>
    private Task<IReadOnlyDictionary<Guid, decimal>> StocksAsync(IReadOnlyList<Guid> ids) =>
        _viewing?.LocationId is { } locationId
            ? _lotMovements.SumQuantityByProductsInLocationAsync(_session.OrganizationId, ids, locationId)
            : _lotMovements.SumQuantityByProductsAsync(_session.OrganizationId, ids);

    /// <summary>
    /// Overload for products, used by BuildRowsAsync; it passes the same viewing location, or null,
    /// to ProductStock.
    /// </summary>
    private Task<IReadOnlyDictionary<Guid, decimal>> StocksAsync(IReadOnlyCollection<Product> products) =>
        ProductStock.SumForAsync(_lotMovements, _session.OrganizationId, products, _viewing?.LocationId);

    /// <summary>Gets a value indicating whether can move stock.</summary>
    public bool CanMoveStock => _session.Can("inventory.transfer")
                                && (_transfers?.HasSeveralLocations ?? false);
    /// <summary>Runs move stock.</summary>
    [RelayCommand] private void MoveStock(ProductRow? row)
    {
        // Packs and products that hold no stock are skipped, so a transfer is never opened for a
        // row with nothing to move.
        if (row is null || !CanMoveStock || !row.HoldsStock) return;
        _transfers!.Open(new(row.Product.Id));
    }

    /// <summary>Gets a value indicating whether can buy.</summary>
    public bool CanBuy => _flow is not null && _session.Can("purchasing.create");
    /// <summary>Gets a value indicating whether can write off stock.</summary>
    public bool CanWriteOffStock => _flow is not null && _session.Can("inventory.writeoff");
    /// <summary>Gets a value indicating whether can produce.</summary>
    public bool CanProduce => _flow is not null && _session.Can("inventory.produce");
    /// <summary>Gets a value indicating whether can count stock.</summary>
    public bool CanCountStock => _flow is not null && _session.Can("inventory.count");
    /// <summary>Gets a value indicating whether can see movements.</summary>
    public bool CanSeeMovements => _flow is not null && _session.Can("inventory.view");
    /// <summary>Runs buy product.</summary>
    [RelayCommand] private void BuyProduct(ProductRow? row)
    {
        // Packs cannot be bought, but a product that holds no stock can; the other flows below
        // require HoldsStock instead.
        if (row is null || !CanBuy || row.IsPack) return;
        // Every flow request carries a flow key and the ids it starts with; here it is one
        // product.
        _flow!.Open(new("compras", new[] { row.Product.Id }));
    }
    /// <summary>Runs produce product.</summary>
    [RelayCommand] private void ProduceProduct(ProductRow? row)
    {
        if (row is null || !CanProduce || !row.HoldsStock) return;
        _flow!.Open(new("elaboracion", new[] { row.Product.Id }));
    }
    /// <summary>Runs write off product.</summary>
    [RelayCommand] private void WriteOffProduct(ProductRow? row)
    {
        if (row is null || !CanWriteOffStock || !row.HoldsStock) return;
        _flow!.Open(new("salidas", new[] { row.Product.Id }));
    }

    /// <summary>Runs count product.</summary>
    [RelayCommand] private void CountProduct(ProductRow? row)
    {
        if (row is null || !CanCountStock || !row.HoldsStock) return;
        _flow!.Open(new("conteo", new[] { row.Product.Id }));
    }
    /// <summary>Runs show product movements.</summary>
    [RelayCommand] private void ShowProductMovements(ProductRow? row)
    {
        // Movements open for any row, including packs and products without stock.
        if (row is null || !CanSeeMovements) return;
        _flow!.Open(new("movimientos", new[] { row.Product.Id }));
    }
    /// <summary>Gets a value indicating whether can buy low stock.</summary>
    public bool CanBuyLowStock => CanBuy && OnlyLowStock && Products.Any(r => r.IsLow);
    /// <summary>Runs buy low stock.</summary>
    [RelayCommand] private void BuyLowStock()
    {
        if (!CanBuyLowStock) return;
        // Packs are dropped from the id list, so when every low row is a pack the flow opens with
        // an empty list.
        _flow!.Open(new("compras",
            [.. Products.Where(r => r.IsLow && !r.IsPack).Select(r => r.Product.Id)]));
    }

    /// <summary>Gets a value indicating whether can manage products.</summary>
    public bool CanManageProducts => _session.Can("catalog.manage");

    /// <summary>Gets a value indicating whether can see cost.</summary>
    public bool CanSeeCost => _session.Can("costs.view");

    /// <summary>Gets the products.</summary>
    public ObservableCollection<ProductRow> Products { get; } = [];
    /// <summary>Gets the categories.</summary>
    public ObservableCollection<Category> Categories { get; } = [];

    /// <summary>Gets the sort options.</summary>
    public ObservableCollection<SortOption> SortOptions { get; } = [];

    /// <summary>Gets or sets a value indicating whether should open add dialog on load.</summary>
    public bool ShouldOpenAddDialogOnLoad { get; set; }

    /// <summary>Runs initialize async.</summary>
    public async Task InitializeAsync()
    {
        if (_packs is not null)
        {
            // Assigns the handler to both the launcher and the field in one statement, so Dispose
            // can later compare against this same delegate.
            _packs.Handler = _packHandler = HandlePackRequestAsync;
        }

        // Taken before loading, so the search text is in place before the first query runs.
        var fromSearch = _searchHandoff?.TakePending(SearchTarget.Catalog);
        IsLoading = true;
        try
        {
            if (fromSearch is not null)
            {
                // Setting SearchText here also runs OnSearchTextChanged, which refreshes reorder
                // availability.
                SearchText = fromSearch.Text;
            }
            var organizationId = _session.OrganizationId;
            var categories = await _categories.GetAllAsync(organizationId);
            Categories.Clear();
            foreach (var category in categories) Categories.Add(category);
            // A category chosen earlier is kept only if it still exists after the reload;
            // otherwise the filter is dropped instead of pointing at a missing id.
            if (_selectedCategoryId is { } chosen && Categories.All(c => c.Id != chosen))
            {
                _selectedCategoryId = null;
            }
            // Raised by hand because _selectedCategoryId is a plain field and the computed
            // SelectedCategory has no change notification of its own.
            OnPropertyChanged(nameof(SelectedCategory));

            var baseCurrency = await _currencies.GetBaseAsync(_session.OrganizationId);
            // An empty code when there is no base currency; money then prints with no currency
            // code.
            BaseCurrencyCode = baseCurrency?.Code ?? string.Empty;

            SortOptions.Clear();
            // The first option sorts by stored display position and is the only sort under which
            // CanReorder can be true; the other fields are added by SortChoices.AddBoth for each
            // field.
            SortOptions.Add(new("display", Loc.Get("Str_Products_SortPosOrder"), false));
            SortChoices.AddBoth(SortOptions, Loc, "name", "Str_Common_SortFieldName", SortKind.Text);
            SortChoices.AddBoth(SortOptions, Loc, "createdAt", "Str_Common_SortFieldCreated", SortKind.Date);
            SortChoices.AddBoth(SortOptions, Loc, "minStock", "Str_Common_SortFieldMinStock", SortKind.Number);
            // The display-position option is the default, so reordering is available right after
            // opening when no filter is set.
            SelectedSort = SortOptions[0];
            // Runs after SearchText and SelectedSort have been given their starting values; these
            // are the filter and sort properties handed to the base class.
            AutoReload(nameof(SearchText), nameof(SelectedSort),
                nameof(OnlyLowStock), nameof(OnlyInStock), nameof(OnlySupplies));

            if (_viewing is not null)
            {
                await _viewing.LoadAsync();
                if (_closed) return;
                // A change of viewing location reloads from the first page, because stock figures
                // depend on the location; the reload is not awaited.
                _placeHandler = () => { if (!_closed) _ = ResetAndLoadAsync(); };
                _viewing.Subscribe(_placeHandler);
            }

            // Marked as initialized just before the first reset, after filters, sort and location
            // are in place.
            MarkInitialized();
            await ResetAndLoadAsync();
        }
        finally
        {
            IsLoading = false;
        }

        // Runs after IsLoading is cleared: the product handed over from search opens for editing,
        // but only for users who can manage the catalog and only when it is on the first page
        // loaded.
        if (fromSearch?.Id is { } productId)
        {
            if (_session.Can("catalog.manage"))
            {
                var row = Products.FirstOrDefault(r => r.Product.Id == productId);
                if (row is not null)
                {
                    // Not awaited, so InitializeAsync returns while the edit form is still open.
                    _ = EditProductCommand.ExecuteAsync(row);
                }
            }
        }
    }

    /// <summary>Runs select category.</summary>
    [RelayCommand] private void SelectCategory(Category category)
    {
        // A null category clears the filter.
        _selectedCategoryId = category?.Id;
        OnPropertyChanged(nameof(SelectedCategory));
        // Any category filter blocks reordering, so availability and the blocked hint are
        // refreshed before the reload.
        RefreshReorderAvailability();
        _ = ResetAndLoadAsync();
    }
    /// <summary>Runs apply low stock filter.</summary>
    public void ApplyLowStockFilter()
    {
        // Only sets the flag; the reload and the buy-low-stock state follow from the property
        // change.
        OnlyLowStock = true;
    }
    //The stock filters need the stock of every match, so that path reads
    //everything that matches and pages in memory; the paged query stays the normal path.
    /// <summary>Loads page async.</summary>
    protected override async Task<(int Loaded, int Total)> LoadPageAsync(int skip, bool append)
    {
        // Either stock filter sends the load through the in-memory path, because stock is not part
        // of the paged query.
        if (OnlyLowStock || OnlyInStock)
        {
            return await LoadStockFilteredPageAsync(skip, append);
        }

        // The fourth argument is true only when the search text is blank; supplies passes true
        // when the filter is on and null, rather than false, when it is off.
        var page = await _products.GetPageAsync(
            _session.OrganizationId, skip, PageSize,
            string.IsNullOrWhiteSpace(SearchText), SearchText,
            _selectedCategoryId, SelectedSort?.Value, SelectedSort?.Descending == true,
            isSupply: OnlySupplies ? true : null);
        var rows = await BuildRowsAsync(page.Items.ToList());
        // On a fresh load the grid is cleared only after the new rows are built, so it never sits
        // empty while data is fetched.
        if (!append) Products.Clear();
        foreach (var row in rows) Products.Add(row);
        return (rows.Count, page.TotalCount);
    }

    private async Task<(int Loaded, int Total)> LoadStockFilteredPageAsync(int skip, bool append)
    {
        // Reads every product the organization has; inactive ones are included only when the
        // search text is blank.
        IEnumerable<Product> products = await _products.GetAllAsync(
            _session.OrganizationId, includeInactive: string.IsNullOrWhiteSpace(SearchText));
        // Only products that hold stock can pass a stock filter, so the rest are dropped before
        // stock is summed.
        products = products.Where(p => p.HoldsStock);
        if (_selectedCategoryId is { } categoryId)
        {
            products = products.Where(p => p.CategoryId == categoryId);
        }
        if (OnlySupplies)
        {
            products = products.Where(p => p.IsSupply);
        }
        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            // The search matches name or barcode, ignoring case; a product with no barcode can
            // match on name only.
            products = products.Where(p =>
                p.Name.Contains(SearchText, StringComparison.OrdinalIgnoreCase)
                || p.Barcode is not null && p.Barcode.Contains(SearchText, StringComparison.OrdinalIgnoreCase));
        }
        // This path always sorts by name, whatever SelectedSort says.
        var ordered = products.OrderBy(p => p.Name).ToList();
        var stocks = await StocksAsync(ordered.Select(p => p.Id).ToList());
        // A product without a stock entry counts as zero. With MinStock 5, a stock of 3 passes the
        // low-stock test and a stock of 5 does not; with the in-stock filter, a stock of 0 is
        // dropped.
        var low = ordered.Where(p =>
            (!OnlyLowStock || stocks.GetValueOrDefault(p.Id) < p.MinStock)
            && (!OnlyInStock || stocks.GetValueOrDefault(p.Id) > 0m)).ToList();
        // Pages after filtering, so the total is the filtered count: with 120 matches and skip 50,
        // rows 50 to 99 are built and (50, 120) is returned.
        var page = low.Skip(skip).Take(PageSize).ToList();
        var rows = await BuildRowsAsync(page);
        if (!append) Products.Clear();
        foreach (var row in rows) Products.Add(row);
        return (rows.Count, low.Count);
    }

    /// <summary>
    /// Looks up the product's unit and that unit's base unit by id; when either id is missing or
    /// unknown, null is passed and the formatter works with what it has.
    /// </summary>
    private static string PresentationOf(Product p, IReadOnlyDictionary<Guid, UnitOfMeasure> units)
    {
        var product = p.UnitOfMeasureId is { } productUnitId
            && units.TryGetValue(productUnitId, out var u) ? u : null;

        var baseUnit = product?.BaseUnitId is { } baseUnitId
            && units.TryGetValue(baseUnitId, out var b) ? b : null;

        return CatalogTextFormat.Presentation(p.Content, product, baseUnit, CultureInfo.CurrentCulture);
    }

    private async Task<List<ProductRow>> BuildRowsAsync(IReadOnlyList<Product> products)
    {
        // An empty page returns at once, so none of the lookups below run with an empty id list.
        if (products.Count == 0) return [];
        var orgId = _session.OrganizationId;
        var ids = products.Select(p => p.Id).ToList();
        var stocks = await StocksAsync(products);
        var sheets = await _costSheets.GetCurrentByProductsAsync(orgId, ids);
        //One lookup for the whole page rather than one per pack: several packs
        //of the same parent would otherwise each ask for the same name.
        var parentIds = products.Where(p => p.PackOfProductId is not null).Select(p => p.PackOfProductId!.Value)
            .Distinct().ToList();
        // When the page has no packs, the empty map avoids a repository call.
        var parentNames = parentIds.Count == 0 ? new Dictionary<Guid, string>()
            : (await _products.GetByIdsAsync(parentIds)).ToDictionary(p => p.Id, p => p.Name);
        // The cost margin formula is resolved once per page and shared by every product on it.
        var formula = await _newProduct.ResolveCostMarginFormulaAsync(orgId);
        // Without permission to see cost, the cost map stays empty, so every row carries a null
        // cost and is told CanSeeCost is false.
        var costs = CanSeeCost
            ? await _costResolver.ResolveManyAsync(orgId, ids, formula)
            : new Dictionary<Guid, decimal>();
        var baseCurrency = await _currencies.GetBaseAsync(orgId);
        var prices = baseCurrency is null
            ? new Dictionary<Guid, decimal>()
            : await _priceResolver.ResolveManyAsync(orgId, ids, baseCurrency);

        // Pictures are inside the page, so the rows and the thumbnails that
        // fill them are fetched together instead of in two round trips.
        // What the cache already has stands; only the new ids are asked for,
        // and an answer nobody has is remembered so they are not asked again.
        var missingImages = _imageCache.MissingFrom(ids);
        if (missingImages.Count > 0)
        {
            _imageCache.Prime(await _productImages.GetThumbnailsAsync(orgId, missingImages));
            // Runs after Prime, on the same list of ids; the comment above describes the intent of
            // priming and marking.
            _imageCache.MarkAbsent(missingImages);
        }

        // All units are loaded once, keyed by id, so PresentationOf can resolve a unit and its
        // base unit without another query.
        var units = await _unitsOfMeasure.GetAllAsync(orgId, true);
        var unitsById = units.ToDictionary(u => u.Id);

        return products.Select(p =>
        {
            // A product that does not track stock gets null rather than zero, which the printed
            // listing shows as not tracked.
            decimal? stock = p.TracksStock ? stocks.GetValueOrDefault(p.Id) : null;
            var sheet = sheets.TryGetValue(p.Id, out var s) ? new CostSheetInfo(s.Id) : null;
            // The pack label names the parent when the lookup found it and falls back to the
            // localized not-available text otherwise.
            var packOf = p.PackOfProductId is { } parentId
                ? string.Format(CultureInfo.CurrentCulture, Loc.Get("Str_Product_PackOfChip"),
                    parentNames.TryGetValue(parentId, out var name) ? name : Loc.Get("Str_Common_NA"))
                : string.Empty;
            // IsLow compares a nullable stock: null never counts as low, and a stock of 2 with
            // MinStock 5 does.
            return new ProductRow(
                p,
                stock,
                IsLow: p.HoldsStock && stock < p.MinStock,
                sheet,
                costs.TryGetValue(p.Id, out var cost) ? cost : null,
                //No base currency, no price: the column prints its own signal.
                prices.TryGetValue(p.Id, out var price) ? price : null,
                CanSeeCost,
                CanReorder,
                _imageCache.Find(p.Id),
                PresentationOf(p, unitsById),
                PackOf: packOf);
        }).ToList();
    }

    /// <summary>
    /// Concurrent runs are allowed, so a second click is not ignored; TryCloseTopAsync decides
    /// whether the form that is already open gives way.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task AddProduct()
    {
        //The drawer keeps what was typed, so a half-filled one is carried over
        //unless someone agrees to lose it.
        if (!await _drawers.TryCloseTopAsync()) return;

        var organizationId = _session.OrganizationId;
        await _currencies.GetAllAsync(organizationId);
        // Categories.Add is passed in so a category created inside the flow shows up in the filter
        // list at once.
        var created = await _newProduct.CreateAsync(null, Categories.Add);
        if (created is null) return;
        // The new row goes at the end of the loaded rows whatever the sort, and TotalCount grows
        // by one so the paging total matches without a reload.
        Products.Add((await BuildRowsAsync(new[] { created })).Single());
        TotalCount++;

        // A purchase is offered only to users who can buy, and never for a pack.
        if (!(CanBuy && !created.IsPack)) return;
        var register = await _dialogs.ConfirmAsync(
            Loc.Get("Str_Products_RegisterPurchaseTitle"),
            string.Format(CultureInfo.CurrentCulture, Loc.Get("Str_Products_RegisterPurchaseAsk"), created.Name),
            Loc.Get("Str_Products_RegisterPurchase"));
        if (!register) return;

        _flow!.Open(new("compras", new[] { created.Id }));
    }

    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task EditProduct(ProductRow row)
    {
        //Same as adding: a second form stacked on top would hide the one that
        //holds the entry, and is where a cashier loses what it took to make.
        if (!await _drawers.TryCloseTopAsync()) return;

        var organizationId = _session.OrganizationId;
        var brands = await _brands.GetAllAsync(organizationId);
        var units = await _unitsOfMeasure.GetAllAsync(organizationId);

        // The barcode check passes the product's own id, so the product's current barcode does not
        // count as a clash.
        var dialog = await _dialogs.ShowProductDialogAsync(organizationId, row.Product,
            Categories, brands, units,
            barcode => _newProduct.IsBarcodeUniqueAsync(barcode, row.Product.Id),
            _newProduct.CreateBrandAsync, _newProduct.CreateUnitOfMeasureAsync,
            CreateCategoryAsync);
        // A cancelled form returns null; nothing is saved or refreshed.
        if (dialog is null) return;

        var result = await _newProduct.SaveEditedAsync(dialog);
        if (result is null) return;

        //Editing a parent can change what its packs cost, so the packs are
        //reloaded as rows too and the two go back into the grid together.
        var itsPacks = Products.Where(r => r.Product.PackOfProductId == result.Id).ToList();
        // The parent comes first in the list; the dictionary below finds each row by product id
        // regardless of order.
        var rows = await BuildRowsAsync([result, .. itsPacks.Select(r => r.Product)]);
        var refreshed = rows.ToDictionary(r => r.Product.Id);
        // Replacing in place keeps each row's position in the grid.
        ReplaceRow(row, refreshed[result.Id]);
        foreach (var pack in itsPacks) ReplaceRow(pack, refreshed[pack.Product.Id]);
    }

    /// <summary>
    /// Answers a pack request: opens the asked product for editing, loading it
    /// when it is not on screen, or creates a new pack under its parent.
    /// A request without the permission to manage products is refused here.
    /// </summary>
    private async Task HandlePackRequestAsync(ProductPackRequest request)
    {
        // Checked before anything opens, so a request from elsewhere cannot bypass the manage
        // permission.
        if (!CanManageProducts) return;

        if (request.ProductId is { } productId)
        {
            var shown = Products.FirstOrDefault(r => r.Product.Id == productId);
            if (shown is null)
            {
                // A product that is not on screen is fetched and given a row of its own. After the
                // edit, ReplaceRow finds no such row in the grid and leaves the grid as it is.
                if (await _products.GetByIdAsync(productId) is { } loaded)
                {
                    shown = (await BuildRowsAsync([loaded])).Single();
                }
            }
            if (shown is not null) await EditProduct(shown);
            return;
        }

        //Only one drawer is shown at a time, and this one confirms through the
        //same place that asks about losing what another drawer holds.
        if (!await _drawers.TryCloseTopAsync()) return;

        // The prefill carries the parent and category from the request; its first two values are
        // null.
        var created = await _newProduct.CreateAsync(
            new NewProductPrefill(null, null, request.ParentId, request.CategoryId),
            Categories.Add);
        if (created is null) return;
        Products.Add((await BuildRowsAsync(new[] { created })).Single());
        TotalCount++;
    }

    /// <summary>Runs adjust price.</summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task AdjustPrice(ProductRow? row)
    {
        // A null row or a user without manage permission returns before anything opens.
        if (row is null || !CanManageProducts) return;
        if (!await _newProduct.AdjustPriceAsync(row.Product.Id, row.Product.Name)) return;

        var currency = await _currencies.GetBaseAsync(_session.OrganizationId);
        // Only the edited product's price is read again, rather than the whole page.
        var price = currency is null
            ? (decimal?)null
            : await _priceResolver.ResolveAsync(_session.OrganizationId, row.Product.Id, currency);
        // A price of zero or none becomes null, the same empty value a row gets when there is no
        // price.
        ReplaceRow(row, row with { Price = price > 0m ? price : null });
    }

    /// <summary>Reads a product's thumbnail, asking for it once when the cache lacks it.</summary>
    private async Task<object?> ReadThumbnailAsync(Guid organizationId, Guid productId)
    {
        if (_imageCache.MissingFrom([productId]).Count > 0)
        {
            _imageCache.Prime(await _productImages.GetThumbnailsAsync(organizationId, [productId]));
            _imageCache.MarkAbsent([productId]);
        }
        return _imageCache.Find(productId);
    }

    private async Task<Category> CreateCategoryAsync(string name)
    {
        // Adds what the flow created to Categories so the filter list shows it; the product dialog
        // receives it through the returned value.
        var created = await _newProduct.CreateCategoryAsync(name);
        Categories.Add(created);
        return created;
    }

    /// <summary>
    /// Keeps the row's position: the old row is removed and the new one inserted at the same index.
    /// A row no longer in the grid is silently skipped.
    /// </summary>
    private void ReplaceRow(ProductRow oldRow, ProductRow newRow)
    {
        var index = Products.IndexOf(oldRow);
        if (index < 0) return;
        Products.RemoveAt(index);
        Products.Insert(index, newRow);
    }

    [RelayCommand]
    private async Task ToggleActive(ProductRow row)
    {
        var product = row.Product;
        var titleKey = product.Active ? "Str_Products_ConfirmDeactivateTitle" : "Str_Products_ConfirmActivateTitle";
        var messageKey = product.Active ? "Str_Products_ConfirmDeactivateMessage" : "Str_Products_ConfirmActivateMessage";
        // Only deactivation is shown as destructive; activation asks with a plain confirmation.
        var confirmed = await _dialogs.ConfirmAsync(Loc.Get(titleKey), Loc.Get(messageKey), Loc.Get("Str_Common_Confirm"),
            destructive: product.Active);
        if (!confirmed) return;

        // The entity on the row is changed before saving; the row is then rebuilt around that same
        // entity so the grid redraws.
        product.Active = !product.Active;
        await _products.SaveAsync(product);
        ReplaceRow(row, row with { Product = product });

        // The audit action and message follow the new state, so they record what was done rather
        // than what the product was.
        await _audit.LogAsync(product.Active ? "product.activated" : "product.deactivated",
            AuditCategory.Data, string.Format(CultureInfo.CurrentCulture,
                Loc.Get(product.Active ? "Str_Audit_ProductActivated" : "Str_Audit_ProductDeactivated"), product.Name),
            "Product", product.Id);
    }

    [RelayCommand]
    private async Task DeleteProduct(ProductRow row)
    {
        //Inactive packs still count: the flag hides things from ordinary work,
        //but a pack is bound to its parent and the database refuses the cascade.
        var packs = await _products.GetPacksOfAsync(row.Product.Id, includeInactive: true);
        if (packs.Count > 0)
        {
            await _dialogs.AlertAsync(
                Loc.Get("Str_Product_PackDeleteBlockedTitle"),
                string.Format(CultureInfo.CurrentCulture, Loc.Get("Str_Product_PackDeleteBlocked"),
                    row.Product.Name),
                Loc.Get("Str_Common_Understood"));
            return;
        }

        // Deletion runs only after the pack check has found no packs.
        await _products.DeleteAsync(row.Product.Id);
        Products.Remove(row);
        TotalCount--;
        // TotalCount and Skip are lowered together with the removed row, so the paging counters
        // match the one fewer row on screen.
        Skip--;
        await _audit.LogAsync("product.deleted", AuditCategory.Data,
            string.Format(CultureInfo.CurrentCulture, Loc.Get("Str_Audit_ProductDeleted"), row.Product.Name),
            "Product", row.Product.Id);
    }

    [RelayCommand]
    private async Task AdjustStock(ProductRow row)
    {
        // A user without adjust permission gets no dialog; the denial is written to the security
        // audit with the permission name.
        if (!CanAdjustStock)
        {
            await _audit.LogAsync("access.denied", AuditCategory.Security,
                string.Format(CultureInfo.CurrentCulture, Loc.Get("Str_Audit_AccessDenied"),
                    "inventory.adjust"));
            return;
        }

        //A pack's hand is carried by its parent, so setting one here would move
        //no box and leave the parent's stock exactly where it was.
        if (await SaysStockIsTheParentsAsync(row)) return;

        // Stock moves per lot, so a product with no lots has nothing to correct and the user is
        // told so.
        var lots = await _lots.GetByProductAsync(_session.OrganizationId, row.Product.Id);
        if (lots.Count == 0)
        {
            await _dialogs.AlertAsync(Loc.Get("Str_Inventory_NoLotsTitle"), Loc.Get("Str_Inventory_NoLots"),
                Loc.Get("Str_Common_Understood"));
            return;
        }

        //No choice of place when there is only one to choose from.
        Guid? locationId = null;
        if (_locations is not null)
        {
            var all = await _locations.GetAllAsync(_session.OrganizationId);
            var active = all.Where(l => l.Active).ToList();
            // With one active location, or no location repository, locationId stays null and the
            // correction is booked without a place.
            if (active.Count > 1)
            {
                var choice = new Views.Locations.ChoiceDialogViewModel(Loc.Get("Str_Inventory_AdjustWhere"),
                    [.. active.Select(l => new ChoiceOption(l.Id, l.Name))]);
                var chosen = await _dialogs.ShowCustomDrawerAsync(
                    Loc.Get("Str_Inventory_AdjustWhere"), choice);
                if (!chosen) return;
                // Both a cancelled dialog and a confirmed one without a selection stop the
                // adjustment.
                if (choice.Result is not { } chosenId) return;
                locationId = chosenId;
            }
        }

        //What each lot holds, in the place about to be changed when one was
        //chosen: the figure then matches the stock the form is about to set.
        var defaultStore = DefaultLocation.IdFor(_session.OrganizationId);
        async Task<decimal> LotStockAsync(Guid lotId)
        {
            if (locationId is { } place)
            {
                var onLot = await _lotMovements.GetByLotAsync(lotId);
                // Movements stored with an empty location count as the organization's default
                // store, so the default place's figure also includes movements booked without a
                // location.
                return onLot.Where(m => (m.LocationId == Guid.Empty ? defaultStore : m.LocationId) == place).Sum(m => m.Quantity);
            }
            // With no location chosen, the lot's stock is summed over every place.
            return await _lotMovements.SumQuantityAsync(lotId);
        }

        var options = new List<LotOption>();
        foreach (var lot in lots)
        {
            // Each lot's stock is read one lot at a time, so the dialog opens with a figure for
            // every lot.
            options.Add(new(lot.Id, lot.Code, await LotStockAsync(lot.Id)));
        }

        var adjustment = await _dialogs.ShowStockAdjustDialogAsync(
            row.Product.Name, options, row.Product.UnitOfMeasure);
        if (adjustment is null) return;

        // Read again after the dialog closes, so the resulting stock builds on the latest figure
        // rather than the one shown when the dialog opened.
        var current = await LotStockAsync(adjustment.LotId);
        await _lotMovements.AddAsync(new Valdarex.Inventory.Entities.LotMovement
        {
            LotId = adjustment.LotId,
            LocationId = locationId ?? Guid.Empty,
            Type = LotMovementType.Correction,
            Quantity = adjustment.Quantity,
            ResultingStock = current + adjustment.Quantity,
            UserId = _session.UserId,
            Note = adjustment.Note
        });
        await _audit.LogAsync("inventory.adjusted", AuditCategory.Data,
            string.Format(CultureInfo.CurrentCulture, Loc.Get("Str_Audit_StockAdjusted"), row.Product.Name, adjustment.Quantity),
            "Lot", adjustment.LotId);
        // Stock is read again through the id overload, which uses the viewing location, so the row
        // matches the other rows rather than the place that was adjusted.
        var stocks = await StocksAsync([row.Product.Id]);
        var newStock = stocks.GetValueOrDefault(row.Product.Id);
        ReplaceRow(row, row with { Stock = newStock, IsLow = newStock < row.Product.MinStock });
    }

    /// <summary>Tells that a pack's stock is kept on its parent; true when the row is a pack.</summary>
    private async Task<bool> SaysStockIsTheParentsAsync(ProductRow row)
    {
        // Rows that are not packs pass straight through; for a pack the user is told why and the
        // caller stops.
        if (!row.IsPack) return false;

        await _dialogs.AlertAsync(
            Loc.Get("Str_Product_PackStockInParentTitle"),
            string.Format(CultureInfo.CurrentCulture, Loc.Get("Str_Product_PackStockInParent"), row.Product.Name),
            Loc.Get("Str_Common_Understood"));
        return true;
    }

    [RelayCommand]
    private async Task ShowHistory(ProductRow row)
    {
        var orgId = _session.OrganizationId;
        var movements = await _lotMovements.GetByProductAsync(orgId, row.Product.Id);
        var lots = await _lots.GetByProductAsync(orgId, row.Product.Id);
        var lotCodes = lots.ToDictionary(l => l.Id, l => l.Code);
        var userNames = new Dictionary<Guid, string>();
        // Each distinct user is looked up once; an unknown user shows the localized not-available
        // text.
        foreach (var userId in movements.Select(m => m.UserId).Distinct())
        {
            var user = await _users.GetByIdAsync(userId);
            userNames[userId] = user?.Name ?? Loc.Get("Str_Common_NA");
        }
        // TypeLabel is passed in so the dialog can print each movement type in the user's
        // language.
        await _dialogs.ShowLotMovementHistoryDialogAsync(row.Product.Name, movements, lotCodes, userNames, TypeLabel);
    }

    /// <summary>
    /// Types without a label of their own, including any added later, show the not-available text
    /// instead of failing.
    /// </summary>
    private string TypeLabel(LotMovementType type) => Loc.Get(type switch
    {
        LotMovementType.Entry => "Str_Inventory_TypeEntry",
        LotMovementType.Sale => "Str_Inventory_TypeSale",
        LotMovementType.Cancellation => "Str_Inventory_TypeCancellation",
        LotMovementType.Correction => "Str_Inventory_TypeCorrection",
        _ => "Str_Common_NA"
    });

    /// <summary>
    /// Raised when the user asks to see a product's cost detail.
    /// </summary>
    public event Action<Guid, string>? OpenCostSheetRequested;

    [RelayCommand]
    private async Task OpenProductCostSheet(ProductRow row)
    {
        //A pack's cost is the parent's, wherever the pack stands in the tree:
        //its own sheet would describe a cost it never pays.
        if (await SaysStockIsTheParentsAsync(row)) return;

        // The view model does not open the sheet itself; whoever handles the event gets the
        // product id and name.
        OpenCostSheetRequested?.Invoke(row.Product.Id, row.Product.Name);
    }

    /// <summary>Refreshes row for product async.</summary>
    public async Task RefreshRowForProductAsync(Guid productId)
    {
        // Does nothing when the product is not among the loaded rows.
        var row = Products.FirstOrDefault(p => p.Product.Id == productId);
        if (row is not null)
        {
            await RefreshRowSheetAsync(row);
        }
    }

    [RelayCommand]
    private async Task AssignCostSheet(ProductRow row)
    {
        //One sheet fans out into the whole tree, so assigning one to a pack
        //would take it back off the parent and leave the stocked product
        //priced by nothing.
        if (await SaysStockIsTheParentsAsync(row)) return;

        // Only current sheets not yet assigned are offered, so the picker cannot take a sheet away
        // from another product.
        var unassigned = await _costSheets.GetUnassignedCurrentAsync(_session.OrganizationId);
        var picker = new AssignCostSheetDialogViewModel(Loc);
        picker.Initialize(unassigned);
        await _dialogs.ShowCustomDrawerAsync(Loc.Get("Str_Products_AssignCostSheet"), picker);
        // A null result means nothing was chosen, so nothing is saved.
        if (picker.Result is null) return;

        // The chosen sheet is tied to the product by setting its ProductId and then saved.
        picker.Result.ProductId = row.Product.Id;
        await _costSheets.SaveAsync(picker.Result);
        await _audit.LogAsync("cost_sheet.assigned", AuditCategory.Data,
            string.Format(CultureInfo.CurrentCulture, Loc.Get("Str_Audit_CostSheetAssigned"),
                picker.Result.Name, row.Product.Name),
            "CostSheet", picker.Result.Id);
        await RefreshRowSheetAsync(row);
    }

    /// <summary>Refreshes row sheet async.</summary>
    private async Task RefreshRowSheetAsync(ProductRow row)
    {
        // Reads only the sheet and rebuilds the row around it; stock, cost and price on the row
        // are left as they were.
        var sheet = await _costSheets.GetCurrentByProductAsync(row.Product.Id);
        ReplaceRow(row,
            row with { Sheet = sheet is null ? null : new CostSheetInfo(sheet.Id) });
    }

    // Reordering is meaningless in any other view, because none of them show
    // the positions it rearranges.
    //Blocked reasons are carried in the text the view already shows, rather
    //than in a tooltip that would have nothing to attach to.

    /// <summary>Gets a value indicating whether can reorder.</summary>
    public bool CanReorder =>
        SelectedSort?.Value == "display"
        && string.IsNullOrWhiteSpace(SearchText)
        && _selectedCategoryId is null
        && !OnlyLowStock && !OnlyInStock && !OnlySupplies && CanManageProducts;

    /// <summary>Refreshes reorder availability.</summary>
    private void RefreshReorderAvailability()
    {
        // CanReorder is computed, so it is announced by hand whenever one of its inputs changes.
        OnPropertyChanged(nameof(CanReorder));
        // The hint shows only when the user could reorder apart from a category or filter; a
        // search under display sort blocks reordering without showing it.
        ErrorMessage = SelectedSort?.Value == "display" && CanManageProducts
            && (_selectedCategoryId is not null || OnlyLowStock || OnlyInStock || OnlySupplies)
            ? Loc.Get("Str_Products_ReorderBlockedHint")
            : string.Empty;
    }

    /// <summary>
    /// These partial methods are called by the generated property setters after a value changes, so
    /// each input of CanReorder refreshes it.
    /// </summary>
    partial void OnSearchTextChanged(string value) => RefreshReorderAvailability();

    partial void OnSelectedSortChanged(SortOption? value) => RefreshReorderAvailability();

    partial void OnOnlyLowStockChanged(bool value)
    {
        RefreshReorderAvailability();
        // CanBuyLowStock depends on this flag as well, so it is announced here too.
        OnPropertyChanged(nameof(CanBuyLowStock));
    }

    partial void OnOnlyInStockChanged(bool value) => RefreshReorderAvailability();

    partial void OnOnlySuppliesChanged(bool value) => RefreshReorderAvailability();

    [RelayCommand]
    private async Task TogglePin(ProductRow row)
    {
        // Cleared first, so an error from an earlier action does not stay on screen after this
        // one.
        ErrorMessage = string.Empty;
        if (!CanManageProducts) return;
        var outcome = await _arranger.TogglePinAsync(row.Product);
        // The arranger reports a refusal as a non-empty message; the row is left unchanged.
        if (outcome.Error.Length > 0)
        {
            ErrorMessage = outcome.Error;
            return;
        }
        //The flag lives on the entity, so the row is rebuilt around it rather
        //than every cell watching the view model.
        ReplaceRow(row, row with { Product = row.Product });
    }

    [RelayCommand]
    private async Task ReorderRow(RowMoveRequest request)
    {
        // Drag requests carry untyped rows; anything that is not a pair of product rows is
        // ignored.
        if (request.Moved is not ProductRow moved || request.Target is not ProductRow target)
        {
            return;
        }
        await ApplyMoveAsync(moved, target);
    }

    // The drag supplies the two ends; these supply them from the row itself, for
    // when a drag is too small or two taps must do the work.

    [RelayCommand]
    private async Task MoveToTop(ProductRow row)
    {
        // The helper gets the visible ids with their pin flags and returns the id to move next to,
        // or nothing, in which case the row stays where it is.
        if (PosGridOrder.FirstOfBlock(VisibleIds(), row.Product.Id) is not { } id) return;
        var top = Products.FirstOrDefault(r => r.Product.Id == id);
        if (top is null) return;
        await ApplyMoveAsync(row, top);
    }

    [RelayCommand]
    private async Task MoveToEnd(ProductRow row)
    {
        // Mirrors MoveToTop with the helper's last id; a target that is not loaded stops the move.
        if (PosGridOrder.LastOfBlock(VisibleIds(), row.Product.Id) is not { } id) return;
        var bottom = Products.FirstOrDefault(r => r.Product.Id == id);
        if (bottom is null) return;
        await ApplyMoveAsync(row, bottom);
    }

    /// <summary>
    /// Pairs each visible product id with its pin flag, in grid order.
    /// </summary>
    private List<(Guid Id, bool IsPinned)> VisibleIds() =>
        Products.Select(r => (r.Product.Id, r.Product.IsPinned)).ToList();

    private async Task ApplyMoveAsync(ProductRow moved, ProductRow target)
    {
        ErrorMessage = string.Empty;
        // Checked here too, so drags, taps and the move commands all obey the same rule.
        if (!CanReorder) return;

        //When the listing is first given a stored order, the rows are reloaded
        //so both ends of the move are the current ones.
        if (await _arranger.EnsureOrderAsync())
        {
            await ResetAndLoadAsync();
            // Rows are found again by id after the reload; if one is no longer loaded, the old row
            // is used.
            moved = Products.FirstOrDefault(r => r.Product.Id == moved.Product.Id) ?? moved;
            target = Products.FirstOrDefault(r => r.Product.Id == target.Product.Id) ?? target;
        }

        var proposal = await _arranger.ApplyMoveAsync(
            Products.Select(r => r.Product).ToList(), moved.Product.Id, target.Product.Id);
        // An empty proposal means the arranger refused the move and the grid is left as it was.
        if (proposal.Count == 0)
        {
            //Refused, but worth saying why: moving a product across the pinned
            //line is the one drag that silently does nothing.
            if (moved.Product.IsPinned != target.Product.IsPinned)
            {
                ErrorMessage = Loc.Get("Str_Products_MoveAcrossPinnedBlocked");
            }
            return;
        }

        //Rebuilt from what the view already holds: the rows carry prices,
        //presentations and stock, and refetching them to apply an order
        //already on screen would be paid for twice a drag.
        var reordered = PosGridOrder.Sort(
            Products.Select(r => r.Product).ToList())
            .Select(p => Products.First(r => r.Product.Id == p.Id))
            .ToList();

        // The grid is refilled in the new order while keeping the row objects it already had.
        Products.Clear();
        foreach (var row in reordered) Products.Add(row);
    }

    /// <summary>
    /// Everything the printed list says, once: the file prints it and the
    /// preview shows it, so the two cannot end up telling different things.
    /// Cost and price come out as the screen prints them, in the organization's
    /// money. Stock is carried without its unit.
    /// </summary>
    public (IReadOnlyList<string> Columns, IReadOnlyList<IReadOnlyList<string>> Rows) GetPrintableListing()
    {
        var columns = new List<string>
        {
            Loc.Get("Str_Products_ColNameCode"),
            Loc.Get("Str_Products_Category"),
            Loc.Get("Str_Products_Brand"),
            Loc.Get("Str_Products_ColPresentation")
        };
        // The cost column is added only when cost is visible, and the cells below use the same
        // check, so columns and cells always line up.
        if (CanSeeCost) columns.Add(Loc.Get("Str_Products_ColCost"));
        columns.Add(Loc.Get("Str_Products_ColPrice"));
        columns.Add(Loc.Get("Str_Products_ColStock"));
        columns.Add(Loc.Get("Str_Common_Active"));

        var rows = Products.Select(row =>
        {
            var cells = new List<string>
            {
                row.Product.Name,
                row.Product.Category?.Name ?? "—",
                row.Product.Brand?.Name ?? "—",
                row.Presentation ?? CatalogTextFormat.Presentation(row.Product.Content, row.Product.UnitOfMeasure?.Abbreviation,
                    CultureInfo.CurrentCulture)
            };
            if (CanSeeCost) cells.Add(CatalogTextFormat.Money(row.UnitCost, BaseCurrencyCode, CultureInfo.CurrentCulture));
            cells.Add(CatalogTextFormat.Money(row.Price, BaseCurrencyCode, CultureInfo.CurrentCulture));
            // A null stock means the product does not track stock and prints as not tracked,
            // unlike a stock of zero.
            cells.Add(row.Stock is { } stock
                ? CatalogTextFormat.Quantity(stock, CultureInfo.CurrentCulture)
                : Loc.Get("Str_Products_StockNotTracked"));
            cells.Add(Loc.Get(row.Product.Active ? "Str_Common_Yes" : "Str_Common_No"));
            // Cast so each row is typed as the read-only list the return value declares.
            return (IReadOnlyList<string>)cells;
        }).ToList();

        return (columns, rows);
    }

    [RelayCommand]
    private void Print()
    {
        var (columns, rows) = GetPrintableListing();
        // The subtitle opens with the current local date and time, then adds the search text,
        // category, and low-stock or supplies filter when set.
        var extra = new List<string> { LocalDay.Now.ToString("dd/MM/yyyy HH:mm", CultureInfo.CurrentCulture) };
        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            extra.Add(SearchText);
        }
        // A category id that is no longer in Categories adds nothing to the subtitle.
        if (_selectedCategoryId is { } categoryId
            && Categories.FirstOrDefault(c => c.Id == categoryId)?.Name is { } categoryName)
        {
            extra.Add(categoryName);
        }
        if (OnlyLowStock)
        {
            extra.Add(Loc.Get("Str_Products_FilterLowStock"));
        }
        if (OnlySupplies)
        {
            extra.Add(Loc.Get("Str_Products_FilterSupplies"));
        }

        var title = Loc.Get("Str_Products_TabLabel");
        // The subtitle parts are joined with a middle dot; the same columns and rows as the
        // preview are printed.
        var document = ListingPrintDocumentBuilder.Build(title, string.Join(" · ", extra), columns, rows, false);
        _printing.Print(document, title);
    }
}
