using System.Globalization;
using Valdarex.Catalog.Entities;
using Valdarex.Ui.Core.Formatting;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Valdarex.Ui.Core.Views.POS;

/// <summary>
/// A line in the POS shopping cart. Lines are either
/// <b>catalogued</b> — they reference a <see cref="Product"/>, carry its
/// <see cref="AvailableStock"/>, and surface the stock-shortage warning while
/// the line's quantity exceeds it — or <b>standalone</b>: a direct sale with a
/// free-form description, no product, and no shortage warning.
/// </summary>
public partial class CartItem : ObservableObject
{
    /// <summary>The catalogued-line constructor.</summary>
    public CartItem(Product product, decimal unitPrice, decimal? availableStock,
        string currencyCode)
    {
        Product = product;
        Description = product.Name;
        UnitPrice = unitPrice;
        AvailableStock = availableStock;
        CurrencyCode = currencyCode;
    }

    /// <summary>The standalone-line constructor — no product behind the description.</summary>
    /// <summary>A product line sold as <paramref name="pack"/> when one is given: Product stays the
    /// unit product and each item takes the pack's units.</summary>
    public CartItem(Product product, Product? pack, decimal unitPrice, decimal? availableStock,
        string currencyCode)
        : this(product, unitPrice, availableStock, currencyCode)
    {
        Pack = pack;
        if (pack is not null) Description = pack.Name;
    }

    public CartItem(string description, decimal quantity, decimal unitPrice,
        string currencyCode)
    {
        Description = description;
        Quantity = quantity;
        UnitPrice = unitPrice;
        CurrencyCode = currencyCode;
    }

    /// <summary>The catalogued product, or <c>null</c> for a standalone line.</summary>
    public Product? Product { get; }

    public Product? Pack { get; }

    /// <summary>Units of the product that one item of this line takes.</summary>
    public decimal UnitsPerPack => Pack?.UnitsPerPack ?? 1m;

    /// <summary>The product's stock in units, as the grid last read it.</summary>
    public decimal? UnitsOnHand { get; set; }

    /// <summary>The on-hand stock that was checked when the product was added, or
    /// <c>null</c> for a standalone line.</summary>
    public decimal? AvailableStock { get; }

    public decimal Subtotal => Math.Round(Quantity * UnitPrice, 2);

    /// <summary>Catalogued lines only: is the quantity above <see cref="AvailableStock"/>?</summary>
    public bool IsShortOfStock => AvailableStock is { } stock && Quantity > stock;

    /// <summary>The warning shown under a short line — empty until
    /// <see cref="ShortageNoteFormat"/> is set and the line is short.</summary>
    public string ShortageNote => IsShortOfStock && !string.IsNullOrEmpty(ShortageNoteFormat)
        ? string.Format(CultureInfo.CurrentCulture, ShortageNoteFormat,
            CatalogTextFormat.Quantity(Quantity, CultureInfo.CurrentCulture),
            AvailableStock is { } stock ? CatalogTextFormat.Quantity(stock, CultureInfo.CurrentCulture) : string.Empty)
        : string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Subtotal))]
    private decimal _unitPrice;

    [ObservableProperty] private string _description = string.Empty;

    public string CurrencyCode { get; set; } = "CUP";

    /// <summary>The shortage warning's format — set by the view model rather
    /// than the cart item fetching a service.</summary>
    [ObservableProperty] private string _shortageNoteFormat = string.Empty;

    partial void OnShortageNoteFormatChanged(string value) => OnPropertyChanged(nameof(ShortageNote));

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Subtotal))]
    [NotifyPropertyChangedFor(nameof(IsShortOfStock))]
    [NotifyPropertyChangedFor(nameof(ShortageNote))]
    private decimal _quantity = 1m;
}
