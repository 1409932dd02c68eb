using System.Text.Json.Serialization;
using Valdarex.Sync;

namespace Valdarex.Catalog.Entities;

public class Product : SyncableEntity
{
    public string Name { get; set; } = string.Empty;

    // A brand lets the catalog tell apart variants of one product
    // ("CocaCola Natural 1.5lts" from "350ml").
    public Guid? BrandId { get; set; }

    public Guid? CategoryId { get; set; }

    /// <summary>Sales unit: a "Pack", or the unit the Content describes.</summary>
    public Guid? UnitOfMeasureId { get; set; }

    /// <summary>How many of UnitOfMeasure go on one pack.</summary>
    public decimal? Content { get; set; }

    public string? Description { get; set; }

    public string? Barcode { get; set; }

    public decimal MinStock { get; set; } = 5;

    public bool Active { get; set; } = true;

    /// <summary>
    /// Whether the POS grid tracks this product's stock at all. Off means the
    /// product never counts as out of stock or gets capped by VALIDAR STOCK.
    /// Default on, so existing products keep the behavior that
    /// existed before the toggle.
    /// </summary>
    public bool TracksStock { get; set; } = true;

    /// <summary>Marks the product as a supply; product pages can filter on it.</summary>
    public bool IsSupply { get; set; }

    /// <summary>Pinned products lead the POS grid — ordered with the other pinned.</summary>
    public bool IsPinned { get; set; }

    /// <summary>Manual position in the POS grid. Empty orders by name; dragging sets these.</summary>
    public int? DisplayOrder { get; set; }

    /// <summary>
    /// The contents product when this product is a pack of it; a pack sells as itself and
    /// holds no stock of its own.
    /// </summary>
    public Guid? PackOfProductId { get; set; }

    /// <summary>How many units of the contents product one pack holds; 1 for a product.</summary>
    public decimal UnitsPerPack { get; set; } = 1m;

    /// <summary>True when the product is a pack of another product.</summary>
    public bool IsPack => PackOfProductId is not null;

    /// <summary>True when the product keeps stock of its own: it tracks stock and is no pack.</summary>
    public bool HoldsStock => TracksStock && !IsPack;

    // Prices live here, one per currency.
    public ICollection<ProductPrice> Prices { get; init; } = [];

    // The links are kept out of the sync payload, which carries their ids; each row has its own event.
    [JsonIgnore]
    public Brand? Brand { get; set; }

    [JsonIgnore]
    public Category? Category { get; set; }

    [JsonIgnore]
    public UnitOfMeasure? UnitOfMeasure { get; set; }
}
