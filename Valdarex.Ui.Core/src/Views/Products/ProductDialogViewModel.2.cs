using System.Collections.ObjectModel;
using System.IO;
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
/// ViewModel of the add/edit product dialog. This is a <see cref="IDialogViewModel"/>
/// hosted by <see cref="AppShellViewModel"/>, not a standalone <c>Window</c>: it renders inside
/// the app window on every platform. Persisting stays in the host ViewModel; this one only
/// collects input and exposes it as a <see cref="Product"/>.
/// </summary>
public partial class ProductDialogViewModel : ObservableObject, IDialogViewModel
{
    private readonly ILocalizationService loc;
    private readonly IDialogService dialogService;
    private readonly IProductImageEncoder imageEncoder;
    private readonly IFilePicker filePicker;
    private readonly InlineFormGroup _inlineForms = new();

    public ObservableCollection<Category> Categories { get; } = [];
    public ObservableCollection<Brand> Brands { get; } = [];
    public ObservableCollection<UnitOfMeasure> UnitsOfMeasure { get; } = [];

    public InlineFormViewModel BrandForm { get; }
    public InlineFormViewModel CategoryForm { get; }
    public InlineFormViewModel UnitOfMeasureForm { get; }

    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private string _barcode = string.Empty;
    [ObservableProperty] private string _description = string.Empty;
    [ObservableProperty] private string _content = string.Empty;
    [ObservableProperty] private string _minStock = "5";
    [ObservableProperty] private bool _isSupply;
    [ObservableProperty] private bool _doesNotTrackStock;
    [ObservableProperty] private Category? _selectedCategory;
    [ObservableProperty] private Brand? _selectedBrand;
    [ObservableProperty] private UnitOfMeasure? _selectedUnitOfMeasure;
    [ObservableProperty] private string _errorMessage = string.Empty;
    [ObservableProperty] private bool _hasError;
    /// <summary>True while the barcode-uniqueness lookup is in flight — the dialog keeps a
    /// loader visible and disables the action buttons so a second click can't race the first.</summary>
    [ObservableProperty] private bool _isSaving;

    /// <summary>Per-product notification mutes, set by the host. Only meaningful
    /// while <see cref="IsEdit"/>, and persisted by the host separately from the Product itself.</summary>
    [ObservableProperty] private IReadOnlyList<MuteToggle> _muteToggles = [];

    /// <summary>Resolved image for the dialog's preview swatch — the decoded
    /// <see cref="PreparedImage"/> once one is picked, otherwise whatever the product already
    /// had. <c>object</c>, not <c>Bitmap</c>: the platform decode type is whatever
    /// <see cref="IProductImageEncoder.Decode"/> returns, and Core must not reference Avalonia.</summary>
    [ObservableProperty] private object? _imagePreview;
    /// <summary>Photo the user picked, for the host to store when saving. Null while the
    /// product keeps its current image, or has none.</summary>
    public PreparedImage? PreparedImage { get; private set; }
    /// <summary>True if the user removed an existing image.</summary>
    public bool ImageRemoved { get; private set; }
    /// <summary>Bumped whenever a picked or removed image replaces what's in the preview, so
    /// <see cref="HasUnsavedChanges"/> notices the change.</summary>
    public int ImageRevision { get; private set; }

    public Product? Result { get; private set; }

    private Guid _organizationId;
    private Product? _existing;
    private Func<string, Task<bool>> _isBarcodeUniqueAsync = _ => Task.FromResult(true);
    private Func<string, Task<Brand>> _createBrandAsync = null!;
    private Func<string, string, Task<UnitOfMeasure>> _createUnitOfMeasureAsync = null!;
    private Func<string, Task<Category>> _createCategoryAsync = null!;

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

