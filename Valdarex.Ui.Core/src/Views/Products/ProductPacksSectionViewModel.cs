/*
 * Loads a product's possible parents and its own packs, keeps the chosen parent and the units
 * text, and raises Changed whenever either is edited. InitializeAsync must run first. It records
 * the product, fills ParentCandidates, restores the current link and units, then builds one row
 * per pack with its contents, resolved base-currency price and inactive state. The commands pass
 * requests to the optional launcher's handler and do nothing without one. CanBePack and
 * CanHavePacks carry the rule that a product is either a pack or an owner of packs, never both.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Inventory;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Valdarex.Ui.Core.Views.Products;

/// <summary>One pack row shown on the parent product form: its name and a detail line with what it
/// contains, its price and whether it is inactive.</summary>
public sealed record ProductPackRow(Guid Id, string Name, string Detail);

/// <summary>The product form's "Packs" column: the parent this very product belongs to — picked here —
/// and its own packs. Each pack is a product of its own, opened through
/// <see cref="IProductPackLauncher"/>.</summary>
public partial class ProductPacksSectionViewModel : ObservableObject
{
    private readonly IProductRepository _productRepo;
    private readonly ICurrencyRepository _currencyRepo;
    private readonly ICatalogPriceResolver _priceResolver;
    private readonly ILocalizationService _loc;
    /// <summary>
    /// Optional, so OpenParent, Open and Add return silently when it or its Handler is null.
    /// </summary>
    private readonly IProductPackLauncher? _launcher;
    /// <summary>
    /// Set only by InitializeAsync. Null stands for a product not yet saved, which makes
    /// CanHavePacks false and turns Open and Add into no-ops.
    /// </summary>
    private Product? _product;

    public ProductPacksSectionViewModel(IProductRepository productRepo, ICurrencyRepository currencyRepo,
                                        ICatalogPriceResolver priceResolver,
                                        ILocalizationService loc, IProductPackLauncher? launcher = null)
    {
        _productRepo = productRepo;
        _currencyRepo = currencyRepo;
        _priceResolver = priceResolver;
        _loc = loc;
        _launcher = launcher;
    }

    /// <summary>Fired when the user changes the parent link (which product, or how many units each
    /// pack holds).</summary>
    public event Action? Changed;

    public ObservableCollection<Product> ParentCandidates { get; } = new();
    public ObservableCollection<ProductPackRow> Packs { get; } = new();

    /// <summary>Whether this product is a pack — a parent is chosen.</summary>
    public bool IsPack => SelectedParent is not null;

    /// <summary>A product that already has packs of its own cannot itself become a pack.</summary>
    public bool CanBePack => Packs.Count == 0;

    /// <summary>Packs can only belong to a real product, not to another pack.</summary>
    public bool CanHavePacks => _product is not null && !IsPack;

    /// <summary>The units field is labelled with the parent's unit, when it has one.</summary>
    public string UnitsLabel
    {
        get
        {
            var abbreviation = SelectedParent?.UnitOfMeasure?.Abbreviation;
            return string.IsNullOrEmpty(abbreviation)
                ? _loc.Get("Str_Product_UnitsPerPack")
                : _loc.Get("Str_Product_UnitsPerPack") + " (" + abbreviation + ")";
        }
    }

    /// <summary>"Part of «name»" — a direct link to the parent product.</summary>
    public string ParentLinkText
    {
        get
        {
            var parent = SelectedParent;
            return parent is null
                ? string.Empty
                : string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_Product_PackEditParent"), parent.Name);
        }
    }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsPack), nameof(CanHavePacks),
        nameof(UnitsLabel), nameof(ParentLinkText))]
    private Product? _selectedParent;

    [ObservableProperty]
    private string _unitsPerPack = string.Empty;

    /// <summary>
    /// The generated setters run these only when the value actually changes, so InitializeAsync
    /// restoring a link also raises Changed.
    /// </summary>
    partial void OnSelectedParentChanged(Product? value) => Changed?.Invoke();
    partial void OnUnitsPerPackChanged(string value) => Changed?.Invoke();

    /// <summary>The parsed amount, or null if the field is empty or not a number.</summary>
    public decimal? Units => DecimalInput.TryParse(UnitsPerPack, out var value) ? value : null;

    public async Task InitializeAsync(Guid organizationId, Product? existing, Guid? parentId = null)
    {
        _product = existing;
        // A link already stored on the product wins over parentId, which only matters for a
        // product with no parent yet, such as a new pack opened from its parent's Add.
        var chosen = existing?.PackOfProductId ?? parentId;

        ParentCandidates.Clear();
        // Excludes the product itself and every pack, so packs never nest. Inactive products stay
        // only when one is the current parent, so an existing link still shows.
        foreach (var candidate in (await _productRepo.GetAllAsync(organizationId, true))
                     .Where(p => p.Id != existing?.Id && !p.IsPack && (p.Active || p.Id == chosen)))
        {
            ParentCandidates.Add(candidate);
        }

        // If the stored parent is not among the candidates, for example because it has since
        // become a pack, the selection ends up null.
        SelectedParent = chosen is { } id ? ParentCandidates.FirstOrDefault(p => p.Id == id) : null;
        // G29 drops trailing zeros, so a stored 6.000 shows as "6".
        UnitsPerPack = existing is { IsPack: true } ? existing.UnitsPerPack.ToString("G29", CultureInfo.CurrentCulture)
                                                    : string.Empty;

        Packs.Clear();
        if (existing is not null)
        {
            var packs = await _productRepo.GetPacksOfAsync(existing.Id, true);
            var baseCcy = await _currencyRepo.GetBaseAsync(organizationId);
            // Prices are fetched in one batch, and only when there are packs and a base currency.
            // Otherwise the dictionary is empty and the rows simply omit a price.
            var prices = packs.Count == 0 || baseCcy is null
                ? new Dictionary<Guid, decimal>()
                : (await _priceResolver.ResolveManyAsync(organizationId, packs.Select(p => p.Id).ToList(),
                        baseCcy)).ToDictionary(kv => kv.Key, kv => kv.Value);
            foreach (var pack in packs)
            {
                var detail = new List<string> { string.Format(CultureInfo.CurrentCulture,
                    _loc.Get("Str_Product_PackContains"),
                    CatalogTextFormat.Quantity(pack.UnitsPerPack, CultureInfo.CurrentCulture)) };
                // Missing or zero prices are left out. baseCcy cannot be null here, because prices
                // is only non-empty when a base currency was found.
                if (prices.TryGetValue(pack.Id, out var price) && price > 0)
                    detail.Add(price.ToString("N2", CultureInfo.CurrentCulture) + " " + baseCcy!.Code);
                if (!pack.Active) detail.Add(_loc.Get("Str_Common_Inactive"));

                // Parts are joined with " · ", e.g. contents, then "12.50" plus the currency code,
                // then the inactive label.
                Packs.Add(new ProductPackRow(pack.Id, pack.Name, string.Join(" · ", detail)));
            }
        }

        // CanBePack depends on Packs.Count and CanHavePacks on _product, and neither raises its
        // own notification, so both are raised by hand after loading.
        OnPropertyChanged(nameof(CanBePack));
        OnPropertyChanged(nameof(CanHavePacks));
    }

    [RelayCommand]
    private void ClearParent()
    {
        // Clearing both fields raises Changed up to twice.
        SelectedParent = null;
        UnitsPerPack = string.Empty;
    }

    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task OpenParent()
    {
        /* Open / edit the parent product's own form. */
        if (SelectedParent is not { } parent || _launcher?.Handler is not { } handler)
            return;
        // The parent's id is passed as both the owner and the row id, which opens the parent's own
        // form rather than a pack of it.
        await handler(new ProductPackRequest(parent.Id, parent.CategoryId, parent.Id));
    }

    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task Open(ProductPackRow? row)
    {
        if (row is null || _product is null || _launcher?.Handler is not { } handler)
            return;
        // The request carries this product as owner, with the clicked row's id as the pack to
        // open.
        await handler(new ProductPackRequest(_product.Id, _product.CategoryId, row.Id));
    }

    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task Add()
    {
        if (_product is null || !CanHavePacks || _launcher?.Handler is not { } handler)
            return;
        // A null pack id asks for a new pack under this product. The CanHavePacks check stops a
        // pack from gaining packs of its own.
        await handler(new ProductPackRequest(_product.Id, _product.CategoryId, null));
    }
}
