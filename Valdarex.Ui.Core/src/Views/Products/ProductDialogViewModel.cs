/*
 * Drives the product create and edit form. Initialize copies the category, brand and unit lists
 * into observable collections, fills the fields from an existing product or a prefill, and records
 * a baseline snapshot. AttachPacksAsync can later add the packs section and takes the baseline
 * again. Dirty tracking compares a value-equal record of every field, plus a separate map of mute
 * toggles, against those baselines. Confirm checks name, content, barcode uniqueness and pack
 * rules in that order, writes the fields onto the existing product or a new one, sets Result and
 * raises RequestClose(true), leaving persistence to the caller.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Collections.Generic;
using Valdarex.Catalog;
using Valdarex.Catalog.Entities;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Mvvm;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Services.Notifications;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Valdarex.Ui.Core.Views.Products;

/// <summary>
/// Backing ViewModel for the product create/edit dialog. On confirmation it
/// produces a (possibly new) <see cref="Product"/> snapshot; the caller persists it.
/// </summary>
public partial class ProductDialogViewModel : ObservableObject, IDialogViewModel
{
    private readonly ILocalizationService loc;
    private readonly IDialogService dialogService;
    private readonly IProductImageEncoder imageEncoder;
    private readonly IFilePicker filePicker;

    /// <summary>
    /// Nested inline forms (quick-add Brand / Category / Unit of measure) are owned here: the dialog
    /// VM is the one place that already holds every dictionary as a mutable
    /// collection, and persisting a child must refresh its parent's selectable
    /// pool before the fresh row is bound into it.
    /// </summary>
    private readonly InlineFormGroup _inlineForms = new();

    /// <summary>
    /// Assigning this list also replaces _muteSnapshot through OnMuteTogglesChanged, so
    /// MuteTogglesDiffer compares each toggle's IsOn against its value at assignment time, keyed by
    /// AlertKey.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<MuteToggle> _muteToggles = System.Array.Empty<MuteToggle>();
    private Dictionary<string, bool> _muteSnapshot = new();

    /// <summary>
    /// Accepts every barcode until Initialize supplies the real lookup, so a Confirm run before
    /// Initialize never reports a duplicate.
    /// </summary>
    private Func<string, Task<bool>> _isBarcodeUniqueAsync = _ => Task.FromResult(true);

    /// <summary>
    /// Initialize rebuilds these pools, and the inline forms append each row they create, so a new
    /// row can be selected at once.
    /// </summary>
    public ObservableCollection<Category> Categories { get; } = new();
    public ObservableCollection<Brand> Brands { get; } = new();
    public ObservableCollection<UnitOfMeasure> UnitsOfMeasure { get; } = new();

    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private string _barcode = string.Empty;
    [ObservableProperty] private string _description = string.Empty;
    [ObservableProperty] private string _content = string.Empty;
    /// <summary>
    /// The default "5" matches the 5m fallback used by Initialize and by Confirm when MinStock
    /// fails to parse.
    /// </summary>
    [ObservableProperty] private string _minStock = "5";
    [ObservableProperty] private bool _isSupply;

    [ObservableProperty] private bool _doesNotTrackStock;
    [ObservableProperty] private Category? _selectedCategory;
    [ObservableProperty] private Brand? _selectedBrand;
    [ObservableProperty] private UnitOfMeasure? _selectedUnitOfMeasure;

    [ObservableProperty] private string _errorMessage = string.Empty;
    [ObservableProperty] private bool _hasError;
    [ObservableProperty] private bool _isSaving;
    [ObservableProperty] private object? _imagePreview;

    public ProductDialogViewModel(
        ILocalizationService loc,
        IDialogService dialogService,
        IProductImageEncoder imageEncoder,
        IFilePicker filePicker)
    {
        this.loc = loc;
        this.dialogService = dialogService;
        this.imageEncoder = imageEncoder;
        this.filePicker = filePicker;

        // Each handler calls a create delegate that only Initialize assigns, so a form must not be
        // submitted before Initialize has run.
        BrandForm = _inlineForms.Add(async form =>
        {
            var created = await _createBrandAsync!(form.Name.Trim());
            // The row is added to the pool before it is selected, so the picker bound to Brands
            // already contains the item it is asked to show.
            Brands.Add(created);
            SelectedBrand = created;
        });

        CategoryForm = _inlineForms.Add(async form =>
        {
            var created = await _createCategoryAsync!(form.Name.Trim());
            Categories.Add(created);
            SelectedCategory = created;
        });

        UnitOfMeasureForm = _inlineForms.Add(async form =>
        {
            // A blank abbreviation is passed as null and any other is trimmed: "  " becomes null,
            // and " kg " becomes "kg".
            var abbreviation = string.IsNullOrWhiteSpace(form.Secondary) ? null : form.Secondary.Trim();
            var created = await _createUnitOfMeasureAsync!(form.Name.Trim(), abbreviation);
            UnitsOfMeasure.Add(created);
            SelectedUnitOfMeasure = created;
        });
    }

    public event Action<bool>? RequestClose;

    /// <summary>Form baseline taken once existing data is wired, so the shell's unsaved-changes guard only triggers on real edits. Null until initialized.</summary>
    private ProductFormSnapshot? _snapshot;

    /// <summary>
    /// Being a record, it has value equality, so the != in HasUnsavedChanges compares field by
    /// field. Renaming a product and then restoring the old name therefore counts as clean again.
    /// </summary>
    private sealed record ProductFormSnapshot(
        string Name, string Barcode, string Description, string Content, string MinStock,
        bool IsSupply, bool DoesNotTrackStock, Guid? CategoryId, Guid? BrandId,
        Guid? UnitOfMeasureId, int ImageRevision, Guid? PackOfProductId, string UnitsPerPack);

    /// <summary>Field values projected for both the initial baseline and the dirty comparison; must cover every form field to catch all edits.</summary>
    private ProductFormSnapshot CurrentSnapshot() => new(
        Name, Barcode, Description, Content, MinStock, IsSupply, DoesNotTrackStock,
        SelectedCategory?.Id, SelectedBrand?.Id, SelectedUnitOfMeasure?.Id, ImageRevision,
        Packs?.SelectedParent?.Id, Packs?.UnitsPerPack ?? string.Empty);

    /// <summary>True once any form field diverges from the baseline; back-navigation prompts to discard.</summary>
    public bool HasUnsavedChanges => _snapshot != null && (_snapshot != CurrentSnapshot() || MuteTogglesDiffer());

    /// <summary>
    /// Mute toggles live outside the form snapshot, so they are compared against
    /// their own baseline, taken whenever the toggle list is assigned.
    /// </summary>
    private bool MuteTogglesDiffer()
        => MuteToggles.Any(t => !_muteSnapshot.TryGetValue(t.AlertKey, out var initial) || initial != t.IsOn);

    /// <summary>
    /// The baseline is retaken on every assignment, so newly assigned toggles never count as edits;
    /// only later flips of IsOn do.
    /// </summary>
    partial void OnMuteTogglesChanged(IReadOnlyList<MuteToggle> value)
    {
        _muteSnapshot = value.ToDictionary(t => t.AlertKey, t => t.IsOn);
    }

    /// <summary>Inline create-on-the-fly forms. Commands and open state live
    /// there; this VM only decides what a create does.</summary>
    public InlineFormViewModel BrandForm { get; }
    public InlineFormViewModel CategoryForm { get; }
    public InlineFormViewModel UnitOfMeasureForm { get; }

    public bool IsEdit => _existing != null;

    /// <summary>Sells-in-Packs section; null until <see cref="AttachPacksAsync"/> opts a manageable product in.</summary>
    public ProductPacksSectionViewModel? Packs { get; private set; }

    /// <summary>
    /// Opts the section in (consuming it) only when one was supplied AND the user
    /// may manage products; otherwise the dialog keeps its original, un-packed shape.
    /// </summary>
    public async Task AttachPacksAsync(ProductPacksSectionViewModel section, bool canManage)
    {
        // Unsubscribing the previous section stops a replaced section from still calling
        // OnPackChanged on this dialog.
        if (Packs != null) Packs.Changed -= OnPackChanged;
        Packs = canManage ? section : null;
        OnPropertyChanged(nameof(Packs));

        if (Packs == null) return;

        // _prefill is non-null only for new products, so an edit never preselects a pack parent
        // from a prefill.
        await Packs.InitializeAsync(_organizationId, _existing, _prefill?.PackOfProductId);
        Packs.Changed += OnPackChanged;
        // Runs once so the parent's unit, tracking and supply settings are applied before the
        // baseline below is taken, and these inherited values do not count as unsaved edits.
        OnPackChanged();
        _snapshot = CurrentSnapshot();
    }

    /// <summary>
    /// Falls back to the existing product's own IsPack when no packs section is attached, and a new
    /// product without a section is ordinary.
    /// </summary>
    public bool IsPack => Packs?.IsPack ?? (_existing?.IsPack ?? false);
    public bool IsOrdinary => !IsPack;

    /// <summary>
    /// A pack never tracks its own stock: it is a menu-only line, so alerts only
    /// apply to ordinary products that track stock.
    /// </summary>
    public bool HasStockAlerts => TracksStock && !IsPack;

    private void OnPackChanged()
    {
        // A pack sells in exactly its parent's unit, whole, and is never a supply:
        // adopt both so the saved row already matches what the service will enforce.
        if (Packs?.SelectedParent is { } parent)
        {
            IsSupply = false;
            // Mirrors the parent: if the parent does not track stock, DoesNotTrackStock becomes
            // true.
            DoesNotTrackStock = !parent.TracksStock;
            // If the parent's unit is not in UnitsOfMeasure, the selection is cleared to null
            // rather than kept.
            SelectedUnitOfMeasure = parent.UnitOfMeasureId is { } unitId
                ? UnitsOfMeasure.FirstOrDefault(u => u.Id == unitId)
                : null;
        }
        // Raised even when no parent is selected, so clearing the parent turns the bindings back
        // to the ordinary-product layout.
        OnPropertyChanged(nameof(IsPack));
        OnPropertyChanged(nameof(IsOrdinary));
        OnPropertyChanged(nameof(HasStockAlerts));
    }

    /// <summary>Set after a successful confirm; null when cancelled.</summary>
    public Product? Result { get; private set; }

    private Guid _organizationId;
    private Product? _existing;
    private NewProductPrefill? _prefill;
    private Func<string, Task<Brand>>? _createBrandAsync;
    private Func<string, string, Task<UnitOfMeasure>>? _createUnitOfMeasureAsync;
    private Func<string, Task<Category>>? _createCategoryAsync;

    public void Initialize(
        Guid organizationId,
        Product? existing,
        IReadOnlyList<Category> categories,
        IReadOnlyList<Brand> brands,
        IReadOnlyList<UnitOfMeasure> unitsOfMeasure,
        Func<string, Task<bool>> isBarcodeUniqueAsync,
        Func<string, Task<Brand>> createBrandAsync,
        Func<string, string?, Task<UnitOfMeasure>> createUnitOfMeasureAsync,
        Func<string, Task<Category>> createCategoryAsync,
        NewProductPrefill? prefill = null)
    {
        _organizationId = organizationId;
        _existing = existing;
        // A prefill only applies to new products; when editing it is dropped, and the pack and
        // category lookups that read _prefill ignore it.
        _prefill = existing is null ? prefill : null;
        _isBarcodeUniqueAsync = isBarcodeUniqueAsync;
        _createBrandAsync = createBrandAsync;
        _createUnitOfMeasureAsync = createUnitOfMeasureAsync;
        _createCategoryAsync = createCategoryAsync;

        Categories.Clear();
        foreach (var c in categories) Categories.Add(c);
        Brands.Clear();
        foreach (var b in brands) Brands.Add(b);
        UnitsOfMeasure.Clear();
        foreach (var u in unitsOfMeasure) UnitsOfMeasure.Add(u);

        // Existing values are used as they are, while prefill values are trimmed; the chain ends
        // in an empty string when neither source has a value.
        Name = existing?.Name ?? prefill?.Name?.Trim() ?? string.Empty;
        Barcode = existing?.Barcode ?? prefill?.Barcode?.Trim() ?? string.Empty;
        Description = existing?.Description ?? string.Empty;
        // Content and MinStock are shown as text in the current culture, the same text that
        // Confirm parses back through DecimalInput.
        Content = existing?.Content?.ToString(CultureInfo.CurrentCulture) ?? string.Empty;
        MinStock = (existing?.MinStock ?? 5m)
            .ToString(CultureInfo.CurrentCulture);
        IsSupply = existing?.IsSupply ?? false;
        // A new product defaults to tracking stock: TracksStock true becomes DoesNotTrackStock
        // false.
        DoesNotTrackStock = !(existing?.TracksStock ?? true);

        // Only the category can come from a prefill; brand and unit come only from an existing
        // product. An id missing from its pool leaves the selection null.
        SelectedCategory = (existing?.CategoryId ?? _prefill?.CategoryId) is { } catId
            ? Categories.FirstOrDefault(c => c.Id == catId)
            : null;
        SelectedBrand = existing?.BrandId is { } brandId
            ? Brands.FirstOrDefault(b => b.Id == brandId)
            : null;
        SelectedUnitOfMeasure = existing?.UnitOfMeasureId is { } uomId
            ? UnitsOfMeasure.FirstOrDefault(u => u.Id == uomId)
            : null;

        OnPropertyChanged(nameof(IsEdit));
        // Taken after every field is assigned, so the assignments above do not count as edits.
        _snapshot = CurrentSnapshot();
    }

    public bool TracksStock => !DoesNotTrackStock;

    /// <summary>
    /// TracksStock and HasStockAlerts are derived from this flag, so bindings are told they
    /// changed.
    /// </summary>
    partial void OnDoesNotTrackStockChanged(bool value)
    {
        OnPropertyChanged(nameof(TracksStock));
        OnPropertyChanged(nameof(HasStockAlerts));
    }

    /// <summary>Base unit the content is expressed in; null when the selected unit needs no content.</summary>
    private UnitOfMeasure? VariableBase =>
        ProductContent.RequiresContent(SelectedUnitOfMeasure)
            ? UnitsOfMeasure.FirstOrDefault(u => u.Id == SelectedUnitOfMeasure!.BaseUnitId)
            : null;

    /// <summary>
    /// ContentLabel and VariableBase use the same ProductContent.RequiresContent test, so the label
    /// shows a base unit exactly when content is required.
    /// </summary>
    public bool ContentRequired => ProductContent.RequiresContent(SelectedUnitOfMeasure);

    /// <summary>
    /// When a base unit exists, its Abbreviation is inserted into the localized format; otherwise
    /// the plain content label is shown.
    /// </summary>
    public string ContentLabel => VariableBase is { } baseUnit
        ? string.Format(CultureInfo.CurrentCulture, loc.Get("Str_Products_ContentIn"), baseUnit.Abbreviation)
        : loc.Get("Str_Products_Content");

    /// <summary>
    /// Both derived properties depend on the selected unit, so both are refreshed together.
    /// </summary>
    partial void OnSelectedUnitOfMeasureChanged(UnitOfMeasure? value)
    {
        OnPropertyChanged(nameof(ContentRequired));
        OnPropertyChanged(nameof(ContentLabel));
    }

    // ── Foto ────────────────────────────────────────────────

    /// <summary>True when the product should have no image (user tapped Quitar).</summary>
    public bool ImageRemoved { get; private set; }

    /// <summary>Compressed image captured from a pick or a camera snap; null when there is nothing new to save.</summary>
    public PreparedImage? PreparedImage { get; private set; }

    /// <summary>
    /// Bumped on every photo change. It lets the dialog tell a genuine edit apart
    /// from the decoded preview surfacing after the baseline was taken: byte
    /// equality alone can't.
    /// </summary>
    public int ImageRevision { get; private set; }

    /// <summary>Preloads the existing image's decoded preview; its bytes are left untouched until changed.</summary>
    public void LoadImage(byte[] bytes)
    {
        // Only the preview is set; PreparedImage, ImageRemoved and ImageRevision stay unchanged,
        // so preloading the stored photo does not mark the form dirty.
        ImagePreview = imageEncoder.Decode(bytes, 0);
    }

    [RelayCommand]
    private async Task ChoosePhoto()
    {
        // A null path means the picker was dismissed, which returns quietly without showing an
        // error.
        var path = await filePicker.PickFileToOpenAsync(loc.Get("Str_Products_PhotoFileFilter"));
        if (path == null) return;

        PreparedImage? prepared;
        try
        {
            // Only IOException is caught and becomes a null image, which AcceptPhoto reports as an
            // invalid photo; any other exception from opening or preparing propagates.
            using var stream = File.OpenRead(path);
            prepared = imageEncoder.Prepare(stream);
        }
        catch (IOException)
        {
            prepared = null;
        }

        AcceptPhoto(prepared);
    }

    /// <summary>
    /// For a non-null image: swap it in. For null: the pick was unreadable or not
    /// a supported image, so surface that instead of silently doing nothing.
    /// </summary>
    public void AcceptPhoto(PreparedImage? prepared)
    {
        if (prepared == null)
        {
            ShowError("Str_Products_PhotoInvalid");
            return;
        }
        ApplyPhoto(prepared);
    }

    [RelayCommand]
    private async Task TakePhoto()
    {
        // A null result means the user backed out of the camera: never an error.
        var bytes = await dialogService.ShowPhotoCaptureDialogAsync();
        if (bytes == null) return;

        // Camera bytes pass through the same Prepare step as picked files, so both sources produce
        // the same compressed form.
        ApplyPhoto(imageEncoder.Prepare(bytes));
    }

    [RelayCommand]
    private void RemovePhoto()
    {
        // Clears both the preview and any pending image and sets ImageRemoved so the caller drops
        // the stored photo; the revision bump marks the form dirty.
        ImagePreview = null;
        PreparedImage = null;
        ImageRemoved = true;
        ImageRevision++;
    }

    private void ApplyPhoto(PreparedImage prepared)
    {
        PreparedImage = prepared;
        ImagePreview = imageEncoder.Decode(prepared.Bytes, 0);
        // Resets ImageRemoved so a photo chosen after a removal replaces the image instead of
        // deleting it, and clears HasError so an earlier invalid-photo message disappears.
        ImageRemoved = false;
        ImageRevision++;
        HasError = false;
    }

    [RelayCommand]
    private async Task Confirm()
    {
        // The checks run in a fixed order: name, content, barcode, then pack. The first failure
        // shows its message and returns, leaving the dialog open and Result unset.
        if (string.IsNullOrWhiteSpace(Name))
        {
            ShowError("Str_Products_NameRequired");
            return;
        }

        // A packaged product defines its own content and never names a base unit;
        // validating it against the previously selected unit would reject an
        // otherwise-valid pack.
        if (ContentRequired && !IsPack &&
            (!DecimalInput.TryParse(Content, out var content) ||
             content <= 0m ||
             !QuantityRules.IsValid(content, VariableBase)))
        {
            // Reached for content that is unparsable, zero or negative, such as "0" or "-2", or
            // that fails QuantityRules for the base unit. A pack skips this check entirely.
            ShowError("Str_Products_ContentRequired");
            return;
        }

        // Whitespace-only input is saved as no barcode and skips the uniqueness lookup.
        var trimmedBarcode = string.IsNullOrWhiteSpace(Barcode) ? null : Barcode.Trim();
        // An edited product whose barcode is unchanged, ignoring case, skips the lookup so it does
        // not clash with itself: a stored "abc1" typed as "ABC1" is not checked.
        if (trimmedBarcode != null &&
            !string.Equals(trimmedBarcode, _existing?.Barcode, StringComparison.OrdinalIgnoreCase))
        {
            // IsSaving is true only during the lookup, and finally resets it on the duplicate
            // return and on exceptions alike.
            IsSaving = true;
            try
            {
                if (!await _isBarcodeUniqueAsync(trimmedBarcode))
                {
                    ShowError("Str_Products_BarcodeDuplicate");
                    return;
                }
            }
            finally
            {
                IsSaving = false;
            }
        }

        // Content is saved whenever it parses, even when not required; otherwise it becomes null.
        // A MinStock that does not parse becomes 5.
        var content2 = DecimalInput.TryParse(Content, out var cnt) ? cnt : (decimal?)null;
        var minStock = DecimalInput.TryParse(MinStock, out var min) ? min : 5m;

        // A pack's stock is derived, so a bad link must fail here, once, rather
        // than only when sales later try to resolve it.
        var parent = Packs?.SelectedParent;
        // Without a parent, units is 1. With a parent but no entered amount, GetValueOrDefault
        // yields 0, and that value reaches the rule check.
        var units = parent != null ? Packs!.Units.GetValueOrDefault() : 1m;
        if (Packs != null)
        {
            // The throwaway probe lets the pack rule run before any change to _existing, so a
            // rejected pack leaves the product being edited unchanged.
            var probe = new Product
            {
                Id = _existing?.Id ?? Guid.NewGuid(),
                OrganizationId = _organizationId,
                IsSupply = IsSupply,
                PackOfProductId = parent?.Id,
                UnitsPerPack = units
            };
            // hasPacks reports whether the section lists any packs, and Check weighs it together
            // with the parent link.
            var packError = ProductPackRule.Check(probe, parent, hasPacks: Packs.Packs.Count > 0);
            if (packError != ProductPackError.None)
            {
                ShowError(ProductPackMessages.KeyOf(packError));
                return;
            }
        }

        // When editing, the existing instance is changed in place, so the caller receives the same
        // reference it passed to Initialize.
        var product = _existing ?? new Product { OrganizationId = _organizationId };
        product.Name = Name.Trim();
        product.Barcode = trimmedBarcode;
        product.Description = string.IsNullOrWhiteSpace(Description) ? null : Description.Trim();
        product.Content = content2;
        product.MinStock = minStock;
        product.IsSupply = IsSupply;
        product.TracksStock = !DoesNotTrackStock;
        product.CategoryId = SelectedCategory?.Id;
        product.BrandId = SelectedBrand?.Id;
        product.UnitOfMeasureId = SelectedUnitOfMeasure?.Id;

        // Pack fields are written only when a section is attached; without one, the product's
        // stored pack link is left as it was.
        if (Packs != null)
        {
            product.PackOfProductId = parent?.Id;
            product.UnitsPerPack = units;
            // Adopt the settings the service will enforce on a pack.
            if (parent != null) ProductPackRule.Inherit(product, parent);
        }

        // Result is set only on this path; Cancel closes with false and leaves it null.
        Result = product;
        RequestClose?.Invoke(true);
    }

    [RelayCommand]
    private void Cancel()
    {
        RequestClose?.Invoke(false);
    }

    [RelayCommand]
    private async Task ScanBarcode()
    {
        var scanned = await dialogService.ShowBarcodeScanDialogAsync();
        // A blank scan keeps the current barcode. The scanned text is stored untrimmed, and
        // Confirm trims it.
        if (!string.IsNullOrWhiteSpace(scanned)) Barcode = scanned;
    }

    /// <summary>
    /// Takes a localization key rather than text; the message stays visible until a successful
    /// photo pick clears HasError.
    /// </summary>
    private void ShowError(string key)
    {
        ErrorMessage = loc.Get(key);
        HasError = true;
    }
}
