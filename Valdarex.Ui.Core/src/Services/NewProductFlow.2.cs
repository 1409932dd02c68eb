/*
 * Creates a product through the product dialog. CreateAsync loads the organization's categories,
 * brands and units of measure, then opens the dialog with callbacks that check barcode uniqueness
 * and create brands, units and categories as the user asks. It saves the returned product through
 * ProductCreator and then stores or deletes its pending image, dropping the product's entry from
 * the image cache afterwards. On request it finally opens the price adjustment drawer, which needs
 * the catalog.manage permission. New brands, units and categories, and the barcode lookup, all use
 * the session's organization.
 */
using Valdarex.Catalog;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Recipes.Enums;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Views.Products;

namespace Valdarex.Ui.Core.Services;

/// <summary>
/// Values to pre-populate the product form with — see <see cref="NewProductFlow.CreateAsync"/>.
/// </summary>
public sealed record NewProductPrefill(string? Name = null, string? Barcode = null);

/// <summary>
/// Creates a product: shows the product dialog, saves the new product and its pending
/// image, and optionally offers to adjust its price.
/// </summary>
public sealed class NewProductFlow
{
    private readonly IProductRepository _productRepo;
    private readonly ICategoryRepository _categoryRepo;
    private readonly IBrandRepository _brandRepo;
    private readonly IUnitOfMeasureRepository _unitOfMeasureRepo;
    private readonly ISettingsRepository _settingsRepo;
    private readonly IProductImageRepository _productImageRepo;
    private readonly IProductImageCache _imageCache;
    private readonly IDialogService _dialogService;

    private readonly ProductCreator _productCreator;
    private readonly AdjustPriceDialogViewModel _adjustPriceDialog;
    private readonly ILocalizationService _loc;
    private readonly ISessionService _session;

    public NewProductFlow(
        IProductRepository productRepo,
        ICategoryRepository categoryRepo,
        IBrandRepository brandRepo,
        IUnitOfMeasureRepository unitOfMeasureRepo,
        ISettingsRepository settingsRepo,
        IProductImageRepository productImageRepo,
        IProductImageCache imageCache,
        IDialogService dialogService,
        ProductCreator productCreator,
        AdjustPriceDialogViewModel adjustPriceDialog,
        ILocalizationService loc,
        ISessionService session)
    {
        _productRepo = productRepo;
        _categoryRepo = categoryRepo;
        _brandRepo = brandRepo;
        _unitOfMeasureRepo = unitOfMeasureRepo;
        _settingsRepo = settingsRepo;
        _productImageRepo = productImageRepo;
        _imageCache = imageCache;
        _dialogService = dialogService;
        _productCreator = productCreator;
        _adjustPriceDialog = adjustPriceDialog;
        _loc = loc;
        _session = session;
    }

    public bool CanCreate => _productCreator.CanCreate;

    /// <param name="prefill">
    /// Values handed to the product dialog to pre-populate the form with.
    /// </param>
    public async Task<Product?> CreateAsync(
        NewProductPrefill? prefill = null,
        Action<Category>? onCategoryCreated = null,
        bool blocksNavigation = false,
        bool offerPrice = false)
    {
        // Returns null before any repository read or dialog when ProductCreator reports that
        // creation isn't allowed, which is the same result as a dialog that yields nothing.
        if (!CanCreate) return null;

        // The organization id is read once and reused for the three lists, the dialog and the
        // image record.
        var orgId = _session.OrganizationId;
        // The lists are loaded one after another. The units of measure list is also kept for
        // filling in the saved product's UnitOfMeasure further down.
        var categories = await _categoryRepo.GetAllAsync(orgId);
        var brands = await _brandRepo.GetAllAsync(orgId);
        var uoms = await _unitOfMeasureRepo.GetAllAsync(orgId);

        // The barcode check passes null as the excluded id because the product is new, so any
        // existing product with that barcode makes it non-unique. The category callback reports
        // each new category to onCategoryCreated before handing it back to the dialog.
        ProductDialogResult? dialogResult = await _dialogService.ShowProductDialogAsync(
            orgId, null, categories, brands, uoms,
            barcode => IsBarcodeUniqueAsync(barcode, null),
            CreateBrandAsync,
            CreateUnitOfMeasureAsync,
            async name =>
            {
                var category = await CreateCategoryAsync(name);
                onCategoryCreated?.Invoke(category);
                return category;
            },
            prefill,
            blocksNavigation);
        // With no dialog result nothing is saved and null is returned.
        if (dialogResult is null) return null;
        var result = dialogResult.Product;

        // The product is saved first, and the pending image is then stored or removed under
        // result.Id.
        await _productCreator.SaveNewAsync(result);
        await ApplyPendingImageAsync(orgId, result.Id, dialogResult.Image);

        // The product may lack the unit of measure reference; fill it in from the loaded list.
        if (result.UnitOfMeasure is null)
            result.UnitOfMeasure = uoms.FirstOrDefault(u => u.Id == result.UnitOfMeasureId);

        // The drawer opens only after the save. Its outcome is not reflected in the returned
        // product, and AdjustPriceAsync shows nothing when the user lacks catalog.manage.
        if (offerPrice)
            await AdjustPriceAsync(result.Id, result.Name);

        return result;
    }

