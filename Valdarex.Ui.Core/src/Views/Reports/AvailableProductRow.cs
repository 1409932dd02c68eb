/*
 * Represents a selectable product row in reports, holding display text, identity, an optional
 * price warning and an adjust flag that together decide whether recalculation is offered.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Valdarex.Ui.Core.Views.Reports;

/// <summary>
/// Una fila de producto disponible. Seleccionable.
/// </summary>
public sealed partial class AvailableProductRow : ObservableObject
{
    /// <summary>
    /// The toolkit generates an IsSelected property that raises change notifications.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;

    public AvailableProductRow(string name, string price, Guid productId = default,
        string priceWarning = "", decimal? priceValue = null, int posPosition = 0)
    {
        ProductId = productId;
        Name = name;
        Price = price;
        PriceValue = priceValue;
        PosPosition = posPosition;
        PriceWarning = priceWarning;
    }

    public Guid ProductId { get; }

    public string Name { get; }

    public string Price { get; }

    /// <summary>Precio numerico del producto; null si no se conoce.</summary>
    public decimal? PriceValue { get; }

    public int PosPosition { get; }

    public string PriceWarning { get; }

    /// <summary>
    /// Any non-empty text counts as a warning; the default empty string means none.
    /// </summary>
    public bool HasWarning => PriceWarning.Length > 0;

    /// <summary>
    /// Setting this raises no change notification, either for itself or for ShowRecalculate.
    /// </summary>
    public bool CanAdjust { get; set; }

    /// <summary>Solo en las filas con aviso y cuando se puede ajustar.</summary>
    public bool ShowRecalculate => CanAdjust && HasWarning;
}
