using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Valdarex.Inventory.Entities;
using Valdarex.Purchasing.Entities;

namespace Valdarex.Purchasing.Abstractions;

/// <summary>
/// Operaciones de negocio de <see cref="Package"/>.
/// </summary>
public interface IPackageService
{
    Task<Package> CreateAsync(Package package, CancellationToken ct = default);
    Task AddItemAsync(Guid packageId, PackageItem item, CancellationToken ct = default);
    Task RemoveItemAsync(Guid packageId, Guid itemId, CancellationToken ct = default);
    Task AddExpenseAsync(Guid packageId, PackageExpense expense, CancellationToken ct = default);
    Task RemoveExpenseAsync(Guid packageId, Guid expenseId, CancellationToken ct = default);
    Task<Package> DuplicateAsync(Guid packageId, string name, CancellationToken ct = default);
    /// <summary>Recalcula totales delegando en el motor de costeo.</summary>
    Task RecalculateTotalsAsync(Guid packageId, CancellationToken ct = default);
    Task SetPurchaseDateAsync(Guid packageId, DateOnly purchaseDate, CancellationToken ct = default);
    Task SetDetailsAsync(Guid packageId, string name, string? description, CancellationToken ct = default);
    Task SetRateAsync(Guid packageId, Guid currencyId, decimal rateToBase, CancellationToken ct = default);

    /// <summary>Costea y confirma el paquete desde los rates ya aplicados de sus items/gastos.</summary>
    Task<Package> ConfirmAsync(Guid packageId, Guid userId, CancellationToken ct = default);

    /// <summary>
    /// Revierte una compra confirmada: devuelve su mercancía si sigue sin tocar.
    /// Cada lote confirmada debe conservar intacta su movimiento <c>Entry</c> y estar a cero; el traslado
    /// a la bodega de destino no lo descalifica, es el único otro movimiento que la confirmación crea.
    /// Las líneas sin lote (<see cref="System.Guid.Empty"/>: receta o producto sin lote) devuelven su
    /// stock a la proyección directamente, sin tocar <c>LotMovement</c>. El paquete pasa a <c>Reverted</c> y su identidad sigue siendo el alimento del
    /// punto de venta hasta que se creen las piezas; de una
    /// reversión no se puede reabrir — duplícalo para reintentar. Devuelve los movimientos inversos
    /// de las lotes.
    /// </summary>
    Task<IReadOnlyList<LotMovement>> RevertAsync(Guid packageId, Guid userId, string? note = null, CancellationToken ct = default);

    /// <summary>
    /// Indica si la bodega de destino de una compra sigue siendo cambiable: todavía
    /// confirmada y con sus lotes sin descargos. Mover el traslado sólo tiene sentido antes de eso,
    /// porque después cruzaría <c>LocationId</c>, que es historia inmutable de una salida.
    /// </summary>
    Task<DestinationChangeCheck> CheckDestinationChangeAsync(Guid packageId, CancellationToken ct = default);

    /// <summary>
    /// Mueve el traslado de destino de una compra ya confirmada, sin revertirla. Es el
    /// arreglo exigido por el 025a: la excepción a "revertir, corregir y confirmar otra vez" para la
    /// bodega, que no compromete condiciones de venta.
    ///
    /// No calcula el stock resultante: lo traslada. El control de existencias mira la suma de todas las
    /// lotes, y un traslado interno no la cambia; lo que cambia son las existencias de cada bodega, que
    /// es exactamente el objeto del cambio.
    /// </summary>
    /// <exception cref="DestinationChangeBlockedException">
    /// <paramref name="locationId"/> no es la bodega actual y el paquete ya no es cambiable. Falla en
    /// duro antes de tocar nada.
    /// </exception>
    Task SetDestinationAsync(Guid packageId, Guid? locationId, Guid userId, string? note = null, CancellationToken ct = default);
}
