using Valdarex.Sync;

namespace Valdarex.Catalog.Entities;

/// <summary>
/// The earlier form of a pack: a package of a product, kept as a ledger. Each one is carried
/// forward as a Product of its own (PackOfProductId, UnitsPerPack) and then retired.
/// </summary>
public class ProductPack : SyncableEntity
{
    /// <summary>The contents product.</summary>
    public Guid ProductId { get; init; }

    public string Name { get; set; } = string.Empty;

    public string? Barcode { get; set; }

    public decimal UnitsPerPack { get; set; } = 1m;

    /// <summary>Price in the base currency.</summary>
    public decimal Price { get; set; }

    public Guid? EnteredCurrencyId { get; set; }

    public decimal? EnteredAmount { get; set; }

    public bool Active { get; set; } = true;

    public bool IsPinned { get; set; }

    public int? DisplayOrder { get; set; }
}
