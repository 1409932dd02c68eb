namespace Valdarex.Purchasing.Entities;

/// <summary>
/// Trazabilidad de una lote hasta su origen: la línea de compra y la
/// compra-paquete de la que salió. Es lo que alimenta, más adelante, los informes de valuación
/// del inventario a precio de compra. Cada lote guarda su propio renglón; varias lotes de un mismo
/// descargo parcial apuntan a la misma línea de paquete.
/// </summary>
public class LotOrigin
{
    public System.Guid Id { get; init; } = System.Guid.NewGuid();
    public System.Guid OrganizationId { get; init; }
    public System.Guid LotId { get; init; }
    public System.Guid PackageItemId { get; init; }
    public System.DateTime CreatedAt { get; init; } = System.DateTime.UtcNow;

    // Kept out of the sync payload, which carries the id; the package line has its own event.
    [System.Text.Json.Serialization.JsonIgnore]
    public PackageItem PackageItem { get; init; } = null!;
}
