/*
 * Holds one shared, observable set of cart lines together with the order being edited, so bound
 * views follow a load or a clear.
 */
using System.Collections.ObjectModel;
using Valdarex.Ui.Core.Views.POS;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Valdarex.Ui.Core.Services;

public sealed partial class CartService : ObservableObject, ICartService
{
    /// <summary>The order in the Editar carrito — null for a fresh sale from the
    /// counter.</summary>
    [ObservableProperty] private CartTarget? _target;

    public ObservableCollection<CartItem> Items { get; } = [];

    /// <summary>Open the Editar carrito with an existing order's lines.</summary>
    public void LoadOrder(CartTarget target, IEnumerable<CartItem> lines)
    {
        // Clearing first makes a load replace the lines rather than append to them. Target is set
        // only after the new lines are in place.
        Items.Clear();
        foreach (var line in lines)
            Items.Add(line);
        Target = target;
    }

    /// <summary>Leave the Editar carrito — whatever remains there is discarded,
    /// and the counter carries on as usual.</summary>
    public void Clear()
    {
        Items.Clear();
        Target = null;
    }
}
