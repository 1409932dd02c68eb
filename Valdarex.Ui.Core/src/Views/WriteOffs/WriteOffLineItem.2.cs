using System.Globalization;
using Valdarex.Catalog.Entities;
using Valdarex.Ui.Core.Formatting;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Valdarex.Ui.Core.Views.WriteOffs;

/// <summary>
/// Observable line of the edit form. Quantity updates notify <see cref="QuantityText"/> so the DataGrid
/// refreshes after a parse.
/// </summary>
public sealed partial class WriteOffLineItem : ObservableObject
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(QuantityText))]
    private decimal _quantity;

    public WriteOffLineItem(Product product, decimal quantity)
    {
        Product = product ?? throw new ArgumentNullException(nameof(product));
        _quantity = quantity;
    }

    public Product Product { get; }

    public string Name => Product.Name;

    /// <summary>
    /// Forces the bound quantity cell to refresh after an in-place parse.
    /// </summary>
    public void Refresh() => OnPropertyChanged(nameof(Quantity));

    public string QuantityText => CatalogTextFormat.Quantity(Quantity, CultureInfo.CurrentCulture);
}
