using Valdarex.Sync;

namespace Valdarex.Purchasing.Entities;

/// <summary>
/// Proveedor de compra-paquete: lugar de origen de la mercancía. Estrictamente
/// distinta del cliente de ventas — desacoplado por decisión del usuario.
/// </summary>
public class Supplier : SyncableEntity
{
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public bool Active { get; set; } = true;
}
