using CommunityToolkit.Mvvm.ComponentModel;

namespace Valdarex.Ui.Core.Views.Transfers;

/// <summary>
/// One product queued for transfer: its name, how much of it there is to
/// give, and how much the cashier has chosen to move.
/// </summary>
public sealed partial class TransferCartLine : ObservableObject
{
    public TransferCartLine(Valdarex.Catalog.Entities.Product product, decimal max, decimal quantity)
    {
        Product = product;
        Max = max;
        _quantity = quantity;
    }

    public Valdarex.Catalog.Entities.Product Product { get; }

    /// <summary>How much of the product the giving store has on hand — the
    /// most it can give.</summary>
    public decimal Max { get; }

    public string Name => Product.Name;

    /// <summary>Whether the product's unit takes a fractional quantity.</summary>
    public bool AllowsFraction => Valdarex.Catalog.QuantityRules.AllowsFraction(Product.UnitOfMeasure);

    /// <summary>The most this line can hold: on hand for a fractional unit,
    /// the whole part of it for a whole-number one.</summary>
    public decimal Limit => AllowsFraction ? Max : System.Math.Floor(Max);

    /// <summary>
    /// Raises the change notification for the quantity.
    /// </summary>
    public void Refresh() => OnPropertyChanged(nameof(Quantity));

    /// <summary>
    /// The quantity formatted for display.
    /// </summary>
    public string QuantityText =>
        Formatting.CatalogTextFormat.Quantity(Quantity, System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>
    /// The maximum formatted for display, same convention as
    /// <see cref="QuantityText"/>.
    /// </summary>
    public string MaxText =>
        Formatting.CatalogTextFormat.Quantity(Max, System.Globalization.CultureInfo.CurrentCulture);

    [ObservableProperty, NotifyPropertyChangedFor(nameof(QuantityText))]
    private decimal _quantity;
}