    public bool CanAdjustPrice => _session.Can("catalog.manage");

    /// <summary>
    /// Shows the price adjustment drawer for the product and returns whether it was applied.
    /// </summary>
    public async Task<bool> AdjustPriceAsync(Guid productId, string productName)
    {
        if (!CanAdjustPrice) return false;
        // The one drawer view model is initialized with this product's id and name before it is
        // shown, so it does not keep the values of a product shown earlier.
        await _adjustPriceDialog.InitializeAsync(productId, productName);
        return await _dialogService.ShowCustomDrawerAsync(_loc.Get("Str_Products_AdjustPriceTitle"), _adjustPriceDialog);
    }

    /// <summary>
    /// A null image does nothing. Remove deletes the stored image. Otherwise non-null Bytes are
    /// saved together with the thumbnail, or with an empty thumbnail when none was given. When
    /// there is neither a removal nor bytes, it returns without touching the cache.
    /// </summary>
    public async Task ApplyPendingImageAsync(Guid organizationId, Guid productId, PendingProductImage? image)
    {
        if (image is null) return;
        if (image.Remove)
            await _productImageRepo.DeleteAsync(productId);
        else if (image.Bytes is { } bytes)
        {
            await _productImageRepo.SaveAsync(new ProductImage
            {
                OrganizationId = organizationId,
                ProductId = productId,
                Bytes = bytes,
                ThumbnailBytes = image.Thumbnail ?? []
            });
        }
        else return;

        // Reached only after a delete or a save, so the cached entry for the product is dropped
        // and the cache reports it as missing again.
        _imageCache.Invalidate(productId);
    }

    /// <summary>
    /// Reads the organization's "cost_margin_formula" setting.
    /// </summary>
    public async Task<CostMarginFormula> ResolveCostMarginFormulaAsync(Guid organizationId)
    {
        // When there is no setting, the payload is null and ParseFormula maps it to FromCost.
        var setting = await _settingsRepo.GetAsync(organizationId, "app", "cost_margin_formula");
        return ParseFormula(setting?.Payload);
    }

    /// <summary>
    /// "margin_on_price" opts into the price-denominated formula, anything else
    /// (including absence) stays cost-first.
    /// </summary>
    public static CostMarginFormula ParseFormula(string? payload) =>
        payload == "margin_on_price" ? CostMarginFormula.MarginOnPrice : CostMarginFormula.FromCost;

    public async Task<Brand> CreateBrandAsync(string name)
    {
        var brand = new Brand { OrganizationId = _session.OrganizationId, Name = name };
        await _brandRepo.SaveAsync(brand);
        return brand;
    }

    public async Task<UnitOfMeasure> CreateUnitOfMeasureAsync(string name, string abbreviation)
    {
        // A null abbreviation becomes empty before QuantityRules.SuggestsDecimals sees it, and
        // that suggestion sets AllowsDecimals on the new unit.
        var uom = new UnitOfMeasure { OrganizationId = _session.OrganizationId, Name = name, Abbreviation = abbreviation ?? string.Empty };
        uom.AllowsDecimals = QuantityRules.SuggestsDecimals(uom.Abbreviation);
        await _unitOfMeasureRepo.SaveAsync(uom);
        return uom;
    }

    public async Task<Category> CreateCategoryAsync(string name)
    {
        var category = new Category { OrganizationId = _session.OrganizationId, Name = name };
        await _categoryRepo.SaveAsync(category);
        return category;
    }

    /// <summary>
    /// Whether no product of the organization holds the barcode, apart from the
    /// product given in <paramref name="excludeProductId"/>.
    /// </summary>
    public async Task<bool> IsBarcodeUniqueAsync(string? barcode, Guid? excludeProductId)
    {
        // Returns true when no product has the barcode, or when the product that has it is
        // excludeProductId. For example, when product A is edited with its barcode unchanged, the
        // lookup finds A and the result stays true. With a null excludeProductId, any match gives
        // false.
        var existing = await _productRepo.GetByBarcodeAsync(_session.OrganizationId, barcode);
        return existing is null || existing.Id == excludeProductId;
    }
}
