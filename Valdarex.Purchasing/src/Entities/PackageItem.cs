using System.Text.Json.Serialization;

namespace Valdarex.Purchasing.Entities;

/// <summary>
/// Línea de un <see cref="Package"/>. En borrador <c>Quantity</c> es el valor editable; al confirmar el
/// paquete deja de editarse y se liquida a lotes, y los campos de costeo
/// (<c>PurchaseCost</c>, <c>QuantityObtained</c>, <c>LocationId</c>...) pasan a ser historial
/// inmutable — mismo criterio que para conversiones de producto y operaciones
/// de lote. Las fechas <c>ManufacturedOn</c>/<c>ExpiresOn</c> son la única excepción: se actualizan
/// en cada descargo (parcial o no) y, al confirmar, pasan además a la lote creada.
/// </summary>
public class PackageItem
{
    public System.Guid Id { get; init; } = System.Guid.NewGuid();
    public System.Guid PackageId { get; init; }
    public System.Guid ProductId { get; init; }
    public decimal Quantity { get; set; }
    public decimal PurchaseCost { get; set; }
    /// <summary>
    /// Satélite de <see cref="Valdarex.Catalog.Entities.ProductFormat"/>: cuál envase es
    /// este renglón. <c>null</c> cuando el producto tiene un solo formato. No reemplaza a
    /// <see cref="ProductId"/>: la marca y el tipo siguen siendo del producto.
    /// </summary>
    public System.Guid? FormatId { get; init; }
    /// <summary>
    /// Copia textual del nombre del formato al capturarlo.
    /// </summary>
    public string? FormatName { get; init; }
    /// <summary>
    /// Unidades de inventario que equivale cada unidad del renglón. <c>1</c> si no hay formato.
    /// </summary>
    public decimal UnitsPerFormat { get; init; } = 1m;
    public System.Guid PurchaseCurrencyId { get; init; }
    public System.Guid? SupplierId { get; init; }
    public decimal AppliedRate { get; set; }
    /// <summary>Gasto propio de la línea, ya en capital; se suma al subtotal de la línea al prorratear.</summary>
    public decimal? AssignedExpenseCost { get; set; }
    public decimal? FinalUnitCost { get; set; }
    public System.Guid? LocationId { get; set; }
    public System.DateOnly? ManufacturedOn { get; set; }
    public System.DateOnly? ExpiresOn { get; set; }
    public System.DateTime CreatedAt { get; init; } = System.DateTime.UtcNow;
    public System.DateTime UpdatedAt { get; set; } = System.DateTime.UtcNow;

    /// <summary>
    /// Cantidad en unidades de inventario: lo que entra al stock. Es <see cref="Quantity"/> multiplicada
    /// por <see cref="UnitsPerFormat"/> y es la única que el costeo prorratea o convierte a base; a la
    /// confirmación se descuenta ella del contenido disponible y no <see cref="Quantity"/>, que en cuanto
    /// hay formato son envases y no unidades de inventario.
    /// </summary>
    public decimal BaseQuantity => Quantity * UnitsPerFormat;

    /// <summary>Costo de compra unitario en la moneda de compra (<see cref="PurchaseCost"/> ÷ <see cref="UnitsPerFormat"/>).</summary>
    public decimal UnitPurchaseCost => UnitsPerFormat > 0 ? PurchaseCost / UnitsPerFormat : PurchaseCost;

    [JsonIgnore]
    public Package Package { get; init; } = null!;

    /// <summary>Whether the line names a location of its own other than its package's.</summary>
    public static bool LocationDiffers(PackageItem item)
        => item.LocationId is not null && item.LocationId != item.Package?.LocationId;
}
