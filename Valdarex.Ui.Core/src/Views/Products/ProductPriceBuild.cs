namespace Valdarex.Ui.Core.Views.Products;

using Valdarex.Catalog.Entities;

/// <summary>One row of a price-build being saved: the entity plus the key of the error to show
/// for it.</summary>
public sealed record ProductPriceBuild(ProductPrice Row, string ErrorKey);
