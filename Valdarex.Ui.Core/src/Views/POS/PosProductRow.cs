using System;
using Valdarex.Catalog.Entities;

namespace Valdarex.Ui.Core.Views.POS;

/// <summary>
/// One POS/receiving grid row — a Product variant bound to a price and its stock
/// reading. Lives in Core (record) rather than WPF so shared logic can read and
/// compare rows without a UI dependency; the WPF grids just bind to it.
///
/// <list type="bullet">
///   <item><c>Product</c> — the sellable product row.</item>
///   <item><c>OtherLocationsNote</c> / <c>BringFromLocationId</c> — set when the
///   item can be brought from another location.</item>
///   <item><c>Pack</c> — the pack variant whose pricing a sale uses (null =
///   priced as-is); <c>UnitsOnHand</c> — the stock in pack units.</item>
/// </list>
///
/// Key — the row identity for favorites, refresh, and selection restore:
/// <c>Pack?.Id ?? Product.Id</c>. TileName — the tile title: the pack's name,
/// else the product's.
/// </summary>
public record PosProductRow(Product Product, decimal Price, decimal? Stock, string CurrencyCode,
    bool IsPinned = false, object? Image = null, bool IsOutOfStock = false, bool CanSell = true,
    string? OtherLocationsNote = null,
    Guid? BringFromLocationId = null,
    Product? Pack = null, decimal? UnitsOnHand = null)
{
    /// <summary>Identity for selection/refresh/favorites: the pack's Id for pack
    /// rows, else the product's.</summary>
    public Guid Key => Pack?.Id ?? Product.Id;

    /// <summary>Tile title: the pack's name when a pack line rides, else the
    /// product's.</summary>
    public string TileName => Tile.Name;

    /// <summary>The tile's product: the pack variant for pack lines, else the
    /// product itself.</summary>
    public Product Tile => Pack ?? Product;

    /// <summary>True when this row can be brought from another location
    /// (<see cref="BringFromLocationId"/> is set).</summary>
    public bool CanBring => BringFromLocationId is not null;
}