        BrandForm = _inlineForms.Add(async form =>
        {
            Brand brand = await _createBrandAsync(form.Name.Trim());
            Brands.Add(brand);
            SelectedBrand = brand;
        });
        CategoryForm = _inlineForms.Add(async form =>
        {
            Category category = await _createCategoryAsync(form.Name.Trim());
            Categories.Add(category);
            SelectedCategory = category;
        });
        UnitOfMeasureForm = _inlineForms.Add(async form =>
        {
            string? abbreviation = string.IsNullOrWhiteSpace(form.Secondary) ? null : form.Secondary.Trim();
            UnitOfMeasure unitOfMeasure = await _createUnitOfMeasureAsync(form.Name.Trim(), abbreviation!);
            UnitsOfMeasure.Add(unitOfMeasure);
            SelectedUnitOfMeasure = unitOfMeasure;
        });
    }

    /// <summary>Raised to close the dialog — <c>true</c> when confirmed, <c>false</c> when
    /// cancelled.</summary>
    public event Action<bool>? RequestClose;

    /// <summary>Snapshot taken while initializing, compared against the current contents by
    /// <see cref="HasUnsavedChanges"/>.</summary>
    private ProductFormSnapshot? _snapshot;
    private IReadOnlyDictionary<string, bool> _muteSnapshot = new Dictionary<string, bool>();

    /// <summary>Every scalar/combo input in the dialog's form — compared against
    /// <see cref="_snapshot"/> by <see cref="HasUnsavedChanges"/>. The image is tracked through
    /// <see cref="ImageRevision"/> rather than its bytes.</summary>
    private sealed record ProductFormSnapshot(
        string Name,
        string Barcode,
        string Description,
        string Content,
        string MinStock,
        bool IsSupply,
        bool DoesNotTrackStock,
        Guid? CategoryId,
        Guid? BrandId,
        Guid? UnitOfMeasureId,
        int ImageRevision);

    private ProductFormSnapshot CurrentSnapshot() => new(
        Name, Barcode, Description, Content, MinStock, IsSupply, DoesNotTrackStock,
        SelectedCategory?.Id, SelectedBrand?.Id, SelectedUnitOfMeasure?.Id,
        ImageRevision);

    /// <summary>See <see cref="IDialogViewModel.HasUnsavedChanges"/> — <c>false</c> until
    /// <see cref="Initialize"/> has run, since there's no baseline to diff against before then.</summary>
    public bool HasUnsavedChanges =>
        _snapshot is not null && (_snapshot != CurrentSnapshot() || MuteTogglesDiffer());

    private bool MuteTogglesDiffer() => MuteToggles.Any(t =>
        !_muteSnapshot.TryGetValue(t.AlertKey, out bool was) || was != t.IsOn);

    partial void OnMuteTogglesChanged(IReadOnlyList<MuteToggle> value) =>
        _muteSnapshot = value.ToDictionary(t => t.AlertKey, t => t.IsOn);

    partial void OnDoesNotTrackStockChanged(bool value) => OnPropertyChanged(nameof(TracksStock));

    /// <summary>True when editing an existing product (barcode uniqueness then excludes it).
    /// Also gates <see cref="MuteToggles"/>, which only apply to a product that already exists.</summary>
    public bool IsEdit => _existing is not null;

    public void Initialize(
        Guid organizationId,
        Product? existing,
        IReadOnlyList<Category> categories,
        IReadOnlyList<Brand> brands,
        IReadOnlyList<UnitOfMeasure> unitsOfMeasure,
        Func<string, Task<bool>> isBarcodeUniqueAsync,
        Func<string, Task<Brand>> createBrandAsync,
        Func<string, string, Task<UnitOfMeasure>> createUnitOfMeasureAsync,
        Func<string, Task<Category>> createCategoryAsync,
        NewProductPrefill? prefill = null)
    {
        _organizationId = organizationId;
        _existing = existing;
        _isBarcodeUniqueAsync = isBarcodeUniqueAsync;
        _createBrandAsync = createBrandAsync;
        _createUnitOfMeasureAsync = createUnitOfMeasureAsync;
        _createCategoryAsync = createCategoryAsync;

        Categories.Clear();
        foreach (Category category in categories)
        {
            Categories.Add(category);
        }
        Brands.Clear();
        foreach (Brand brand in brands)
        {
            Brands.Add(brand);
        }
        UnitsOfMeasure.Clear();
        foreach (UnitOfMeasure unitOfMeasure in unitsOfMeasure)
        {
            UnitsOfMeasure.Add(unitOfMeasure);
        }

        // Prefill seeds name and barcode where the product doesn't already have them;
        // saving behaves the same either way from here on.
        Name = existing?.Name ?? prefill?.Name?.Trim() ?? string.Empty;
        Barcode = existing?.Barcode ?? prefill?.Barcode?.Trim() ?? string.Empty;
        Description = existing?.Description ?? string.Empty;
        Content = existing?.Content?.ToString("G", System.Globalization.CultureInfo.CurrentCulture) ?? string.Empty;
        MinStock = (existing?.MinStock ?? 5m).ToString("G", System.Globalization.CultureInfo.CurrentCulture);
        IsSupply = existing?.IsSupply ?? false;
        DoesNotTrackStock = !(existing?.TracksStock ?? true);

        SelectedCategory = existing?.CategoryId is { } catId
            ? categories.FirstOrDefault(c => c.Id == catId)
            : null;
        SelectedBrand = existing?.BrandId is { } brandId
            ? brands.FirstOrDefault(b => b.Id == brandId)
            : null;
        SelectedUnitOfMeasure = existing?.UnitOfMeasureId is { } uomId
            ? unitsOfMeasure.FirstOrDefault(u => u.Id == uomId)
            : null;

        OnPropertyChanged(nameof(IsEdit));

        _snapshot = CurrentSnapshot();
    }

    public bool TracksStock => !DoesNotTrackStock;

    /// <summary>
    /// Seeds the preview from the product's already-stored image. Only the preview is
    /// touched: <see cref="PreparedImage"/> stays null, so saving an untouched image never
    /// overwrites it.
    /// </summary>
    public void LoadImage(byte[] bytes) => ImagePreview = imageEncoder.Decode(bytes);

    [RelayCommand]
    private async Task ChoosePhoto()
    {
        string? path = await filePicker.PickFileToOpenAsync(loc.Get("Str_Products_PhotoFileFilter"));
        if (path is null)
        {
            return;
        }
        PreparedImage? prepared;
        try
        {
            using FileStream stream = File.OpenRead(path);
            prepared = imageEncoder.Prepare(stream);
        }
        catch (IOException)
        {
            // File gone or unreadable by the time the dialog returned — same outcome as a
            // decode failure: a quiet validation message, no crash.
            prepared = null;
        }

        AcceptPhoto(prepared);
    }

    /// <summary>
    /// Applies a picked photo. When preparing it failed — an unreadable, truncated or
    /// undecodable file makes <see cref="IProductImageEncoder.Prepare"/> return null —
    /// this reports <see cref="ShowError"/> instead of leaving a blank swatch with no explanation.
    /// </summary>
    public void AcceptPhoto(PreparedImage? prepared)
    {
        if (prepared is null)
        {
            ShowError("Str_Products_PhotoInvalid");
            return;
        }

        ApplyPhoto(prepared);
    }

    [RelayCommand]
    private async Task TakePhoto()
    {
        object? photo = await dialogService.ShowPhotoCaptureDialogAsync();
        if (photo is null)
        {
            return;
        }
        ApplyPhoto(imageEncoder.Prepare(photo));
    }

    [RelayCommand]
    private void RemovePhoto()
    {
        ImagePreview = null;
        PreparedImage = null;
        ImageRemoved = true;
        ImageRevision++;
    }

    private void ApplyPhoto(PreparedImage prepared)
    {
        PreparedImage = prepared;
        ImagePreview = imageEncoder.Decode(prepared.Bytes);
        ImageRemoved = false;
        ImageRevision++;
        HasError = false;
    }

    [RelayCommand]
    private async Task Confirm()
    {
        if (string.IsNullOrWhiteSpace(Name))
        {
            ShowError("Str_Products_NameRequired");
            return;
        }

        string? barcode = string.IsNullOrWhiteSpace(Barcode) ? null : Barcode.Trim();
        // Only hit the database when the barcode actually changed — saving an untouched
        // product (or one with the same barcode) shouldn't be a round trip of its own.
        if (barcode is not null && !string.Equals(barcode, _existing?.Barcode, StringComparison.OrdinalIgnoreCase))
        {
            IsSaving = true;
            try
            {
                if (!await _isBarcodeUniqueAsync(barcode))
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

        decimal? content = DecimalInput.TryParse(Content, out decimal parsedContent) ? parsedContent : null;
        decimal minStock = DecimalInput.TryParse(MinStock, out decimal parsedMinStock) ? parsedMinStock : 5m;

        Product product = _existing ?? new Product { OrganizationId = _organizationId };
        product.Name = Name.Trim();
        product.Barcode = barcode;
        product.Description = string.IsNullOrWhiteSpace(Description) ? null : Description.Trim();
        product.Content = content;
        product.MinStock = minStock;
        product.IsSupply = IsSupply;
        product.TracksStock = !DoesNotTrackStock;
        product.CategoryId = SelectedCategory?.Id;
        product.BrandId = SelectedBrand?.Id;
        product.UnitOfMeasureId = SelectedUnitOfMeasure?.Id;

        Result = product;
        RequestClose?.Invoke(true);
    }

    [RelayCommand]
    private void Cancel() => RequestClose?.Invoke(false);

    [RelayCommand]
    private async Task ScanBarcode()
    {
        string? barcode = await dialogService.ShowBarcodeScanDialogAsync();
        if (!string.IsNullOrWhiteSpace(barcode))
        {
            Barcode = barcode;
        }
    }

    private void ShowError(string key)
    {
        ErrorMessage = loc.Get(key);
        HasError = true;
    }
}
