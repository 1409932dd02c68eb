/*
 * Wraps a catalog Product for a picker list, keeping its name and flagging whether it was already
 * added.
 */
using Valdarex.Catalog.Entities;

namespace Valdarex.Ui.Core.Views.Purchases;

public class ProductPickerItem
{
    public ProductPickerItem(Product product, bool alreadyAdded)
    {
        Product = product;
        // Reading product.Name throws if product is null.
        Name = product.Name;
        AlreadyAdded = alreadyAdded;
    }

    public Product Product { get; }
    public string Name { get; }
    public bool AlreadyAdded { get; }

    public override string ToString()
    {
        return Name;
    }
}
