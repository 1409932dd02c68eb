/*
 * Compares a physical count with the stock that the movements record at one location, and turns
 * each difference into correction movements, one per lot touched. PreviewAsync only reports system
 * and counted totals per product, plus whether the product has any lot. ApplyAsync validates the
 * input and recomputes the same totals per lot. It then splits each nonzero difference across lots
 * and hands the count, with its lines and movements, to the count repository in one call. Both
 * methods first merge repeated products through Merge, so a product listed twice is judged on its
 * summed quantity.
 */
using Valdarex.Inventory.Abstractions;
using Valdarex.Inventory.Entities;
using Valdarex.Inventory.Enums;

namespace Valdarex.Inventory;

/// <summary>
/// Cierre de caja: el conteo real de lo físico, contra lo que el sistema cree.
/// Cada diferencia se asienta como un MOVIMIENTO DE AJUSTE — el saldo no se retoca a mano,
/// de modo que de aquí en adelante todo se calcula igual y la diferencia queda como hecho.
/// </summary>
public class StockCountService
{
    private readonly ILocationRepository _locations;
    private readonly ILotRepository _lots;
    private readonly ILotMovementRepository _movements;
    private readonly IStockCountRepository _counts;

    public StockCountService(ILocationRepository locations, ILotRepository lots, ILotMovementRepository movements, IStockCountRepository counts)
    {
        _locations = locations;
        _lots = lots;
        _movements = movements;
        _counts = counts;
    }

    /// <summary>
    /// Lo que habría de aplicarse, sin aplicar nada: la merma y la diferencia por encontrado ya no se
    /// toleran en silencio — se le muestran a la persona, por producto, antes de tocar el inventario.
    /// El aviso de "ese producto no tiene lote" se da igual acá: la persona se entera antes de aplicar,
    /// no después del error.
    /// </summary>
    public async Task<IReadOnlyList<StockCountDifference>> PreviewAsync(
        Guid organizationId, Guid locationId, IReadOnlyList<CountedProduct> counted, CancellationToken ct = default)
    {
        // Repeated products are summed first, so the preview shows one row per product, and a
        // product with no movements here gets a system quantity of zero from GetValueOrDefault.
        var merged = Merge(counted);
        var systemByProduct = await _movements.SumQuantityByProductsInLocationAsync(
            organizationId, merged.Select(c => c.ProductId).ToList(), locationId, ct);

        var result = new List<StockCountDifference>();
        foreach (var c in merged)
        {
            // One lot lookup per product. HasLot is true if the product has any lot at all, even
            // one with no stock at this location, which matches the check ApplyAsync makes before
            // posting a difference.
            var productLots = await _lots.GetByProductAsync(organizationId, c.ProductId, ct);
            result.Add(new StockCountDifference(
                c.ProductId,
                systemByProduct.GetValueOrDefault(c.ProductId),
                c.Quantity,
                HasLot: productLots.Count > 0));
        }
        return result;
    }

