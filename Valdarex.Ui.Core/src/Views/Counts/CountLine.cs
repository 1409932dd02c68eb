/*
 * Holds one counted product for a count sheet and raises change notifications, so the counted
 * quantity and its culture-formatted text stay in step.
 */
using System.Globalization;
using Valdarex.Auth;
using Valdarex.Catalog;
using Valdarex.Catalog.Entities;
using Valdarex.Ui.Core;
using Valdarex.Ui.Core.Controls;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Mvvm;
using Valdarex.Ui.Core.Views.Products;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdarex.Ui.Core.Views.Search;

namespace Valdarex.Ui.Core.Views.Counts;

/// <summary>One line of a count sheet: the product and what someone counted for it.</summary>
public sealed partial class CountLine : ObservableObject
{
    public CountLine(Product product, decimal counted)
    {
        Product = product;
        // Setting the field directly means construction raises no change notification.
        _counted = counted;
    }

    public Product Product { get; }
    public string Name => Product.Name;
    public bool AllowsFraction => QuantityRules.AllowsFraction(Product.UnitOfMeasure);

    /// <summary>
    /// Re-raising Counted also refreshes CountedText through the attribute below.
    /// </summary>
    public void Refresh() => OnPropertyChanged(nameof(Counted));

    // CountedText re-renders with Counted.
    public string CountedText => CatalogTextFormat.Quantity(Counted, CultureInfo.CurrentCulture);

    /// <summary>
    /// Every change to Counted also notifies CountedText.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CountedText))]
    private decimal _counted;
}
