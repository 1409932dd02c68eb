namespace Valdarex.Purchasing.Enums;

/// <summary>
/// Estado de una compra-paquete. <see cref="Draft"/> es editable; <see cref="Confirmed"/> descarga el
/// inventario y queda inmutable — no por un criterio de protección genérico sino porque operar con
/// otra moneda (o generar transferencias) sobre una compra ya cerrada mezclaría dos monedas o
/// duplicaría la mercancía obtenida. <see cref="Reverted"/> es un estado
/// terminal y auditable a donde se llega por
/// <see cref="Abstractions.IPackageService.RevertAsync"/>: los movimientos de
/// las lotes se conservan y una compra revertida no se reabre — duplícala para reintentar.
/// </summary>
public enum PackageStatus
{
    Draft,
    Confirmed,
    /// <summary>Compra revertida e inmutable: ya no invalida necesidades de reabastecimiento. Se vuelve a ver en empaquetados, donde alimenta las piezas.</summary>
    Reverted
}