    /// <returns>El cierre, con las diferencias que quedaron asentadas.</returns>
    public async Task<StockCount> ApplyAsync(
        Guid organizationId, Guid locationId, IReadOnlyList<CountedProduct> counted,
        Guid userId, string? note = null, CancellationToken ct = default)
    {
        // Both checks run on the raw list before merging, so a negative entry is rejected even if
        // another entry for the same product would offset it.
        if (counted.Count == 0)
            throw new StockCountException("A count needs at least one product.");
        if (counted.Any(c => c.Quantity < 0))
            throw new StockCountException("Counted quantities cannot be negative.");

        var location = await _locations.GetByIdAsync(locationId, ct);
        if (location is null || location.OrganizationId != organizationId)
            throw new StockCountException("Unknown location.");
        if (!location.Active)
            throw new StockCountException("The location must be active.");

        var count = new StockCount
        {
            OrganizationId = organizationId,
            LocationId = locationId,
            UserId = userId,
            Note = string.IsNullOrWhiteSpace(note) ? null : note.Trim()
        };
        // The code is derived from the Id the new count already holds, so it is known before
        // anything is saved.
        count.Code = StockCount.CodeFor(count.Id);

        // Movements stored with an empty LocationId are read as belonging to the organization's
        // default location, so counting that location also picks them up.
        var defaultId = DefaultLocation.IdFor(organizationId);
        var moves = new List<LotMovement>();

        foreach (var c in Merge(counted))
        {
            var productLots = await _lots.GetByProductAsync(organizationId, c.ProductId, ct);

            // Lo que el sistema cree que hay: los asientos que ya dan stock, del producto y del lugar.
            var here = (await _movements.GetByProductAsync(organizationId, c.ProductId, ct))
                .Where(m => (m.LocationId == Guid.Empty ? defaultId : m.LocationId) == locationId)
                .GroupBy(m => m.LotId)
                .ToDictionary(g => g.Key, g => g.Sum(m => m.Quantity));

            var system = here.Values.Sum();
            // Example: lots holding 6 and 4 here give a system quantity of 10. Counting 7 gives
            // -3, a shortage, and counting 12 gives +2, a surplus.
            var difference = c.Quantity - system;

            if (difference == 0) continue; // lo que cuenta graba la misma cantidad: no toca nada ni da movimiento.

            // This is checked only after a nonzero difference, so a product without lots whose
            // count matches the system still passes.
            if (productLots.Count == 0)
                throw new StockCountException($"Product {c.ProductId} has no lot to take the difference: receive it first.");

            Guid lotId;
            decimal applied;
            // A surplus goes whole to the newest lot, by creation time with Id breaking ties. A
            // shortage is split by LotAllocation over each lot's stock at this location, where
            // lots absent here enter with zero. Each returned part is negated, so a shortage of 3
            // becomes negative deltas that sum to -3.
            var allocations = difference > 0
                // Lo que sobra se asienta contra el último lote.
                ? [(productLots.OrderBy(l => l.CreatedAt).ThenBy(l => l.Id).Last().Id, difference)]
                // Lo que falta: del lote que lo tuvo, no de cualquiera — carne de otro lote no tapa el hueco.
                : LotAllocation.Allocate(
                    productLots.Select(l => new LotStock(l.Id, l.CreatedAt, here.GetValueOrDefault(l.Id))).ToList(),
                    -difference)
                  .Select(p => (p.LotId, -p.Quantity))
                  .ToList();

            foreach (var (id, delta) in allocations)
            {
                // La línea guarda lo asentado EN ESE LOTE, no lo que el producto entero movió:
                // reabierto y deshecho por lote, con la cantidad global repetida en cada línea
                // el reverso habría revertido ajustes que no ocurrieron en ese lote.
                lotId = id;
                applied = delta;

                // SystemQuantity and CountedQuantity are product totals repeated on every line of
                // the product, while Difference is only this lot's share.
                count.Lines.Add(new StockCountLine
                {
                    StockCountId = count.Id,
                    ProductId = c.ProductId,
                    LotId = lotId,
                    SystemQuantity = system,
                    CountedQuantity = c.Quantity,
                    Difference = applied
                });

                // ResultingStock is this lot's balance at this location after the correction: a
                // lot holding 4 that takes -3 ends at 1.
                moves.Add(new LotMovement
                {
                    LotId = lotId,
                    LocationId = locationId,
                    Type = LotMovementType.Correction,
                    Quantity = applied,
                    ReferenceId = count.Id,
                    ReferenceType = "StockCount",
                    Note = count.Note,
                    UserId = userId,
                    ResultingStock = here.GetValueOrDefault(lotId) + applied
                });
            }
        }

        // Reached when every counted product already matched, because zero differences were
        // skipped above.
        if (moves.Count == 0)
            throw new StockCountException("Nothing differs: there is nothing to apply.");

        await _counts.AddAsync(count, moves, ct);
        return count;
    }

    /// <summary>Si hubo dos veces el mismo producto en el mismo cierre, cuenta como una sola cifra.</summary>
    private static List<CountedProduct> Merge(IReadOnlyList<CountedProduct> counted) =>
        counted
            .GroupBy(c => c.ProductId)
            .Select(g => new CountedProduct(g.Key, g.Sum(x => x.Quantity)))
            .ToList();
}
