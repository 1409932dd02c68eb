using Valdarex.Catalog.Entities;

namespace Valdarex.Catalog;

/// <summary>Why a pack was refused.</summary>
public enum ProductPackError
{
    None,
    ParentMissing,
    ParentIsPack,
    ParentIsSelf,
    HasPacks,
    IsSupply,
    UnitsInvalid,
    IsPack
}

/// <summary>Raised when a save or delete would break a pack rule.</summary>
public sealed class ProductPackRuleException(ProductPackError error)
    : InvalidOperationException($"Pack rule refused: {error}.")
{
    public ProductPackError Error { get; } = error;
}

/// <summary>
/// The pack rules: a pack is a product that sells a number of units of another product
/// (its contents). Only one level deep: the contents product is no pack, and a product that
/// has packs cannot become one. Pure logic, no DbContext.
/// </summary>
public static class ProductPackRule
{
    /// <summary>
    /// The first rule the product breaks as a pack of <paramref name="parent"/>, or None.
    /// A product without PackOfProductId is no pack and always passes.
    /// </summary>
    public static ProductPackError Check(Product product, Product? parent, bool hasPacks)
    {
        if (product.PackOfProductId is not { } parentId) return ProductPackError.None;
        if (parentId == product.Id) return ProductPackError.ParentIsSelf;
        if (parent is null) return ProductPackError.ParentMissing;
        if (parent.Id == product.Id) return ProductPackError.ParentIsSelf;
        if (parent.IsPack) return ProductPackError.ParentIsPack;
        if (hasPacks) return ProductPackError.HasPacks;
        if (product.IsSupply) return ProductPackError.IsSupply;
        // Units per pack count in the contents product's unit.
        if (QuantityRules.Check(product.UnitsPerPack, parent.UnitOfMeasure) != QuantityCheck.Valid)
            return ProductPackError.UnitsInvalid;
        return ProductPackError.None;
    }

    /// <summary>
    /// Copies onto the pack what it takes from its contents product: category, brand, unit
    /// and the stock-tracking flag.
    /// </summary>
    public static void Inherit(Product pack, Product parent)
    {
        pack.CategoryId = parent.CategoryId;
        pack.BrandId = parent.BrandId;
        pack.UnitOfMeasureId = parent.UnitOfMeasureId;
        pack.TracksStock = parent.TracksStock;
    }

    /// <summary>The whole packs that <paramref name="onHand"/> units of the contents make up.</summary>
    public static decimal WholePacks(decimal onHand, decimal unitsPerPack) =>
        unitsPerPack > 0 ? decimal.Floor(onHand / unitsPerPack) : 0m;
}
