using System.Collections.Generic;
using Valdarex.Purchasing.Enums;
using Valdarex.Sync;

namespace Valdarex.Purchasing.Entities;

/// <summary>
/// Compra-paquete: encabezado de una compra ligera a un proveedor. Contiene líneas de producto
/// (<see cref="PackageItem"/>), gastos a decidir (<see cref="PackageExpense"/>) y totales agrupados
/// por moneda de capital (<see cref="PackageTotal"/>).
/// En fase borrador se reemplazan líneas opcionalmente desde una <c>PurchaseTemplate</c>;
/// al confirmar existe sólo como historial y los <c>PackageItem</c> pasan a ser
/// precursores inmutables de las lotes.
/// </summary>
public class Package : SyncableEntity
{
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public System.DateOnly PurchaseDate { get; set; } = System.DateOnly.FromDateTime(System.DateTime.Now);
    public PackageStatus Status { get; set; } = PackageStatus.Draft;
    /// <summary>Cuándo se confirmó el paquete (transición Draft → Confirmed); <c>null</c> mientras sea borrador.</summary>
    public System.DateTime? ConfirmedAt { get; set; }
    /// <summary>
    /// Bodega en la que se descarga el inventario de las líneas al confirmar una compra.
    /// <c>null</c> = bodega física por defecto de la organización.
    /// </summary>
    public System.Guid? LocationId { get; set; }

    public ICollection<PackageItem> Items { get; init; } = new List<PackageItem>();
    public ICollection<PackageTotal> Totals { get; init; } = new List<PackageTotal>();
    public ICollection<PackageExpense> Expenses { get; init; } = new List<PackageExpense>();
}
