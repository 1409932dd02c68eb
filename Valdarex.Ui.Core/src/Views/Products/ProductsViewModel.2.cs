/*
 * Runs the product grid screen. It loads pages of products into Products, through server paging
 * or, for the low-stock filter, by filtering the whole catalog in memory. Each row gets its stock,
 * cost, price and thumbnail in one batch. Commands create, edit, activate, delete, price, pin and
 * reorder products, adjust lot stock and assign cost sheets, and each replaces only the affected
 * row in place. Stock sums follow the viewed location when one exists, and a change of place
 * reloads the grid until Dispose.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Valdarex.Auth.Abstractions;
using Valdarex.Auth.Entities;
using Valdarex.Audit;
using Valdarex.Audit.Abstractions;
using Valdarex.Catalog;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Recipes.Abstractions;
using Valdarex.Inventory;
using Valdarex.Inventory.Abstractions;
using Valdarex.Inventory.Entities;
using Valdarex.Inventory.Enums;
using Valdarex.Recipes;
using Valdarex.Recipes.Entities;
using Valdarex.Sync;
using Valdarex.Recipes.Enums;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdarex.Ui.Core.Controls;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Services.Printing;
using Valdarex.Ui.Core.Views.Locations;
using Valdarex.Ui.Core.Views.Inventory;
using Valdarex.Ui.Core.Mvvm;
using Valdarex.Ui.Core.Localization;

namespace Valdarex.Ui.Core.Views.Products;

/// <summary>Products management: stock-tracked filter and creation with unit of measure.</summary>
public partial class ProductsViewModel : PagedListViewModelBase, IDisposable
{
    private readonly IProductRepository _productRepo;
    private readonly ICategoryRepository _categoryRepo;
    private readonly IBrandRepository _brandRepo;
    private readonly IUnitOfMeasureRepository _unitOfMeasureRepo;
    private readonly ICurrencyRepository _currencyRepo;
    private readonly ILotRepository _lotRepo;
    private readonly ILotMovementRepository _movementRepo;
    private readonly IUserRepository _userRepo;
    private readonly ICostSheetRepository _costSheetRepo;
    private readonly IProductCostResolver _costResolver;
    private readonly ICatalogPriceResolver _priceResolver;
    private readonly IProductImageRepository _productImageRepo;
    private readonly IProductImageCache _imageCache;
    private readonly IProductGridArranger _arranger;
    private readonly IDialogService _dialogService;
    private readonly IDrawerHost _drawerHost;
    private readonly ISessionService _session;
    private readonly IAuditLogger _auditLogger;
    /// <summary>
    /// Supplies product creation, the cost margin formula, barcode checks, price adjustment and
    /// creation of brands, units and categories for several commands below.
    /// </summary>
    private readonly NewProductFlow _newProductFlow;
    private readonly IPrintService _printService;
    /// <summary>
    /// Optional. When null, stock adjustment never asks for a location and reads on-hand totals
    /// across all locations.
    /// </summary>
    private readonly ILocationRepository? _locationRepo;
    /// <summary>
    /// Optional. Without it CanMoveStock is false, so MoveStock does nothing.
    /// </summary>
    private readonly ITransferLauncher? _transfers;
    /// <summary>
    /// Optional viewing location. When present it scopes every stock sum through StocksAsync, and
    /// its change notification reloads the grid.
    /// </summary>
    private readonly ViewingLocation? _viewing;
    /// <summary>
    /// Handler registered with _viewing in InitializeAsync. It is kept so Dispose can unsubscribe
    /// the same delegate instance.
    /// </summary>
    private Action? _placeHandler;
    /// <summary>
    /// Set by Dispose so a place-change notification that arrives afterwards does not start a
    /// reload on a closed screen.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// Category filter set through SelectCategory, where null means all categories. It is not an
    /// observable property, so SelectCategory refreshes the reorder state and reloads by itself.
    /// </summary>
    private Guid? _selectedCategoryId;

    /// <summary>
    /// Page size 50 is passed to the base class. The last three dependencies default to null, and
    /// the code that uses them checks for null or is guarded by a property that does.
    /// </summary>
    public ProductsViewModel(IProductRepository productRepo,
                             ICategoryRepository categoryRepo,
                             IBrandRepository brandRepo,
                             IUnitOfMeasureRepository unitOfMeasureRepo,
                             ICurrencyRepository currencyRepo,
                             ILotRepository lotRepo,
                             ILotMovementRepository movementRepo,
                             IUserRepository userRepo,
                             ICostSheetRepository costSheetRepo,
                             IProductCostResolver costResolver,
                             ICatalogPriceResolver priceResolver,
                             IProductImageRepository productImageRepo,
                             IProductImageCache imageCache,
                             IProductGridArranger arranger,
                             IDialogService dialogService,
                             IDrawerHost drawerHost,
                             ISessionService session,
                             IAuditLogger auditLogger,
                             NewProductFlow newProductFlow,
                             IPrintService printService,
                             ILocalizationService loc,
                             ILocationRepository? locationRepo = null,
                             ITransferLauncher? transfers = null,
                             ViewingLocation? viewing = null)
        : base(50, loc)
    {
        _productRepo = productRepo;
        _categoryRepo = categoryRepo;
        _brandRepo = brandRepo;
        _unitOfMeasureRepo = unitOfMeasureRepo;
        _currencyRepo = currencyRepo;
        _lotRepo = lotRepo;
        _movementRepo = movementRepo;
        _userRepo = userRepo;
        _costSheetRepo = costSheetRepo;
        _costResolver = costResolver;
        _priceResolver = priceResolver;
        _productImageRepo = productImageRepo;
        _imageCache = imageCache;
        _arranger = arranger;
        _dialogService = dialogService;
        _drawerHost = drawerHost;
        _session = session;
        _auditLogger = auditLogger;
        _newProductFlow = newProductFlow;
        _printService = printService;
        _locationRepo = locationRepo;
        _transfers = transfers;
        _viewing = viewing;

        // The three collections are created empty here and only cleared and refilled later, so
        // bindings keep the same instances.
        Products = [];
        Categories = [];
        SortOptions = [];
    }

    /// <summary>
    /// Marks the screen closed before unsubscribing, so a handler call that arrives during disposal
    /// sees _closed and skips the reload. A second call finds the handler null and only sets the
    /// flag again.
    /// </summary>
    public void Dispose()
    {
        _closed = true;
        if (_placeHandler is not null) _viewing?.Unsubscribe(_placeHandler);
        _placeHandler = null;
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Sum the stock for many products. Read from the viewing location;
    /// every location when none is being viewed.
    /// </summary>
    private Task<IReadOnlyDictionary<Guid, decimal>> StocksAsync(IReadOnlyList<Guid> productIds) =>
        _viewing?.LocationId is { } id
            ? _movementRepo.SumQuantityByProductsInLocationAsync(_session.OrganizationId, productIds, id)
            : _movementRepo.SumQuantityByProductsAsync(_session.OrganizationId, productIds);

    public bool CanAdjustStock => _session.Can("inventory.adjust");
    /// <summary>
    /// Moving stock needs both the transfer permission and a launcher reporting several locations.
    /// With no launcher the result is false.
    /// </summary>
    public bool CanMoveStock => _session.Can("inventory.transfer") && (_transfers?.HasSeveralLocations ?? false);
    [RelayCommand]
    private void MoveStock(ProductRow? row)
    {
        // Only stock-tracked products can be moved. _transfers is non-null here because
        // CanMoveStock is false without it.
        if (row is null || !CanMoveStock || !row.Product.TracksStock) return;
        _transfers!.Open(new TransferRequest(row.Product.Id, null, null));
    }

    public bool CanManageProducts => _session.Can("catalog.manage");
    public bool CanSeeCost => _session.Can("costs.view");

    /// <summary>Flat grid of loaded products (empty until <see cref="InitializeAsync"/>).</summary>
    public ObservableCollection<ProductRow> Products { get; }
    public ObservableCollection<Category> Categories { get; }

    public ObservableCollection<SortOption> SortOptions { get; }

    /// <summary>
    /// SearchText, SelectedSort, OnlyLowStock and OnlySupplies are the filters handed to AutoReload
    /// and checked by CanReorder. Their generated change hooks near the end of the class refresh
    /// the reorder state.
    /// </summary>
    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private SortOption? _selectedSort;
    [ObservableProperty] private bool _onlyLowStock;
    [ObservableProperty] private string _errorMessage = string.Empty;
    [ObservableProperty] private string _baseCurrencyCode = string.Empty;
    [ObservableProperty] private bool _onlySupplies;

    public bool ShouldOpenAddDialogOnLoad { get; set; }

    /// <summary>
    /// Categories, base currency and sort options are filled before MarkInitialized and the first
    /// ResetAndLoadAsync. IsLoading is cleared in the finally block even when a repository call
    /// throws.
    /// </summary>
    public async Task InitializeAsync()
    {
        IsLoading = true;
        try
        {
            IReadOnlyList<Category> categories = await _categoryRepo.GetAllAsync(_session.OrganizationId);
            Categories.Clear();
            foreach (Category category in categories) Categories.Add(category);

            Currency? baseCurrency = await _currencyRepo.GetBaseAsync(_session.OrganizationId);
            // The code is empty when the organization has no base currency. It feeds money
            // formatting in the printable listing.
            BaseCurrencyCode = baseCurrency?.Code ?? string.Empty;

            SortOptions.Clear();
            // Quien define la posición no la ordena.
            SortOptions.Add(new SortOption("display", Loc.Get("Str_Products_SortPosOrder"), false));
            SortChoices.AddBoth(SortOptions, Loc, "name", "Str_Common_SortFieldName", SortKind.Text);
            SortChoices.AddBoth(SortOptions, Loc, "createdAt", "Str_Common_SortFieldCreated", SortKind.Date);
            SortChoices.AddBoth(SortOptions, Loc, "minStock", "Str_Common_SortFieldMinStock", SortKind.Number);
            // The first option, the position order keyed "display", is the default and the only
            // sort under which CanReorder can be true.
            SelectedSort = SortOptions[0];

            AutoReload(nameof(SearchText), nameof(SelectedSort), nameof(OnlyLowStock), nameof(OnlySupplies));

            // Without a viewing location no subscription is made, and stock is summed across all
            // locations.
            if (_viewing is not null)
            {
                await _viewing.LoadAsync();
                // The handler checks _closed because a notification can arrive after Dispose. The
                // reload is started without awaiting it.
                _placeHandler = () => { if (!_closed) ResetAndLoadAsync(); };
                _viewing.Subscribe(_placeHandler);
            }

            MarkInitialized();
            await ResetAndLoadAsync();
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void SelectCategory(Category? category)
    {
        // A null category selects all categories.
        _selectedCategoryId = category?.Id;
        // Ordenar supone ver toda la familia: con un filtro aplicado no hay orden que asentar.
        RefreshReorderAvailability();
        ResetAndLoadAsync();
    }

    /// <summary>
    /// Assigning through the generated setter runs OnOnlyLowStockChanged, just as a user toggle
    /// would.
    /// </summary>
    public void ApplyLowStockFilter() => OnlyLowStock = true;

    /// <summary>
    /// Returns how many rows this call loaded and the total matching count. The low-stock filter
    /// takes a separate in-memory path because lowness is computed here from summed stock against
    /// MinStock.
    /// </summary>
    protected override async Task<(int Loaded, int Total)> LoadPageAsync(int skip, bool append)
    {
        if (OnlyLowStock)
            return await LoadLowStockPageAsync(skip, append);

        // The second argument is true when the search box is blank. The supplies filter is passed
        // as true only when the flag is on, and as null rather than false otherwise. Sort field
        // and direction come from SelectedSort, defaulting to ascending.
        PagedResult<Product> result = await _productRepo.GetPageAsync(
            _session.OrganizationId, skip, PageSize, string.IsNullOrWhiteSpace(SearchText), SearchText, _selectedCategoryId,
            SelectedSort?.Value, SelectedSort?.Descending ?? false, OnlySupplies ? true : null);

        List<ProductRow> rows = await BuildRowsAsync(result.Items);

        // A fresh load (append false) clears the grid first. With append, the next page is added
        // below the existing rows.
        if (!append) Products.Clear();
        foreach (ProductRow row in rows) Products.Add(row);
        return (rows.Count, result.TotalCount);
    }

    /// <summary>
    /// Low-stock filter metadata: the low count comes from one catalog query plus batched stocks
    /// (no lot enumeration, no deserialization of every stock-tracked product).
    /// </summary>
    private async Task<(int Loaded, int Total)> LoadLowStockPageAsync(int skip, bool append)
    {
        // Loads the whole catalog, then narrows it in memory to stock-tracked products, then by
        // category, supplies and search.
        IEnumerable<Product> source = await _productRepo.GetAllAsync(_session.OrganizationId, string.IsNullOrWhiteSpace(SearchText));
        source = source.Where(p => p.TracksStock);

        if (_selectedCategoryId is { } categoryId)
            source = source.Where(p => p.CategoryId == categoryId);

        if (OnlySupplies)
            source = source.Where(p => p.IsSupply);

        // Search matches the name or the barcode, ignoring case. A null barcode is treated as
        // empty, so such a product can match only through its name.
        if (!string.IsNullOrWhiteSpace(SearchText))
            source = source.Where(p => p.Name.Contains(SearchText, StringComparison.OrdinalIgnoreCase)
                                      || (p.Barcode ?? "").Contains(SearchText, StringComparison.OrdinalIgnoreCase));

        List<Product> ordered = source.OrderBy(p => p.Name).ToList();
        // Stocks for every candidate come in one batch. Products with no movements are absent from
        // the map and count as 0.
        IReadOnlyDictionary<Guid, decimal> stocks = await StocksAsync(ordered.Select(p => p.Id).ToList());

        // The test is strictly below MinStock. A product with MinStock 5 and no movements (stock
        // 0) is low. One with MinStock 0 and stock 0 is not.
        List<Product> low = ordered
            .Where(p => (stocks.GetValueOrDefault(p.Id)) < p.MinStock)
            .ToList();

        // Paging happens after filtering. With 120 low products and a page size of 50, skip 100
        // yields 20 rows, and the method returns (20, 120).
        List<Product> page = low.Skip(skip).Take(PageSize).ToList();
        List<ProductRow> rows = await BuildRowsAsync(page);

        if (!append) Products.Clear();
        foreach (ProductRow row in rows) Products.Add(row);
        return (rows.Count, low.Count);
    }

    /// <summary>
    /// Resolves stock, cost, last price and thumbnails in batch — the grid's single path — and
    /// paints every row once the data is known, so nothing flashes at zero and nothing needs a
    /// later refresh to fill itself in.
    /// </summary>
    private async Task<List<ProductRow>> BuildRowsAsync(IReadOnlyList<Product> products)
    {
        // An empty page returns at once, without any repository calls.
        if (products.Count == 0) return [];

        Guid organizationId = _session.OrganizationId;
        List<Guid> ids = products.Select(p => p.Id).ToList();

        // Each lookup is one batch keyed by product id, so a page costs the same number of queries
        // whatever its row count. Thumbnails are fetched only for uncached ids.
        IReadOnlyDictionary<Guid, decimal> stocks = await StocksAsync(ids);
        IReadOnlyDictionary<Guid, CostSheet> sheets = await _costSheetRepo.GetCurrentByProductsAsync(organizationId, ids);
        // The cost margin formula is resolved even when costs are hidden. Cost resolution itself
        // runs only with costs.view; otherwise the empty map leaves every row's cost null.
        CostMarginFormula formula = await _newProductFlow.ResolveCostMarginFormulaAsync(organizationId);
        IReadOnlyDictionary<Guid, decimal> costs = CanSeeCost
            ? await _costResolver.ResolveManyAsync(organizationId, ids, formula) : new Dictionary<Guid, decimal>();

        Currency? baseCurrency = await _currencyRepo.GetBaseAsync(organizationId);
        // Without a base currency no prices are resolved, and every row's price is null.
        IReadOnlyDictionary<Guid, decimal> prices = baseCurrency is null
            ? new Dictionary<Guid, decimal>()
            : await _priceResolver.ResolveManyAsync(organizationId, ids, baseCurrency);

        // Only ids the cache reports as missing are fetched. After the cache is primed with what
        // the repository returned, those same ids are passed to MarkAbsent.
        IReadOnlyList<Guid> missingImages = _imageCache.MissingFrom(ids);
        if (missingImages.Count > 0)
        {
            _imageCache.Prime(await _productImageRepo.GetThumbnailsAsync(organizationId, missingImages));
            _imageCache.MarkAbsent(missingImages);
        }

        return products.Select(p =>
        {
            // Untracked products get a null stock, which the printable listing shows as not
            // tracked. Tracked ones default to 0 when they have no movements.
            decimal? stock = p.TracksStock ? stocks.GetValueOrDefault(p.Id) : null;
            CostSheetInfo? sheet = sheets.TryGetValue(p.Id, out CostSheet? s) ? new CostSheetInfo(s.Id) : null;
            // IsLow requires stock tracking; for tracked products it means stock strictly below
            // MinStock. CanSeeCost and CanReorder are captured into each row at build time.
            return new ProductRow(p, stock, p.TracksStock && stock < p.MinStock, sheet,
                costs.TryGetValue(p.Id, out decimal cost) ? cost : null,
                prices.TryGetValue(p.Id, out decimal price) ? price : null, CanSeeCost, CanReorder, _imageCache.Find(p.Id));
        }).ToList();
    }

    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task AddProduct()
    {
        // If the top drawer refuses to close, the command stops before doing any work.
        if (!await _drawerHost.TryCloseTopAsync()) return;
        Guid organizationId = _session.OrganizationId;
        // Currencies are read before the creation flow so the base currency can be picked for the
        // new row's price.
        IReadOnlyList<Currency> currencies = await _currencyRepo.GetAllAsync(organizationId);

        // Categories.Add is passed so a category created inside the flow shows up in the filter
        // list at once.
        Product? result = await _newProductFlow.CreateAsync(
            null,
            Categories.Add,
            false,
            true);
        // A null result means the flow was cancelled, and nothing is added.
        if (result is null) return;

        Currency? baseCurrency = currencies.FirstOrDefault(c => c.IsBase);
        decimal? price = baseCurrency is null ? null : await _priceResolver.ResolveAsync(organizationId, result.Id, baseCurrency);
        // The new row is appended without a reload. Tracked stock starts at 0, so the row is low
        // exactly when MinStock is above 0: MinStock 3 gives IsLow true. Sheet and cost start
        // empty, and a price of 0 or less is shown as none.
        Products.Add(new ProductRow(
            result,
            result.TracksStock ? 0m : null,
            result.TracksStock && result.MinStock > 0m,
            null,
            null,
            price is > 0 ? price : null,
            CanSeeCost,
            CanReorder,
            await ReadThumbnailAsync(organizationId, result.Id)));
        // Keeps the total in step with the appended row, since no reload recounts it.
        TotalCount++;
    }

    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task EditProduct(ProductRow row)
    {
        if (!await _drawerHost.TryCloseTopAsync()) return;
        Guid organizationId = _session.OrganizationId;
        IReadOnlyList<Brand> brands = await _brandRepo.GetAllAsync(organizationId);
        IReadOnlyList<UnitOfMeasure> units = await _unitOfMeasureRepo.GetAllAsync(organizationId);
        // The barcode check excludes the edited product's own id, so keeping its current barcode
        // passes. Categories created from the dialog go through CreateCategoryAsync, which also
        // adds them to the same Categories instance the dialog was given.
        ProductDialogResult? result = await _dialogService.ShowProductDialogAsync(
            organizationId,
            row.Product,
            Categories,
            brands,
            units,
            async barcode => await _newProductFlow.IsBarcodeUniqueAsync(barcode, row.Product.Id),
            _newProductFlow.CreateBrandAsync,
            _newProductFlow.CreateUnitOfMeasureAsync,
            CreateCategoryAsync,
            null,
            false);

        if (result is null) return;

        Product product = result.Product;
        // The product is saved before its pending image is applied. The thumbnail is read after
        // both, so the row picks up the new image.
        await _productRepo.SaveAsync(product);
        await _newProductFlow.ApplyPendingImageAsync(organizationId, product.Id, result.Image);

        // Stock is re-summed only for tracked products, with the same location scope as the grid.
        decimal? stock = product.TracksStock ? (await StocksAsync([product.Id])).GetValueOrDefault(product.Id) : null;

        // Sheet, cost and price carry over from the old row. Only the product, stock, low flag and
        // thumbnail are recomputed.
        ProductRow newRow = row with
        {
            Product = product,
            Stock = stock,
            IsLow = product.TracksStock && stock < product.MinStock,
            Thumbnail = await ReadThumbnailAsync(organizationId, product.Id),
        };
        ReplaceRow(row, newRow);

        await _auditLogger.LogAsync("product.edited", AuditCategory.Data, string.Format(CultureInfo.CurrentCulture, Loc.Get("Str_Audit_ProductEdited"), product.Name), nameof(Product), product.Id);
    }

    /// <summary>Re-reads the cost sheet of a loaded product's row; a product outside the grid is skipped.</summary>
    public async Task RefreshRowForProductAsync(Guid productId)
    {
        ProductRow? row = Products.FirstOrDefault(p => p.Product.Id == productId);
        if (row is not null) await RefreshRowSheetAsync(row);
    }

    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task AdjustPrice(ProductRow? row)
    {
        // Requires catalog.manage. A false result from the price flow leaves the row untouched.
        if (row is null || !CanManageProducts) return;
        Guid organizationId = _session.OrganizationId;
        if (!await _newProductFlow.AdjustPriceAsync(row.Product.Id, row.Product.Name)) return;

        Currency? baseCurrency = await _currencyRepo.GetBaseAsync(organizationId);
        // Only the price is refreshed. A resolved price of 0 or less, or a missing base currency,
        // is stored as null.
        ProductRow newRow = row with
        {
            Price = baseCurrency is null ? null : await _priceResolver.ResolveAsync(organizationId, row.Product.Id, baseCurrency) is > 0 and var p ? p : null,
        };
        ReplaceRow(row, newRow);
    }

    /// <summary>
    /// Single-product version of the thumbnail step in BuildRowsAsync. It fetches only when the
    /// product is uncached, marks it, then returns whatever the cache holds, which may be null.
    /// </summary>
    private async Task<object?> ReadThumbnailAsync(Guid organizationId, Guid productId)
    {
        if (_imageCache.MissingFrom([productId]).Count > 0)
        {
            _imageCache.Prime(await _productImageRepo.GetThumbnailsAsync(organizationId, [productId]));
            _imageCache.MarkAbsent([productId]);
        }
        return _imageCache.Find(productId);
    }

    /// <summary>
    /// Persists through the flow, then adds the category to Categories, so both the filter list and
    /// any open dialog given that collection see it.
    /// </summary>
    private async Task<Category?> CreateCategoryAsync(string name)
    {
        Category newCategory = await _newProductFlow.CreateCategoryAsync(name);
        Categories.Add(newCategory);
        return newCategory;
    }

    /// <summary>
    /// Rows are updated by copying them with with-expressions, and the copy is swapped in at the
    /// same index to keep the grid position. If the old row is no longer in Products, for example
    /// after a reload, the update is dropped.
    /// </summary>
    private void ReplaceRow(ProductRow oldRow, ProductRow newRow)
    {
        int index = Products.IndexOf(oldRow);
        if (index < 0) return;
        Products.RemoveAt(index);
        Products.Insert(index, newRow);
    }

    [RelayCommand]
    private async Task ToggleActive(ProductRow row)
    {
        Product product = row.Product;

        // Title and message depend on the current state: for an active product the dialog confirms
        // deactivation.
        string titleKey = product.Active ? "Str_Products_ConfirmDeactivateTitle" : "Str_Products_ConfirmActivateTitle";
        string messageKey = product.Active ? "Str_Products_ConfirmDeactivateMessage" : "Str_Products_ConfirmActivateMessage";
        // The current Active value is passed as the last ConfirmAsync argument, so that argument
        // differs between deactivation and activation.
        bool confirmed = await _dialogService.ConfirmAsync(Loc.Get(titleKey), Loc.Get(messageKey), Loc.Get("Str_Common_Confirm"), product.Active);
        if (!confirmed) return;

        // The flag flips only after confirmation, and it is saved before the row and the audit
        // entry are updated.
        product.Active = !product.Active;
        await _productRepo.SaveAsync(product);

        // Keep the DTO in sync so a later Edit Save doesn't overwrite the toggle.
        ReplaceRow(row, row with { Product = product });
        // Both the audit event name and its text follow the new state.
        await _auditLogger.LogAsync(product.Active ? "product.activated" : "product.deactivated", AuditCategory.Data, string.Format(CultureInfo.CurrentCulture, Loc.Get(product.Active ? "Str_Audit_ProductActivated" : "Str_Audit_ProductDeactivated"), product.Name), nameof(Product), product.Id);
    }

    [RelayCommand]
    private async Task DeleteProduct(ProductRow row)
    {
        // The product is deleted in the repository first, then its row is removed locally without
        // a reload.
        await _productRepo.DeleteAsync(row.Product.Id);
        Products.Remove(row);
        // Both counters drop by one. With 50 rows loaded and Skip at 50, removing one makes the
        // next page start at 49, so the product that shifted up into that position is not skipped.
        TotalCount--;
        Skip--;
        await _auditLogger.LogAsync("product.deleted", AuditCategory.Data, string.Format(CultureInfo.CurrentCulture, Loc.Get("Str_Audit_ProductDeleted"), row.Product.Name), nameof(Product), row.Product.Id);
    }

    [RelayCommand]
    private async Task AdjustStock(ProductRow row)
    {
        // A denied attempt is written to the audit log under the security category, naming the
        // missing permission, before returning.
        if (!CanAdjustStock)
        {
            await _auditLogger.LogAsync("access.denied", AuditCategory.Security, string.Format(CultureInfo.CurrentCulture, Loc.Get("Str_Audit_AccessDenied"), "inventory.adjust"));
            return;
        }
        Guid organizationId = _session.OrganizationId;

        IReadOnlyList<Lot> lots = await _lotRepo.GetByProductAsync(organizationId, row.Product.Id);
        // Stock is adjusted per lot, so a product with no lots gets an alert and no adjustment
        // dialog.
        if (lots.Count == 0)
        {
            await _dialogService.AlertAsync(Loc.Get("Str_Inventory_NoLotsTitle"), Loc.Get("Str_Inventory_NoLots"), Loc.Get("Str_Common_Understood"));
            return;
        }

        Guid? locationId = null;
        // Only active locations are offered, and the picker appears only when more than one
        // exists. With one or none, locationId stays null.
        if (_locationRepo is not null)
        {
            IReadOnlyList<Location> locations = (await _locationRepo.GetAllAsync(organizationId)).Where(l => l.Active).ToList();
            if (locations.Count > 1)
            {
                var dialog = new ChoiceDialogViewModel(
                    Loc.Get("Str_Inventory_AdjustWhere"),
                    [.. locations.Select(l => new ChoiceOption(l.Id, l.Name))],
                    null);
                bool chosen = await _dialogService.ShowCustomDrawerAsync(Loc.Get("Str_Inventory_AdjustWhere"), dialog, DrawerWidth.Standard);
                // Cancelling, or closing without a choice, ends the command.
                if (!chosen || dialog.Result is not { } chosenId) return;
                locationId = chosenId;
            }
        }

        // Movements stored with Guid.Empty as their location are counted at this default store id.
        Guid defaultStore = DefaultLocation.IdFor(organizationId);
        // Max(0, onHand) is a client floor hiding server state: it clipped the editor's
        // own adjust limit while the check below read unclipped. One sum for both.
        async Task<decimal> OnHandAsync(Guid lotId)
        {
            if (locationId is { } place)
            {
                IReadOnlyList<LotMovement> all = await _movementRepo.GetByLotAsync(lotId);
                return all.Where(m => (m.LocationId == Guid.Empty ? defaultStore : m.LocationId) == place).Sum(m => m.Quantity);
            }
            return await _movementRepo.SumQuantityAsync(lotId);
        }

        // Each lot is offered with its current on-hand, summed one lot at a time.
        var options = new List<LotOption>();
        foreach (Lot lot in lots)
        {
            options.Add(new LotOption(lot.Id, lot.Code, await OnHandAsync(lot.Id)));
        }
        StockAdjustment? adjustment = await _dialogService.ShowStockAdjustDialogAsync(row.Product.Name, options, row.Product.UnitOfMeasure);
        if (adjustment is null) return;

        // On-hand is read again after the dialog, so ResultingStock includes movements recorded in
        // the meantime. With 12 on hand and an adjustment of -5, the movement records 7.
        decimal newOnHand = await OnHandAsync(adjustment.LotId);
        // With no location chosen, the movement is stored with Guid.Empty, which OnHandAsync later
        // counts at the default store.
        await _movementRepo.AddAsync(new LotMovement
        {
            LotId = adjustment.LotId,
            LocationId = locationId ?? Guid.Empty,
            Type = LotMovementType.AdjustmentCorrection,
            Quantity = adjustment.Quantity,
            ResultingStock = newOnHand + adjustment.Quantity,
            UserId = _session.UserId,
            Note = adjustment.Note,
        });
        await _auditLogger.LogAsync("inventory.adjusted", AuditCategory.Data, string.Format(CultureInfo.CurrentCulture, Loc.Get("Str_Audit_StockAdjusted"), row.Product.Name, adjustment.Quantity), nameof(Lot), adjustment.LotId);

        // The row's stock is re-summed through StocksAsync, so it follows the viewing location
        // rather than the location picked for the adjustment.
        decimal stock = (await StocksAsync([row.Product.Id])).GetValueOrDefault(row.Product.Id);
        ReplaceRow(row, row with { Stock = stock, IsLow = stock < row.Product.MinStock });
    }

    [RelayCommand]
    private async Task ShowHistory(ProductRow row)
    {
        Guid organizationId = _session.OrganizationId;
        // Movements, lot codes and user names are gathered so the history dialog can show each
        // movement's lot and who made it.
        IReadOnlyList<LotMovement> movements = await _movementRepo.GetByProductAsync(organizationId, row.Product.Id);
        IReadOnlyList<Lot> lots = await _lotRepo.GetByProductAsync(organizationId, row.Product.Id);
        Dictionary<Guid, string> lotCodes = lots.ToDictionary(l => l.Id, l => l.Code);
        Dictionary<Guid, string> userNames = [];
        // Each distinct user is looked up once. An unknown user is labelled with the not-available
        // string.
        foreach (Guid userId in movements.Select(m => m.UserId).Distinct())
        {
            User? user = await _userRepo.GetByIdAsync(userId);
            userNames[userId] = user?.Name ?? Loc.Get("Str_Common_NA");
        }
        // TypeLabel is passed in to render each movement type.
        await _dialogService.ShowLotMovementHistoryDialogAsync(row.Product.Name, movements, lotCodes, userNames, TypeLabel);
    }

    /// <summary>The wording of our own movement type lives in the UI's dictionaries.</summary>
    private string TypeLabel(LotMovementType type) => Loc.Get(
        type switch
        {
            LotMovementType.Entry => "Str_Inventory_TypeEntry",
            LotMovementType.Sale => "Str_Inventory_TypeSale",
            LotMovementType.Cancellation => "Str_Inventory_TypeCancellation",
            LotMovementType.AdjustmentCorrection => "Str_Inventory_TypeCorrection",
            _ => "Str_Common_NA",
        });

    // Null until the shell registers a host for this screen.
    public event Action<Guid, string>? OpenCostSheetRequested;

    [RelayCommand]
    private void OpenProductCostSheet(ProductRow row)
    {
        // Raised with the product id and name. With no subscriber, nothing happens.
        OpenCostSheetRequested?.Invoke(row.Product.Id, row.Product.Name);
    }

    [RelayCommand]
    private async Task AssignCostSheet(ProductRow row)
    {
        // Only current cost sheets not yet assigned to a product are offered.
        IReadOnlyList<CostSheet> unassigned = await _costSheetRepo.GetUnassignedCurrentAsync(_session.OrganizationId);
        var vm = new AssignCostSheetDialogViewModel(Loc);
        vm.Initialize(unassigned);
        await _dialogService.ShowCustomDrawerAsync(Loc.Get("Str_Products_AssignCostSheet"), vm, DrawerWidth.Standard);
        // A null Result means the drawer was closed without picking a sheet.
        if (vm.Result is null) return;

        // The sheet is assigned by setting ProductId on the chosen sheet and saving it. The row's
        // sheet link is then re-read from the repository.
        vm.Result.ProductId = row.Product.Id;
        await _costSheetRepo.SaveAsync(vm.Result);
        await _auditLogger.LogAsync("cost_sheet.assigned", AuditCategory.Data, string.Format(CultureInfo.CurrentCulture, Loc.Get("Str_Audit_CostSheetAssigned"), vm.Result.Name, row.Product.Name), nameof(CostSheet), vm.Result.Id);

        await RefreshRowSheetAsync(row);
    }

    private async Task RefreshRowSheetAsync(ProductRow row)
    {
        // Only the Sheet field changes. A product without a current sheet gets null.
        CostSheet? sheet = await _costSheetRepo.GetCurrentByProductAsync(row.Product.Id);
        ReplaceRow(row, row with { Sheet = sheet is null ? null : new CostSheetInfo(sheet.Id) });
    }

    // ── Ordering ──

    /// <summary>Quien define la posición no la ordena: con otra referencia no hay una posición que cambiar.</summary>
    public bool CanReorder => SelectedSort?.Value == "display" && string.IsNullOrWhiteSpace(SearchText)
        && _selectedCategoryId == null && !OnlyLowStock && !OnlySupplies && CanManageProducts;

    /// <summary>Avisa cuándo se puede ordenar — un gesto que no existe no tiene por qué recordarse.</summary>
    private void RefreshReorderAvailability()
    {
        // CanReorder is computed, so its change has to be raised by hand whenever one of its
        // inputs changes.
        OnPropertyChanged(nameof(CanReorder));
        // The hint appears only with position order selected, manage permission, and a category,
        // low-stock or supplies filter in the way. Search text blocks reordering without a hint.
        // Display order plus a category shows the hint; display order plus search text alone
        // clears it.
        bool blockedByFilter = SelectedSort?.Value == "display" && CanManageProducts
            && (_selectedCategoryId != null || OnlyLowStock || OnlySupplies);
        // This overwrites ErrorMessage, so an earlier message is cleared whenever a reorder input
        // changes.
        ErrorMessage = blockedByFilter ? Loc.Get("Str_Products_ReorderBlockedHint") : string.Empty;
    }

    /// <summary>
    /// The four generated change hooks send every filter or sort change into the same reorder
    /// check.
    /// </summary>
    partial void OnSearchTextChanged(string value) => RefreshReorderAvailability();

    partial void OnSelectedSortChanged(SortOption? value) => RefreshReorderAvailability();

    partial void OnOnlyLowStockChanged(bool value) => RefreshReorderAvailability();

    partial void OnOnlySuppliesChanged(bool value) => RefreshReorderAvailability();

    [RelayCommand]
    private async Task TogglePin(ProductRow? row)
    {
        // The message is cleared before the permission check, so a denied toggle leaves it empty.
        ErrorMessage = string.Empty;
        if (!CanManageProducts) return;
        var outcome = await _arranger.TogglePinAsync(row!.Product);
        // A non-empty Error from the arranger is shown, and the row is left unchanged.
        if (outcome.Error.Length > 0) { ErrorMessage = outcome.Error; return; }
        // En la posición que el producto tiene: fijar no relocaliza.
        ReplaceRow(row, row with { Product = row.Product });
    }

    [RelayCommand]
    private async Task ReorderRow(RowMoveRequest request)
    {
        // Only moves where both the dragged row and the drop target are product rows are handled.
        if (request.Moved is not ProductRow moved || request.Target is not ProductRow target) return;
        await ApplyMoveAsync(moved, target);
    }

    [RelayCommand]
    private async Task MoveToTop(ProductRow? row)
    {
        // The visible ids and their pinned flags go to PosGridOrder.FirstOfBlock. A null answer
        // ends the command.
        var block = PosGridOrder.FirstOfBlock(VisibleIds(), row!.Product.Id);
        if (block is not { } id) return;
        // El objetivo es una fila que existe, nunca el extremo: si no no se puede
        // decir si entra al bloque fijado o al resto (una sola decisión).
        var target = Products.FirstOrDefault(r => r.Product.Id == id);
        // The target must be a loaded row; otherwise nothing moves.
        if (target is null) return;
        await ApplyMoveAsync(row!, target);
    }

    [RelayCommand]
    private async Task MoveToEnd(ProductRow? row)
    {
        // Mirror of MoveToTop, using LastOfBlock to find the target.
        var block = PosGridOrder.LastOfBlock(VisibleIds(), row!.Product.Id);
        if (block is not { } id) return;
        var target = Products.FirstOrDefault(r => r.Product.Id == id);
        if (target is null) return;
        await ApplyMoveAsync(row!, target);
    }

    /// <summary>Los ids de la página tal como se ven — la referencia de "arriba/abajo del bloque" son los renglones visibles, no la familia entera.</summary>
    private List<(Guid ProductId, bool IsPinned)> VisibleIds() => Products.Select(r => (r.Product.Id, r.Product.IsPinned)).ToList();

    /// <summary>
    /// Shared move path for dragging and for the top and end commands. It refuses whenever
    /// CanReorder is false.
    /// </summary>
    private async Task ApplyMoveAsync(ProductRow moved, ProductRow target)
    {
        ErrorMessage = string.Empty;
        if (!CanReorder) return;
        // When EnsureOrderAsync returns true the grid is reloaded first. Moved and target are then
        // found again by id, because the reload created new row instances; the old rows are kept
        // if an id is not found.
        if (await _arranger.EnsureOrderAsync())
        {
            await ResetAndLoadAsync();
            moved = Products.FirstOrDefault(r => r.Product.Id == moved.Product.Id) ?? moved;
            target = Products.FirstOrDefault(r => r.Product.Id == target.Product.Id) ?? target;
        }
        // The arranger gets the loaded products in grid order and returns the ones it changed. An
        // empty result means nothing moved.
        var changed = await _arranger.ApplyMoveAsync(Products.Select(r => r.Product).ToList(), moved.Product.Id, target.Product.Id);
        if (changed.Count == 0)
        {
            // An empty result between a pinned and an unpinned row gets a specific message. Other
            // empty results stay silent.
            if (moved.Product.IsPinned != target.Product.IsPinned) ErrorMessage = Loc.Get("Str_Products_MoveAcrossPinnedBlocked");
            return;
        }
        // Rows are re-sorted locally with PosGridOrder.Sort, reusing the existing row instances,
        // so a successful move needs no reload.
        var rows = PosGridOrder.Sort(Products.Select(r => r.Product))
            .Select(p => Products.First(r => r.Product.Id == p.Id)).ToList();
        Products.Clear();
        foreach (ProductRow r in rows) Products.Add(r);
    }

    /// <summary>The full filtered set as plain strings. Cost shows only for costs.view.</summary>
    public (IReadOnlyList<string> Headers, IReadOnlyList<IReadOnlyList<string>> Rows) GetPrintableListing()
    {
        // Precio, stock y activo cierran la lista.
        var headers = new List<string> { Loc.Get("Str_Products_ColNameCode"), Loc.Get("Str_Products_Category"), Loc.Get("Str_Products_Brand"), Loc.Get("Str_Products_ColPresentation") };
        // The cost header and the cost cell are both gated by CanSeeCost, which keeps headers and
        // cells aligned: eight columns with cost, seven without.
        if (CanSeeCost) headers.Add(Loc.Get("Str_Products_ColCost"));
        headers.Add(Loc.Get("Str_Products_ColPrice"));
        headers.Add(Loc.Get("Str_Products_ColStock"));
        headers.Add(Loc.Get("Str_Common_Active"));

        // The listing is built from the rows currently loaded in Products.
        var rows = Products.Select(row =>
        {
            var cells = new List<string>
            {
                row.Product.Name, row.Product.Category?.Name ?? "—", row.Product.Brand?.Name ?? "—",
                CatalogTextFormat.Presentation(row.Product.Content, row.Product.UnitOfMeasure?.Abbreviation, CultureInfo.CurrentCulture)
            };
            // Money cells use the base currency code, which is empty when no base currency exists.
            if (CanSeeCost) cells.Add(CatalogTextFormat.Money(row.UnitCost, BaseCurrencyCode, CultureInfo.CurrentCulture));
            cells.Add(CatalogTextFormat.Money(row.Price, BaseCurrencyCode, CultureInfo.CurrentCulture));
            // Untracked products (null stock) print the not-tracked label instead of a quantity.
            cells.Add(row.Stock is { } on ? CatalogTextFormat.Quantity(on, CultureInfo.CurrentCulture) : Loc.Get("Str_Products_StockNotTracked"));
            cells.Add(Loc.Get(row.Product.Active ? "Str_Common_Yes" : "Str_Common_No"));
            return (IReadOnlyList<string>)cells;
        }).ToList();

        return (headers, rows);
    }

    [RelayCommand]
    private void Print()
    {
        (IReadOnlyList<string> headers, IReadOnlyList<IReadOnlyList<string>> rows) = GetPrintableListing();

        // The filter line starts with the current local time, then adds each active filter in
        // turn. The category is added only while its id is still found in Categories.
        var filters = new List<string> { LocalDay.Now.ToString("dd/MM/yyyy HH:mm", CultureInfo.CurrentCulture) };
        if (!string.IsNullOrWhiteSpace(SearchText)) filters.Add(SearchText);
        if (_selectedCategoryId is { } categoryId && Categories.FirstOrDefault(c => c.Id == categoryId)?.Name is { } categoryName)
            filters.Add(categoryName);
        if (OnlyLowStock) filters.Add(Loc.Get("Str_Products_FilterLowStock"));
        if (OnlySupplies) filters.Add(Loc.Get("Str_Products_FilterSupplies"));

        string title = Loc.Get("Str_Products_TabLabel");
        // The pieces are joined with a middle dot. The tab label is the document title and is
        // passed again to Print.
        _printService.Print(ListingPrintDocumentBuilder.Build(title, string.Join(" · ", filters), headers, rows, false), title);
    }
}
