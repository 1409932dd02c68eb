/*
 * Keeps the cashier cart's lines in an observable collection alongside an optional held-sale
 * target; LoadOrder replaces all lines and then sets the target, and Clear empties both.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Views.POS;

namespace Valdarex.Ui.Core.Services;

public sealed partial class CartService : ObservableObject, ICartService
{
    public ObservableCollection<CartItem> Items { get; } = [];

    /// <summary>The held sale being edited, or <see langword="null"/> for a fresh cart.</summary>
    [ObservableProperty]
    private CartTarget? _target;

    public void LoadOrder(CartTarget target, IEnumerable<CartItem> lines)
    {
        Items.Clear();
        foreach (var line in lines) Items.Add(line);
        // The target is set only after every line is in, so anything reacting to the Target change
        // already sees the full line list.
        Target = target;
    }

    public void Clear()
    {
        Items.Clear();
        Target = null;
    }
}
