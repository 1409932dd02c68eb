/*
 * The point-of-sale cart: an observable collection of lines and a target. LoadOrder fills it for a
 * target, and Clear empties it.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Valdarex.Ui.Core.Views.POS;

namespace Valdarex.Ui.Core.Services;

public interface ICartService
{
    ObservableCollection<CartItem> Items { get; }

    CartTarget Target { get; }

    void LoadOrder(CartTarget target, IEnumerable<CartItem> lines);

    void Clear();
}
