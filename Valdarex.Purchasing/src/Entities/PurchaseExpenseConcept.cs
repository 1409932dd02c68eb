using Valdarex.Sync;

namespace Valdarex.Purchasing.Entities;

/// <summary>
/// Concepto de gasto de compra: etiqueta del catálogo por organización
/// para categorizar los gastos editables de un paquete (flete, aduana, seguro, etc.). No
/// contiene monto, moneda ni tasa — el gasto al que se liga sigue siendo <see cref="PackageExpense"/>.
/// Editar el nombre o desactivarlo cambia también el gasto ligado, porque el gasto sólo guarda un
/// FK a este registro y no copia el nombre; eliminar el concepto está prohibido de forma dura
/// mientras exista al menos un gasto ligado a él (el repositorio lo verifica antes de borrar).
/// </summary>
public class PurchaseExpenseConcept : SyncableEntity
{
    public string Name { get; set; } = string.Empty;
    public bool Active { get; set; } = true;
}
