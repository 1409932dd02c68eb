using System.Collections.Generic;
using System.Linq;
using Valdarex.Inventory;
using Valdarex.Inventory.Entities;
using Valdarex.Inventory.Enums;

namespace Valdarex.Purchasing;

/// <summary>
/// Reglas de las lotes creadas por <see cref="PackageService.ConfirmAsync"/>, compartidas entre el
/// servicio que las ejecuta y el punto de venta que decide qué ofrece.
/// </summary>
/// <remarks>
/// No entran en <see cref="PackageService"/> porque no escriben nada: son proyecciones puras del
/// historial de movimientos. Dos criterios —la frontera "no tocada" para permitir revertir y el
/// stock por bodega de una lote— que tenían que coincidir hasta en decimal, y que ahora se leen de
/// un único lugar.
/// </remarks>
public static class PurchaseLotRules
{
    /// <summary>
    /// El movimiento <c>Transfer</c> con que la confirmación corrige la bodega inicial de una
    /// lote. Se identifica por el par <see cref="LotMovementType.Transfer"/> +
    /// <c>ReferenceType</c> <c>Package</c> + el <c>ReferenceId</c> del descargo, en vez de
    /// por un tipo propio: no añade nada que el contrato de la tabla no ofrezca, y los rastros
    /// antiguos sin este marcador se tratan como tocados, lo que por sí solo prohíbe modificarlos.
    /// </summary>
    public static bool IsDestinationMove(LotMovement movement, System.Guid packageId)
        => movement is not null
           && movement.Type == LotMovementType.Transfer
           && movement.ReferenceType == "Package"
           && movement.ReferenceId == packageId;

    /// <summary>
    /// Decide la frontera sobre los movimientos <b>de una sola lote</b>: el único <c>Entry</c> y ningún
    /// otro movimiento adelante, salvo el traslado con el que la propia confirmación fijó la bodega.
    /// Si alguno más existe la lote se tocó y revertir queda prohibido.
    /// </summary>
    public static bool IsUntouched(IReadOnlyList<LotMovement> lotMovements, System.Guid packageId)
    {
        int ins = 0;
        foreach (var m in lotMovements)
        {
            if (m.Type == LotMovementType.Entry) { ins++; continue; }
            if (IsDestinationMove(m, packageId)) continue;
            return false;
        }
        return ins == 1;
    }

    /// <summary>
    /// Suma el stock por bodega que otorga una lote a partir de sus movimientos. Es el mismo criterio
    /// que aplica <see cref="InventoryStockSync"/> a la proyección <c>LotStock</c>: un <c>LocationId</c>
    /// vacío cae en la bodega física de su organización, un <c>LocationId</c> poblado selecciona una
    /// fila existente. Si esos dos criterios divergen el descargo deja de casar con la proyección (lo
    /// reporta <see cref="InventoryAuditService.FindDeductionMismatchesAsync"/>), así que no deben
    /// definirse dos veces. Las vacías se omiten.
    /// </summary>
    public static IReadOnlyDictionary<System.Guid, decimal> StockByLocation(
        IReadOnlyList<LotMovement> lotMovements, System.Guid organizationId)
    {
        var defaultId = DefaultLocation.IdFor(organizationId);
        return lotMovements
            .GroupBy(m => m.LocationId == System.Guid.Empty ? defaultId : m.LocationId)
            .ToDictionary(g => g.Key, g => g.Sum(m => m.Quantity))
            .Where(kv => kv.Value != 0)
            .ToDictionary(kv => kv.Key, kv => kv.Value);
    }
}

/// <summary>
/// Motivo por el que la bodega de destino de una compra dejó de poder cambiarse.
/// </summary>
public enum DestinationChangeBlock
{
    /// <summary>El cambio está permitido.</summary>
    None,

    /// <summary>
    /// El paquete está en <see cref="Valdarex.Purchasing.Enums.PackageStatus.Reverted"/>. Una compra
    /// no se resucita: su bodega no se vuelve a tocar.
    /// </summary>
    Reverted,

    /// <summary>
    /// El descargo ya se ha movido después de confirmar. Mover la bodega sólo tendría sentido
    /// cruzando el campo <c>LocationId</c> de <c>LotMovement</c>, que es historia inmutable;
    /// así que se rechaza aquí en vez de degradarse en una vista.
    /// </summary>
    LotsTouched,
}

/// <summary>Resultado de <see cref="IPackageService.CheckDestinationChangeAsync"/>.</summary>
public sealed record DestinationChangeCheck(bool Allowed, DestinationChangeBlock Reason)
{
    public static readonly DestinationChangeCheck Yes = new(true, DestinationChangeBlock.None);
}

/// <summary>
/// Lo lanza <see cref="IPackageService.SetDestinationAsync"/> cuando la bodega no puede cambiarse.
/// El frontend no llama a ese método si <see cref="IPackageService.CheckDestinationChangeAsync"/>
/// ya dijo que no, así que el motivo es un invariante defendido y no una condición esperada.
/// </summary>
public sealed class DestinationChangeBlockedException : System.InvalidOperationException
{
    public DestinationChangeBlockedException(DestinationChangeBlock reason)
        : base($"The purchase's destination can no longer change: {reason}.") => Reason = reason;

    public DestinationChangeBlock Reason { get; }
}
