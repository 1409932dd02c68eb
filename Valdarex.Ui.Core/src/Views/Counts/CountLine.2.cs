using System.Globalization;
using Valdarex.Catalog;
using Valdarex.Catalog.Entities;
using Valdarex.Ui.Core.Formatting;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Valdarex.Ui.Core.Views.Counts;

/// <summary>One product with what has been counted for it.</summary>
public sealed partial class CountLine : ObservableObject
{
    public CountLine(Product product, decimal counted)
    {
        Product = product;
        _counted = counted;
    }

    public Product Product { get; }
    public string Name => Product.Name;

    /// <summary>Whether it is weighed or counted, because that decides what its input takes.</summary>
    public bool AllowsFraction => QuantityRules.AllowsFraction(Product.UnitOfMeasure);

    /// <summary>Raises a change notification for the counted quantity.</summary>
    public void Refresh() => OnPropertyChanged(nameof(Counted));

    public string CountedText => CatalogTextFormat.Quantity(Counted, CultureInfo.CurrentCulture);

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CountedText))]
    private decimal _counted;
}
