/*
 * Tests the rules for a product sold as a fixed pack of another. Check returns one error code for
 * a proposed pack, given its contents product and whether the pack already has packs of its own.
 * Inherit copies catalogue data from the contents onto the pack. WholePacks counts how many full
 * packs a stock quantity makes.
 */
using Valdarex.Catalog;
using Valdarex.Catalog.Entities;
using Xunit;

namespace Valdarex.Tests.Catalog;

public class ProductPackRuleTests
{
    private static readonly UnitOfMeasure Piece = new() { Name = "Unidad", Abbreviation = "u" };

    /// <summary>
    /// The contents product carries a whole-number unit, and the pack's unit count is checked
    /// against it.
    /// </summary>
    private static Product Jar() => new() { Name = "Jar", UnitOfMeasure = Piece, UnitOfMeasureId = Piece.Id, CategoryId = Guid.NewGuid() };

    /// <summary>
    /// The pack sets only its link and unit count; its category and unit are expected to come from
    /// the contents.
    /// </summary>
    private static Product PackOf(Product parent, decimal units) =>
        new() { Name = "Six", PackOfProductId = parent.Id, UnitsPerPack = units };

    [Fact]
    public void A_pack_is_one_level_deep_and_never_of_itself()
    {
        var jar = Jar();
        var pack = PackOf(jar, 6m);
        Assert.Equal(ProductPackError.None, ProductPackRule.Check(pack, jar, hasPacks: false));

        // A pack of a pack is refused, which keeps nesting one level deep.
        Assert.Equal(ProductPackError.ParentIsPack, ProductPackRule.Check(PackOf(pack, 2m), pack, hasPacks: false));
        // A product that already has packs of its own cannot become a pack.
        Assert.Equal(ProductPackError.HasPacks, ProductPackRule.Check(pack, jar, hasPacks: true));
        Assert.Equal(ProductPackError.ParentMissing, ProductPackRule.Check(pack, parent: null, hasPacks: false));
        var self = new Product { Name = "Self" };
        // The link is set after construction because the product's own id is needed for it.
        self.PackOfProductId = self.Id;
        Assert.Equal(ProductPackError.ParentIsSelf, ProductPackRule.Check(self, self, hasPacks: false));
    }

    [Fact]
    public void A_supply_cannot_be_a_pack_and_its_units_follow_the_contents_unit()
    {
        var jar = Jar();
        var supply = PackOf(jar, 6m);
        supply.IsSupply = true;
        Assert.Equal(ProductPackError.IsSupply, ProductPackRule.Check(supply, jar, hasPacks: false));
        // 2.5 jars per pack fails because the jar's unit takes only whole numbers; zero fails as
        // well.
        Assert.Equal(ProductPackError.UnitsInvalid, ProductPackRule.Check(PackOf(jar, 2.5m), jar, hasPacks: false));
        Assert.Equal(ProductPackError.UnitsInvalid, ProductPackRule.Check(PackOf(jar, 0m), jar, hasPacks: false));
    }

    [Fact]
    public void A_pack_takes_its_contents_catalogue_data_holds_no_stock_and_counts_whole_packs()
    {
        var jar = Jar();
        jar.TracksStock = false;
        var pack = PackOf(jar, 6m);
        ProductPackRule.Inherit(pack, jar);

        Assert.Equal(jar.CategoryId, pack.CategoryId);
        Assert.Equal(jar.UnitOfMeasureId, pack.UnitOfMeasureId);
        // TracksStock follows the contents, which is false here.
        Assert.False(pack.TracksStock);
        Assert.True(pack.IsPack);
        // Even with TracksStock set, a product linked as a pack holds no stock of its own.
        Assert.False(new Product { TracksStock = true, PackOfProductId = jar.Id }.HoldsStock);
        // 17 units make 2 full packs of 6; the remaining 5 units are not counted.
        Assert.Equal(2m, ProductPackRule.WholePacks(17m, 6m));
    }
}
