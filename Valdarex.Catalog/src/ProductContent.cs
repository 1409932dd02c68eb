using Valdarex.Catalog.Entities;

namespace Valdarex.Catalog;

/// <summary>
/// The content rule of a product: a product sold in a composite unit whose content varies from
/// item to item (a sack, a jar) states its content in the unit's base unit.
/// </summary>
public static class ProductContent
{
    /// <summary>Whether a product in <paramref name="unit"/> needs its content entered.</summary>
    public static bool RequiresContent(UnitOfMeasure? unit) =>
        unit is { IsComposite: true, VariableContent: true };

    /// <summary>
    /// How much of its base unit one unit of the product holds: the product's own content when the
    /// unit's content varies, else the unit's fixed factor; null when a variable content is not given.
    /// </summary>
    public static decimal? BaseQuantityPerUnit(Product product, UnitOfMeasure unit) =>
        unit.VariableContent ? (product.Content is > 0m ? product.Content : null) : unit.Factor;
}
