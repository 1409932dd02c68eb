/*
 * One line of a sale, tied to it by SaleId. The Sale back-reference is left out of JSON so that
 * serializing an item does not loop back through its sale.
 */
using System.Text.Json.Serialization;

namespace Valdarex.POS.Entities;

public class SaleItem
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public Guid SaleId { get; init; }
    public Guid? ProductId { get; init; }
    public string? Description { get; set; }
    public decimal Quantity { get; init; }
    public decimal UnitPrice { get; init; }
    public decimal Subtotal { get; init; }

    [JsonIgnore]
    public Sale Sale { get; init; } = null!;
}
