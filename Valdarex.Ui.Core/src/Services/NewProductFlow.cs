/*
 * Drives the create and edit dialogs for catalogue products and stores what they return.
 * CreateAsync and EditAsync each check the catalog.manage right through ProductCreator, load the
 * organization's categories, brands and units, and open the shared product dialog. The dialog gets
 * callbacks that check barcodes and create brands, units and categories on demand. A returned
 * result is saved through ProductCreator, and its pending image is written with
 * ApplyPendingImageAsync only after that save succeeds. A pack-rule refusal ends the flow with an
 * alert and no image change.
 */
using Valdarex.Catalog;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Views.Products;
using Valdarex.Recipes.Enums;
using Valdarex.Sync;

namespace Valdarex.Ui.Core.Services;

/// <summary>
/// One path that creates or edits a product, regardless of who asked for it.
/// </summary>
/// <remarks>
/// <para>
/// The POS used to carry its own copy of this — <c>NewOrderViewModel.CreateProductAsync</c>
/// — which had quietly stopped matching the catalogue's: its editor had fixed
/// prices but no mass units, tax, image, quantity rules or pack. Creating a
/// product without leaving the sale was exactly the case where the absence of
/// mass units showed. Centralising the create-then-maybe-adjust-the-price
/// sequence makes the divergence impossible rather than merely unseen.
/// </para>
/// <para>
/// The flow delegates to the same collaborators the catalogue does
/// (<see cref="IDialogService"/>, <see cref="ProductCreator"/>,
/// <see cref="AdjustPriceDialogViewModel"/>), so whatever the editor offers is
/// offered here too.
/// </para>
/// </remarks>
public sealed class NewProductFlow
{
    /// <summary>
    /// Every method reads session.OrganizationId when it runs instead of storing it, so each call
    /// follows whichever organization the session holds at that moment.
    /// </summary>
    private readonly IProductRepository productRepo;
    private readonly ICategoryRepository categoryRepo;
    private readonly IBrandRepository brandRepo;
    private readonly IUnitOfMeasureRepository unitOfMeasureRepo;
    private readonly ISettingsRepository settingsRepo;
    private readonly IProductImageRepository productImageRepo;
    private readonly IProductImageCache imageCache;
    private readonly IDialogService dialogService;
    private readonly ProductCreator productCreator;
    private readonly AdjustPriceDialogViewModel adjustPriceDialog;
    private readonly ILocalizationService loc;
    private readonly ISessionService session;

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
        this.productRepo = productRepo;
        this.categoryRepo = categoryRepo;
        this.brandRepo = brandRepo;
        this.unitOfMeasureRepo = unitOfMeasureRepo;
        this.settingsRepo = settingsRepo;
        this.productImageRepo = productImageRepo;
        this.imageCache = imageCache;
        this.dialogService = dialogService;
        this.productCreator = productCreator;
        this.adjustPriceDialog = adjustPriceDialog;
        this.loc = loc;
        this.session = session;
    }

    /// <summary>Whether this session may create products.</summary>
    public bool CanCreate => productCreator.CanCreate;

    /// <summary>
    /// Shows the product editor in create mode, persists the result and, when
    /// <paramref name="offerPrice"/> is set, offers to put prices on it.
    /// </summary>
    /// <param name="prefill">
    /// Candidate values to start from. Suggestions only — fields the editor
    /// already carries are confirmed rather than overwritten.
    /// </param>
    /// <param name="onCategoryCreated">
    /// Invoked with a category created from inside the editor, so the caller's
    /// own list of categories can include it.
    /// </param>
    /// <param name="blocksNavigation">
    /// Passed through to <see cref="IDialogService.ShowProductDialogAsync"/>;
    /// set it when the cashier must commit or discard the product.
    /// </param>
    /// <param name="offerPrice">
    /// Whether to open the price dialog once the product exists. The POS does;
    /// the catalogue, which has its own sale-price field and its own Price
    /// button, does not.
    /// </param>
    /// <returns>The saved product, or null when nothing was created.</returns>
    public async Task<Product?> CreateAsync(
        NewProductPrefill? prefill = null,
        Action<Category>? onCategoryCreated = null,
        bool blocksNavigation = false,
        bool offerPrice = false)
    {
        // Checked before any repository read, so a session without the right costs no queries and
        // never sees the dialog.
        if (!CanCreate)
        {
            return null;
        }

        var orgId = session.OrganizationId;
        // The three lists are fetched one after another and handed to the dialog as its choices; a
        // brand, unit or category created inside the dialog goes through the callbacks below
        // instead.
        var categories = await categoryRepo.GetAllAsync(orgId);
        var brands = await brandRepo.GetAllAsync(orgId);
        var uoms = await unitOfMeasureRepo.GetAllAsync(orgId);

        var dialogResult = await dialogService.ShowProductDialogAsync(
            orgId,
            existing: null,
            categories,
            brands,
            uoms,
            isBarcodeUniqueAsync: barcode => IsBarcodeUniqueAsync(barcode, excludeProductId: null),
            createBrandAsync: CreateBrandAsync,
            createUnitOfMeasureAsync: CreateUnitOfMeasureAsync,
            createCategoryAsync: async name =>
            {
                // The category is persisted first and only then passed to onCategoryCreated, so
                // the caller's list never gains a category whose save threw.
                var created = await CreateCategoryAsync(name);
                onCategoryCreated?.Invoke(created);
                return created;
            },
            prefill,
            blocksNavigation);

        // Null means the cashier cancelled. Nothing about the product was written, though any
        // brand, unit or category created from inside the dialog was already saved on the spot.
        if (dialogResult is null)
        {
            return null;
        }

        var result = dialogResult.Product;
        // The save comes before the image on purpose. If it throws the pack-rule exception, the
        // catch returns and ApplyPendingImageAsync is never reached, so no image is stored for a
        // product that does not exist. Any other exception propagates to the caller.
        try
        {
            await productCreator.SaveNewAsync(result);
        }
        catch (ProductPackRuleException ex)
        {
            // A direct save is the same path the catalogue uses, and the
            // database rightly refuses what the repository rejects. The dialog
            // has already closed, so the most it can do is tell the cashier —
            // who keeps the cart either way — why nothing was created.
            await SayPackRuleAsync(ex);
            return null;
        }
        // Runs with result.Id only after the save has completed, so the image row points at a
        // stored product.
        await ApplyPendingImageAsync(orgId, result.Id, dialogResult.Image);

        // The dialog may return the product with only UnitOfMeasureId set. Filling the navigation
        // from the list loaded above lets the caller show the unit, such as its abbreviation,
        // without another query. When nothing in that list matches, it stays null.
        if (result.UnitOfMeasure is null)
        {
            result.UnitOfMeasure = uoms.FirstOrDefault(
                u => u.Id == result.UnitOfMeasureId);
        }

        if (offerPrice)
        {
            // Runs after the save because the price drawer is initialised from the product's Id.
            // Its answer does not change the return value, so the product comes back even when no
            // price is set.
            await AdjustPriceAsync(result.Id, result.Name);
        }

        return result;
    }

    /// <summary>
    /// Opens the editor on an existing product and saves what it returns.
    /// </summary>
    /// <remarks>
    /// The twin of <see cref="CreateAsync"/>, and the same strictness: when
    /// this session may not edit, the result is null rather than an exception —
    /// the caller has a button that decided otherwise, but the guard lives here
    /// because this is the <em>save</em> path, and one path that refuses is
    /// worth more than every caller remembering to ask.
    /// </remarks>
    /// <param name="productId">The product to edit.</param>
    /// <returns>The saved product, or null when nothing was changed.</returns>
    public async Task<Product?> EditAsync(Guid productId)
    {
        Product? product;
        // The assignment inside the condition runs only once the right is confirmed, so without it
        // the product is never read. A missing product ends the call the same way as a refusal.
        if (!CanCreate || (product = await productRepo.GetByIdAsync(productId)) is null)
        {
            return null;
        }

        var orgId = session.OrganizationId;
        // The dialog receives the loaded product itself. Excluding product.Id from the barcode
        // check lets it keep its own barcode while another product's barcode is still refused. No
        // prefill, category callback or price step applies to an edit.
        var dialogResult = await dialogService.ShowProductDialogAsync(
            orgId,
            product,
            await categoryRepo.GetAllAsync(orgId),
            await brandRepo.GetAllAsync(orgId),
            await unitOfMeasureRepo.GetAllAsync(orgId),
            isBarcodeUniqueAsync: barcode => IsBarcodeUniqueAsync(barcode, excludeProductId: product.Id),
            createBrandAsync: CreateBrandAsync,
            createUnitOfMeasureAsync: CreateUnitOfMeasureAsync,
            createCategoryAsync: CreateCategoryAsync);

        if (dialogResult is null)
        {
            return null;
        }

        return await SaveEditedAsync(dialogResult);
    }

    /// <summary>Saves the result of an edit dialog, applying the pending image.</summary>
    /// <remarks>
    /// Public for the view model, which opens the dialog itself so that it can
    /// tell a cancellation apart from a save — and from the pack rule the
    /// database rejects, which is why the save can come back null even when the
    /// dialog did return something.
    /// </remarks>
    /// <returns>The saved product, or null when the database refused it.</returns>
    public async Task<Product?> SaveEditedAsync(ProductDialogResult dialogResult)
    {
        var result = dialogResult.Product;
        try
        {
            await productCreator.SaveEditedAsync(result);
        }
        catch (ProductPackRuleException ex)
        {
            // The same path as a fresh save, so the same strictness: the dialog
            // has closed and kept what was typed, and the only thing left to do
            // is say why nothing was stored. The pending image is left untouched
            // for the same reason — it was never applied.
            await SayPackRuleAsync(ex);
            return null;
        }
        // Takes the organization from the session, just as CreateAsync uses the value it passed to
        // the dialog.
        await ApplyPendingImageAsync(session.OrganizationId, result.Id, dialogResult.Image);

        return result;
    }

    /// <summary>
    /// Explains why a pack was refused. A dialog rather than the view: both
    /// callers are view models, and neither has a page of its own to put a
    /// message in.
    /// </summary>
    private Task SayPackRuleAsync(ProductPackRuleException ex) =>
        dialogService.AlertAsync(
            loc.Get("Str_Product_PackSection"),
            loc.Get(ProductPackMessages.KeyOf(ex.Error)),
            loc.Get("Str_Common_Understood"));

    #region Price

    /// <summary>Whether this session may put or change sale prices.</summary>
    public bool CanAdjustPrice => session.Can("catalog.manage");

    /// <summary>
    /// Opens the adjust-price drawer for one product.
    /// </summary>
    /// <returns>Whether any price changed.</returns>
    public async Task<bool> AdjustPriceAsync(Guid productId, string productName)
    {
        // Uses the same catalog.manage right as CanCreate, checked again because the method is
        // public and callable on its own. A refusal reads as no price changed.
        if (!CanAdjustPrice)
        {
            return false;
        }

        // The drawer's view model is a single instance held by this flow and reused on every call,
        // so it must be loaded with this product before the drawer shows it.
        await adjustPriceDialog.InitializeAsync(productId, productName);
        // The drawer's own boolean is returned unchanged as whether a price changed.
        return await dialogService.ShowCustomDrawerAsync(
            loc.Get("Str_Products_AdjustPriceTitle"),
            adjustPriceDialog,
            DrawerWidth.Standard);
    }

    #endregion

    #region Image

    /// <summary>
    /// Persists the editor's image pick. Kept on the flow so create and edit
    /// cannot disagree about what a pending image means.
    /// </summary>
    public async Task ApplyPendingImageAsync(
        Guid organizationId,
        Guid productId,
        PendingProductImage? image)
    {
        // Null means the editor left the image alone, so neither the store nor the cache is
        // touched.
        if (image is null)
        {
            return;
        }

        // Remove is tested first, so a pick that both asks for removal and carries bytes deletes
        // the image.
        if (image.Remove)
        {
            await productImageRepo.DeleteAsync(productId);
        }
        else if (image.Bytes is { } bytes)
        {
            // A missing thumbnail is stored as an empty array rather than null.
            await productImageRepo.SaveAsync(new ProductImage
            {
                OrganizationId = organizationId,
                ProductId = productId,
                Bytes = bytes,
                ThumbnailBytes = image.Thumbnail ?? []
            });
        }
        else
        {
            // An imageless create: there is nothing to store, and - unlike an
            // edit - nothing cached either.
            return;
        }

        // Reached only after a delete or a save, so the cache drops this product's image exactly
        // when the stored one changed.
        imageCache.Invalidate(productId);
    }

    /// <summary>
    /// Reads the cost-margin formula preference.
    /// </summary>
    /// <remarks>
    /// One place rather than one per caller: the POS used to carry the same
    /// five lines inside its create path, and the parse silently falls back to
    /// cost-plus so a missing or unreadable row can never turn a suggestion
    /// into a refusal.
    /// </remarks>
    public async Task<CostMarginFormula> ResolveCostMarginFormulaAsync(Guid organizationId)
    {
        var setting = await settingsRepo.GetAsync(
            organizationId, "app", "cost_margin_formula");
        // A missing row yields a null payload, which ParseFormula turns into markup on cost. The
        // comparison is exact and case-sensitive: "margin_on_price" gives MarginOnPrice, while
        // "Margin_On_Price" or null gives MarkupOnCost.
        return ParseFormula(setting?.Payload);
    }

    /// <summary>Maps a stored preference to a formula.</summary>
    public static CostMarginFormula ParseFormula(string? payload) =>
        payload == "margin_on_price"
            ? CostMarginFormula.MarginOnPrice
            : CostMarginFormula.MarkupOnCost;

    #endregion

    #region Creators

    /// <summary>Creates a brand and immediately persists it.</summary>
    public async Task<Brand> CreateBrandAsync(string name)
    {
        // Saved as soon as it is created, independent of the dialog's outcome, so cancelling the
        // product dialog afterwards leaves the brand stored.
        var brand = new Brand
        {
            OrganizationId = session.OrganizationId,
            Name = name
        };
        await brandRepo.SaveAsync(brand);
        return brand;
    }

    /// <summary>Creates a unit of measure and immediately persists it.</summary>
    public async Task<UnitOfMeasure> CreateUnitOfMeasureAsync(string name, string abbreviation)
    {
        // A null abbreviation is stored as an empty string, so QuantityRules.SuggestsDecimals
        // always receives a non-null value.
        var uom = new UnitOfMeasure
        {
            OrganizationId = session.OrganizationId,
            Name = name,
            Abbreviation = abbreviation ?? string.Empty
        };
        // kg/g/L/mL/oz/lb -> continuous; others -> discrete (whole) by default.
        uom.AllowsDecimals = QuantityRules.SuggestsDecimals(uom.Abbreviation);
        await unitOfMeasureRepo.SaveAsync(uom);
        return uom;
    }

    /// <summary>Creates a category and immediately persists it.</summary>
    public async Task<Category> CreateCategoryAsync(string name)
    {
        // Persisted immediately, like brands and units. In CreateAsync the wrapper then forwards
        // the result to onCategoryCreated.
        var category = new Category
        {
            OrganizationId = session.OrganizationId,
            Name = name
        };
        await categoryRepo.SaveAsync(category);
        return category;
    }

    #endregion

    #region Validation

    /// <summary>
    /// Whether a barcode may be used, judged the same way the catalogue judges it.
    /// </summary>
    /// <remarks>
    /// The POS used to hand the dialog its own <c>true</c> here, so "new order"
    /// could produce a second product carrying the barcode of an existing one,
    /// which then failed later in <c>DbUpdateException</c> when the unique index
    /// refused it. The catalogue's <c>GetByBarcodeAsync</c> filter is
    /// organization-scoped, so sharing a barcode across organizations is still
    /// allowed — the check is about <em>this</em> organization's shelves, not
    /// the whole database.
    /// </remarks>
    public async Task<bool> IsBarcodeUniqueAsync(string? barcode, Guid? excludeProductId)
    {
        var existing = await productRepo.GetByBarcodeAsync(
            session.OrganizationId, barcode);

        // A match counts as free only when it is the product being edited. For example, editing
        // product A with its barcode unchanged finds A and returns true; in create mode
        // excludeProductId is null, so any match returns false.
        return existing is null || existing.Id == excludeProductId;
    }

    #endregion
}
