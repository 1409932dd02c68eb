/*
 * Drives the dialog for adding or editing one product line of a purchase package. The host calls
 * Initialize with catalog lists and async callbacks for barcode lookup, purchase units, product,
 * supplier and price work, and the view model fills its observable collections from them. Picking
 * a product reloads that product's format list through the purchase-unit callback. If the product
 * already has another row in the package, the dialog switches to editing that row. A baseline
 * snapshot lets HasUnsavedChanges detect edits, and Confirm validates the input before storing a
 * PackageItemFormResult and raising RequestClose(true).
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Valdarex.Catalog;
using Valdarex.Catalog.Entities;
using Valdarex.Inventory;
using Valdarex.Purchasing.Entities;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Mvvm;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Views.Common;
using Valdarex.Ui.Core.Views.Reports;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Valdarex.Ui.Core.Views.Purchases;

/// <summary>ViewModel del diálogo de agregar un producto a una <see cref="Valdarex.Purchasing.Entities.ProductPackage"/>: selección de producto, cantidad, formato, costo y moneda; con lookup por código de barras y registro de formatos nuevos.</summary>
public partial class PackageItemFormDialogViewModel : ObservableObject, IDialogViewModel
{
    private readonly IDialogService dialogService;
    private readonly ILocalizationService loc;
    /// <summary>
    /// Set by Initialize; AddFormat calls it, so Initialize must run before that command is used.
    /// </summary>
    private Func<Product, UnitOfMeasureDraft, Task<UnitOfMeasure>> _createPurchaseUnitAsync = default!;
    /// <summary>
    /// The row being edited, or null when adding. It is excluded from duplicate detection so a row
    /// never counts as a duplicate of itself, and it is replaced when the dialog jumps to another
    /// row of the same product.
    /// </summary>
    private PackageItemRow? _targetRow;
    /// <summary>
    /// True while the code itself sets SelectedProductItem, so the change handler does not treat
    /// that as a user pick, jump to another row or reload formats.
    /// </summary>
    private bool _suppressDuplicateCheck;

    /// <summary>
    /// True when editing a row, including after a jump to an existing row for the picked product.
    /// </summary>
    [ObservableProperty]
    private bool _isEditing;

    [ObservableProperty]
    private ProductPickerItem? _selectedProductItem;

    [ObservableProperty]
    private decimal _purchaseCost;

    [ObservableProperty]
    private Currency? _selectedPurchaseCurrency;

    [ObservableProperty]
    private FormatOption? _selectedFormat;

    [ObservableProperty]
    private Supplier? _selectedSupplier;

    [ObservableProperty]
    private DestinationOption? _selectedDestination;

    [ObservableProperty]
    private DateTime? _manufacturedOn;

    [ObservableProperty]
    private DateTime? _expiresOn;

    [ObservableProperty]
    private bool _showFormatPreview;

    /// <summary>
    /// Set together with ErrorMessage by every validation path and cleared when an action succeeds.
    /// </summary>
    [ObservableProperty]
    private bool _hasError;

    private Func<NewProductPrefill, Task<Product?>>? _createProductAsync;

    [ObservableProperty]
    private ICommand? _addProductCommand;

    /// <summary>
    /// Offered only after a barcode lookup fails while a product-creation callback exists.
    /// </summary>
    [ObservableProperty]
    private bool _canCreateFromBarcode;

    [ObservableProperty]
    private InlineFormViewModel? _supplierForm;

    private Func<string, string?, Task<Supplier>>? _createSupplierAsync;
    /// <summary>
    /// Baseline from CurrentSnapshot. It stays null until the first format load finishes, and
    /// HasUnsavedChanges reports false while it is null.
    /// </summary>
    private string? _snapshot;
    private Func<Guid, string, Task>? _adjustPriceAsync;

    /// <summary>Se dispara cuando el diálogo quiere cerrarse: true = guardar, false = cancelar.</summary>
    public event Action<bool>? RequestClose;

    /// <summary>Solo se ofrece elegir destino cuando hay más de un lugar.</summary>
    public bool ShowDestination => Destinations.Count > 0;

    private async Task AddProductAsync(string? name)
    {
        // Backs AddProductCommand: the text typed in the picker becomes the new product's name,
        // and no barcode is passed.
        await CreateProductAsync(new NewProductPrefill(name, null));
    }

    [RelayCommand]
    private async Task CreateProductFromBarcode()
    {
        if (_createProductAsync is null)
        {
            return;
        }

        // Trimmed so spaces around the typed or scanned code are not kept in the new product's
        // barcode.
        await CreateProductAsync(new NewProductPrefill(null, BarcodeInput.Trim()));
    }

    /// <summary>Registra un producto nuevo sin salir del diálogo y lo deja seleccionado.</summary>
    private async Task CreateProductAsync(NewProductPrefill prefill)
    {
        if (_createProductAsync is null)
        {
            return;
        }

        var created = await _createProductAsync(prefill);
        // Null means product creation was dismissed, so the current selection and barcode text are
        // kept.
        if (created is null)
        {
            return;
        }

        ErrorMessage = string.Empty;
        HasError = false;
        // The new product is flagged as not yet in the purchase and added to the picker before it
        // is selected. Selecting it runs the change handler, which reloads its formats.
        var item = new ProductPickerItem(created, false);
        Products.Add(item);
        CanCreateFromBarcode = false;
        BarcodeMessage = string.Empty;
        BarcodeInput = string.Empty;
        SelectedProductItem = item;
    }

    public Product? SelectedProduct => SelectedProductItem?.Product;

    public PackageItemFormResult? Result { get; private set; }

    /// <summary>
    /// No-op fallbacks used before Initialize replaces them: lookups find nothing, conversion
    /// returns the amount unchanged and no purchase units load.
    /// </summary>
    private Func<string, Task<Product?>> _findProductByBarcodeAsync = _ => Task.FromResult<Product?>(null);
    private Func<decimal, Guid, Guid, Task<decimal>> _convertAmountAsync = (amount, _, _) => Task.FromResult(amount);
    private Func<Product, Task<IReadOnlyList<UnitOfMeasure>>> _loadPurchaseUnitsAsync =
        _ => Task.FromResult<IReadOnlyList<UnitOfMeasure>>(Array.Empty<UnitOfMeasure>());
    /// <summary>
    /// Other rows already in the package; used to flag products and to detect duplicates.
    /// </summary>
    private IReadOnlyList<PackageItemRow> _existingItems = Array.Empty<PackageItemRow>();

    [ObservableProperty]
    private decimal _quantity = 1m;

    public ObservableCollection<DestinationOption> Destinations { get; } = new();

    [ObservableProperty]
    private string _formatPreviewText = string.Empty;

    [ObservableProperty]
    private string _barcodeInput = string.Empty;

    [ObservableProperty]
    private string _barcodeMessage = string.Empty;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    public ObservableCollection<ProductPickerItem> Products { get; } = new();

    public ObservableCollection<Currency> Currencies { get; } = new();

    public ObservableCollection<FormatOption> Formats { get; } = new();

    public ObservableCollection<Supplier> Suppliers { get; } = new();

    public PackageItemFormDialogViewModel(IDialogService dialogService, ILocalizationService loc)
    {
        this.dialogService = dialogService;
        this.loc = loc;
    }

    public void Initialize(
        IReadOnlyList<Product> products,
        IReadOnlyList<Currency> currencies,
        Func<string, Task<Product?>> findProductByBarcodeAsync,
        Func<decimal, Guid, Guid, Task<decimal>> convertAmountAsync,
        Func<Product, Task<IReadOnlyList<UnitOfMeasure>>> loadPurchaseUnitsAsync,
        Func<Product, UnitOfMeasureDraft, Task<UnitOfMeasure>> createPurchaseUnitAsync,
        IReadOnlyList<PackageItemRow> existingItems,
        PackageItemRow? editingRow = null,
        Func<NewProductPrefill, Task<Product?>>? createProductAsync = null,
        SupplierChoices? suppliers = null,
        Func<Guid, string, Task>? adjustPriceAsync = null,
        DestinationChoices? destinations = null,
        Product? preselected = null)
    {
        _adjustPriceAsync = adjustPriceAsync;
        // CanAdjustPrice reads a plain field rather than an observable property, so its change is
        // raised by hand.
        OnPropertyChanged(nameof(CanAdjustPrice));

        _createProductAsync = createProductAsync;
        _createSupplierAsync = suppliers?.CreateAsync;
        // The inline supplier form exists only when a creation callback is given. It trims the
        // name and website, passes an empty website as null, then adds the new supplier and
        // selects it.
        SupplierForm = _createSupplierAsync is null ? null : new InlineFormViewModel(async form =>
        {
            var website = form.Secondary.Trim();
            var created = await _createSupplierAsync(form.Name.Trim(), website.Length == 0 ? null : website);
            Suppliers.Add(created);
            SelectedSupplier = created;
        });
        // Cleared before refilling so that calling Initialize again does not accumulate suppliers.
        Suppliers.Clear();
        foreach (var supplier in suppliers?.Suppliers ?? [])
        {
            Suppliers.Add(supplier);
        }

        // Destino: el primero es definido (aterriza donde se compró); los demás son
        // sobrescrituras para este item. Con un solo lugar, no se ofrece elegir.
        Destinations.Clear();
        if (destinations != null && destinations.Places.Count > 1)
        {
            // The first option has a null Id, meaning the item goes where the purchase goes. With
            // places A and B, the list holds three options: that default, A and B.
            Destinations.Add(new DestinationOption(
                null,
                string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    loc.Get("Str_Purchases_DestinationLikePurchase"),
                    destinations.PurchaseDestinationName)));
            foreach (var place in destinations.Places)
            {
                Destinations.Add(new DestinationOption(place.Id, place.Label));
            }
        }

        // Null when no destinations were added.
        SelectedDestination = Destinations.FirstOrDefault();
        OnPropertyChanged(nameof(ShowDestination));

        // Null when no product-creation callback was given, so the picker offers no add action.
        AddProductCommand = createProductAsync is null ? null : new AsyncRelayCommand<string>(AddProductAsync);
        CanCreateFromBarcode = false;

        _findProductByBarcodeAsync = findProductByBarcodeAsync;
        _convertAmountAsync = convertAmountAsync;
        _loadPurchaseUnitsAsync = loadPurchaseUnitsAsync;
        _createPurchaseUnitAsync = createPurchaseUnitAsync;
        _existingItems = existingItems;
        _targetRow = editingRow;

        Currencies.Clear();
        foreach (var currency in currencies.OrderBy(c => c.Order))
        {
            Currencies.Add(currency);
        }

        // Must run after _existingItems and _targetRow are set, because the in-purchase flags are
        // computed from them.
        RebuildProducts(products);

        IsEditing = editingRow is not null;
        // The initial selection is made under suppression, so loading an edited row or a
        // preselected product cannot trigger a jump to another row.
        _suppressDuplicateCheck = true;
        if (editingRow is not null)
        {
            SelectedProductItem = Products.FirstOrDefault(p => p.Product.Id == editingRow.ProductId);
            LoadRow(editingRow);
        }
        else
        {
            // With no preselected product, no Id matches, so the selection starts empty. The same
            // holds for the default supplier below.
            SelectedProductItem = Products.FirstOrDefault(p => p.Product.Id == preselected?.Id);
            SelectedSupplier = Suppliers.FirstOrDefault(s => s.Id == suppliers?.DefaultSupplierId);
            Quantity = 1m;
            PurchaseCost = 0m;
            ManufacturedOn = null;
            ExpiresOn = null;
            SelectedPurchaseCurrency = Currencies.FirstOrDefault(c => c.IsBase);
        }
        _suppressDuplicateCheck = false;

        BarcodeInput = string.Empty;
        BarcodeMessage = string.Empty;
        ErrorMessage = string.Empty;
        HasError = false;
        Result = null;

        // Not awaited. The format list and baseline snapshot are set once the purchase units
        // arrive, so HasUnsavedChanges stays false until then.
        ReloadFormatsAsync(editingRow, takeBaseline: true);
    }

    /// <summary>Foto de la captura; la comparación evita confirmar por nada.</summary>
    private string CurrentSnapshot()
        => string.Join(
            '|',
            SelectedProductItem?.Product.Id,
            Quantity,
            PurchaseCost,
            SelectedPurchaseCurrency?.Id,
            SelectedFormat?.FormatId,
            SelectedFormat?.UnitsPerFormat,
            BarcodeInput,
            SelectedSupplier?.Id,
            SelectedDestination?.Id,
            ManufacturedOn,
            ExpiresOn);

    /// <summary>
    /// Compares the joined field values with the baseline. For example, changing Quantity from 1 to
    /// 2 reports true, and changing it back to 1 reports false again.
    /// </summary>
    public bool HasUnsavedChanges => _snapshot is not null && _snapshot != CurrentSnapshot();

    /// <summary>Reconstruye los formatos del producto (unidades del catálogo + los que se generen en esta captura) y, al editar, restaura la selección guardada en la fila.</summary>
    private async Task ReloadFormatsAsync(PackageItemRow? restoreFrom = null, bool takeBaseline = false)
    {
        Formats.Clear();
        var productUomName = SelectedProduct?.UnitOfMeasure?.Name;
        // The first entry is the product's own unit: null id, factor 1, labelled with the unit
        // name or a localized fallback. Selecting it means the quantity is in inventory units.
        Formats.Add(new FormatOption(
            null,
            null,
            1m,
            string.IsNullOrWhiteSpace(productUomName) ? loc.Get("Str_Purchases_FormatUnit") : productUomName!,
            QuantityRules.AllowsFraction(SelectedProduct?.UnitOfMeasure)));

        if (SelectedProduct is not null)
        {
            foreach (var uom in await _loadPurchaseUnitsAsync(SelectedProduct))
            {
                // A unit named Box with factor 12 is labelled "Box ×12". The "0.##" format drops
                // trailing zeros, so a factor of 0.5 shows "×0.5".
                Formats.Add(new FormatOption(uom.Id, uom.Name, uom.Factor, $"{uom.Name} ×{uom.Factor:0.##}", uom.AllowsDecimals));
            }
        }

        if (restoreFrom is not null)
        {
            // A null saved id restores the base option. Otherwise both the id and the factor must
            // match, so a unit whose factor changed after the row was saved does not match.
            var match = restoreFrom.FormatId is null
                ? Formats.FirstOrDefault(f => f.FormatId is null)
                : Formats.FirstOrDefault(f => f.FormatId == restoreFrom.FormatId && f.UnitsPerFormat == restoreFrom.UnitsPerFormat);

            if (match is null && restoreFrom.FormatId is not null)
            {
                // El formato guardado ya no está en el catálogo; se conserva al editar.
                match = new FormatOption(
                    restoreFrom.FormatId,
                    restoreFrom.FormatName,
                    restoreFrom.UnitsPerFormat,
                    $"{restoreFrom.FormatName} ×{restoreFrom.UnitsPerFormat:0.##}");
                Formats.Add(match);
            }

            SelectedFormat = match;
        }
        else
        {
            // Adding an item or picking a different product resets the format to the base unit.
            SelectedFormat = Formats[0];
        }

        if (takeBaseline)
        {
            _snapshot = CurrentSnapshot();
        }
    }

    /// <summary>Recalcula las banderas "ya está en la compra" y conserva la selección.</summary>
    private void RebuildProducts(IReadOnlyList<Product> products)
    {
        Products.Clear();
        foreach (var p in products)
        {
            // The product counts as in the purchase when a row other than the one being edited
            // uses it.
            var inPurchase = _existingItems.Any(
                i => i.ProductId == p.Id && (_targetRow is null || i.Id != _targetRow.Id));
            Products.Add(new ProductPickerItem(p, inPurchase));
        }
    }

    private void LoadRow(PackageItemRow row)
    {
        Quantity = row.Quantity;
        PurchaseCost = row.PurchaseCost;
        // Falls back to the base currency if the row's currency is no longer offered.
        var currency = Currencies.FirstOrDefault(c => c.Id == row.PurchaseCurrencyId)
                       ?? Currencies.FirstOrDefault(c => c.IsBase);
        SelectedPurchaseCurrency = currency;
        SelectedSupplier = Suppliers.FirstOrDefault(s => s.Id == row.SupplierId);
        // Falls back to the default destination option, or to null when no destinations are
        // offered.
        SelectedDestination = Destinations.FirstOrDefault(d => d.Id == row.LocationId)
                              ?? Destinations.FirstOrDefault();
        // Saved dates are DateOnly. They are shown as midnight DateTime values for the date
        // pickers.
        ManufacturedOn = row.ManufacturedOn?.ToDateTime(TimeOnly.MinValue);
        ExpiresOn = row.ExpiresOn?.ToDateTime(TimeOnly.MinValue);
    }

    /// <summary>Unidades reales por cada formato seleccionado (el factor en unidades base).</summary>
    private decimal SelectedUnitsPerFormat =>
        SelectedFormat is { UnitsPerFormat: > 0 } format ? format.UnitsPerFormat : 1m;

    [RelayCommand]
    private async Task AddFormat()
    {
        if (SelectedProduct is null)
        {
            ErrorMessage = loc.Get("Str_Purchases_ItemValidationError");
            HasError = true;
            return;
        }

        if (SelectedProduct.UnitOfMeasure is null)
        {
            // A product with no fundamental unit has no unit list to relate the new one to.
            ErrorMessage = loc.Get("Str_Purchases_ProductNeedsUom");
            HasError = true;
            return;
        }

        // The unit dialog is seeded with the product's own unit, so the new format is defined
        // relative to it.
        var draft = await dialogService.ShowUnitOfMeasureDialogAsync([], null, SelectedProduct.UnitOfMeasure);
        if (draft is null)
        {
            return;
        }

        ErrorMessage = string.Empty;
        HasError = false;

        // Se crea un uom de compra relacionado a la unidad de inventario del producto,
        // visible en el catálogo de unidades.
        var uom = await _createPurchaseUnitAsync(SelectedProduct, draft);
        // Built and selected directly instead of reloading, which keeps the rest of the list as it
        // is; selecting it refreshes the preview.
        var option = new FormatOption(uom.Id, uom.Name, uom.Factor, $"{uom.Name} ×{uom.Factor:0.##}", uom.AllowsDecimals);
        Formats.Add(option);
        SelectedFormat = option;
    }

    [RelayCommand]
    private async Task ScanBarcode()
    {
        var code = await dialogService.ShowBarcodeScanDialogAsync();
        // An empty result means the scan was cancelled, so the barcode field is left untouched.
        if (string.IsNullOrWhiteSpace(code))
        {
            return;
        }

        BarcodeInput = code;
        LookupBarcode();
    }

    [RelayCommand]
    private async Task LookupBarcode()
    {
        if (string.IsNullOrWhiteSpace(BarcodeInput))
        {
            return;
        }

        var product = await _findProductByBarcodeAsync(BarcodeInput.Trim());
        if (product is null)
        {
            BarcodeMessage = loc.Get("Str_Purchases_BarcodeNotFound");
            // Creation from the code is offered only when a product-creation callback exists.
            // Editing the barcode text withdraws the offer.
            CanCreateFromBarcode = _createProductAsync is not null;
            return;
        }

        // The product is matched by Id in the picker. A product not listed there is wrapped in a
        // fresh item flagged as not in the purchase. Either way, the selection runs the duplicate
        // check and reloads formats.
        SelectedProductItem = Products.FirstOrDefault(p => p.Product.Id == product.Id) ?? new ProductPickerItem(product, false);
        BarcodeMessage = string.Empty;
        BarcodeInput = string.Empty;
    }

    [RelayCommand]
    private void Confirm()
    {
        // Zero or negative quantities are rejected before the fraction rules are applied.
        if (SelectedProduct is null || Quantity <= 0 || SelectedPurchaseCurrency is null)
        {
            ErrorMessage = loc.Get("Str_Purchases_ItemValidationError");
            HasError = true;
            return;
        }

        // Decimals are allowed according to the selected format, or according to the product's
        // unit when no format is selected.
        var allowsDecimals = SelectedFormat?.AllowsDecimals ?? QuantityRules.AllowsFraction(SelectedProduct.UnitOfMeasure);
        var quantityCheck = QuantityRules.Check(Quantity, allowsDecimals);
        // Any other result of Check lets the quantity through.
        if (quantityCheck is QuantityCheck.MustBeWhole or QuantityCheck.TooPrecise)
        {
            ErrorMessage = loc.Get(quantityCheck == QuantityCheck.MustBeWhole
                ? "Str_Purchases_QuantityMustBeWhole"
                : "Str_Common_QuantityTooPrecise");
            HasError = true;
            return;
        }

        var manufacturedOn = ManufacturedOn is { } mfg ? DateOnly.FromDateTime(mfg) : (DateOnly?)null;
        var expiresOn = ExpiresOn is { } exp ? DateOnly.FromDateTime(exp) : (DateOnly?)null;
        // Lot dates are checked against the local current date. Any result other than Ok maps to
        // its own message key.
        var lotCheck = LotDateRules.Check(manufacturedOn, expiresOn, DateOnly.FromDateTime(LocalDay.Today));
        if (lotCheck != LotDateCheck.Ok)
        {
            ErrorMessage = loc.Get(LotDateMessages.KeyFor(lotCheck));
            HasError = true;
            return;
        }

        // Built only after every check passes. The units per format fall back to 1 when no format
        // is selected or its factor is not positive.
        Result = new PackageItemFormResult(
            SelectedProduct.Id,
            Quantity,
            PurchaseCost,
            SelectedPurchaseCurrency.Id,
            SelectedFormat?.FormatId,
            SelectedFormat?.FormatName,
            SelectedUnitsPerFormat,
            SelectedSupplier?.Id,
            SelectedDestination?.Id,
            manufacturedOn,
            expiresOn);

        // The host reads Result after a close with true.
        RequestClose?.Invoke(true);
    }

    public bool CanAdjustPrice => _adjustPriceAsync is not null && SelectedProduct is not null;

    [RelayCommand]
    private async Task AdjustPrice()
    {
        if (_adjustPriceAsync is null || SelectedProduct is not { } product)
        {
            return;
        }

        // Passes the product's id and name so the price can be adjusted without leaving the
        // dialog.
        await _adjustPriceAsync(product.Id, product.Name);
    }

    [RelayCommand]
    private void Cancel()
    {
        RequestClose?.Invoke(false);
    }

    /// <summary>Si el producto seleccionado está en otra unidad del lote, se salta a editarlo (respetando lo que ya se había capturado).</summary>
    partial void OnSelectedProductItemChanged(ProductPickerItem? value)
    {
        // Both properties derive from the selection, so they are raised on every change, including
        // suppressed ones.
        OnPropertyChanged(nameof(SelectedProduct));
        OnPropertyChanged(nameof(CanAdjustPrice));

        // Clearing the selection or a selection made by code stops here, without reloading
        // formats.
        if (_suppressDuplicateCheck || value is null)
        {
            return;
        }

        // Another row for the same product, not counting the row currently being edited.
        var otherForProduct = _existingItems.FirstOrDefault(
            i => i.ProductId == value.Product.Id && (_targetRow is null || i.Id != _targetRow.Id));

        if (otherForProduct is null)
        {
            // No duplicate, so only the formats are reloaded for the new product, and the format
            // resets to the base unit.
            ReloadFormatsAsync();
            return;
        }

        // Jump: the dialog now edits the existing row. Its saved values overwrite the fields, and
        // its saved format is restored.
        _targetRow = otherForProduct;
        IsEditing = true;
        LoadRow(otherForProduct);
        ReloadFormatsAsync(otherForProduct);

        _suppressDuplicateCheck = true;
        // Flags are rebuilt because _targetRow changed. For example, with rows R1 for product P
        // and R2 for Q, picking P targets R1, and P's flag becomes false. ToList copies the
        // products before Clear empties the collection. The rebuilt items are new instances, so
        // the selection is reassigned under suppression to avoid handling this change again.
        RebuildProducts(Products.Select(p => p.Product).ToList());
        SelectedProductItem = Products.FirstOrDefault(p => p.Product.Id == value.Product.Id);
        _suppressDuplicateCheck = false;
    }

    /// <summary>The per-unit preview shows while a format of more than one unit is picked.</summary>
    private void UpdateFormatPreview() =>
        ShowFormatPreview = SelectedFormat is { UnitsPerFormat: > 1m } && Quantity > 0m;

    /// <summary>
    /// Quantity, cost and format changes all refresh the preview flag. With a ×12 format and
    /// quantity 2 it shows; with quantity 0 or the base unit it hides.
    /// </summary>
    partial void OnQuantityChanged(decimal value) => UpdateFormatPreview();

    partial void OnPurchaseCostChanged(decimal value) => UpdateFormatPreview();

    partial void OnSelectedFormatChanged(FormatOption? value) => UpdateFormatPreview();

    /// <summary>
    /// Any edit of the barcode text withdraws the create-from-barcode offer until another lookup
    /// fails.
    /// </summary>
    partial void OnBarcodeInputChanged(string value) => CanCreateFromBarcode = false;
}
