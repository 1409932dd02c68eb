/*
 * Resolves a product's unit cost in base currency. It first tries the product's current cost sheet
 * through the calculator. When there is no sheet, or the calculator throws
 * InvalidOperationException, it falls back to the newest lot by CreatedAt. A pack is resolved
 * through its parent product, and the parent's cost is multiplied by UnitsPerPack. The single,
 * breakdown and batch entry points share FromSheetAsync and the newest-lot lookup, and the batch
 * path swaps pack ids for parent ids before one batched sheet query.
 */
using Valdarex.Catalog.Abstractions;
using Valdarex.Inventory.Abstractions;
using Valdarex.Recipes.Abstractions;
using Valdarex.Recipes.Enums;
using Valdarex.Recipes.Entities;

namespace Valdarex.Recipes;

/// <summary>
/// recipes.md (Cost sheet — uso en Productos). Resuelve el costo de un producto para el campo
/// read-only "Costo" del formulario de Producto. Se apoya en la CostSheet del producto y el
/// "Cálculo del precio front": si el artículo no tiene ficha, cae a el lote más reciente
/// (<c>MAX(Lot.CreatedAt)</c>) en moneda base. El costo así producido NO se persiste.
/// </summary>
public class ProductCostResolver(
    ICostSheetRepository costSheets,
    ICostSheetCalculator calculator,
    ILotRepository lots,
    ICurrencyRepository currencies,
    IProductRepository? products = null
) : IProductCostResolver
{
    /// <summary>
    /// recipes.md (Datos del receptor — pack). Si el artículo es un pack (<c>PackOfProductId</c> seteado), devuelve el
    /// producto sueltos y las unidades por pack para que el costo se calcule sobre el producto suelto y se multiplique.
    /// Es <c>null</c> si el artículo no es un pack o no se pasó el repositorio.
    /// </summary>
    private async Task<(Guid parentId, decimal unitsPerPack)?> PackOfAsync(Guid productId, CancellationToken ct)
    {
        // Without the product repository every product is treated as a non-pack, so a pack gets
        // its own sheet or lot cost instead of a scaled parent cost.
        if (products is null)
            return null;
        var product = await products.GetByIdAsync(productId, ct);
        // A product that is not found returns null here, so it is resolved as a non-pack.
        // UnitsPerPack is used as stored, so a value of zero makes the pack cost zero.
        return product?.PackOfProductId is { } parentId ? (parentId, product.UnitsPerPack) : null;
    }

    public async Task<decimal?> ResolveAsync(
        Guid organizationId, Guid productId, CostMarginFormula formula, CancellationToken ct = default)
    {
        // Pack: el costo se calcula sobre el producto suelto (unidad de medida) y se multiplica por las unidades del pack.
        if (await PackOfAsync(productId, ct) is var (parentId, unitsPerPack))
        {
            // Only one level is followed: the parent is resolved with ResolveOwnAsync, so a parent
            // that is itself a pack is costed from its own sheet or lot.
            var parentUnit = await ResolveOwnAsync(organizationId, parentId, formula, ct);
            // For example, a parent unit cost of 2.50 with 12 units per pack gives 30.00. When the
            // parent has no cost, the pack gets null, with no fallback to the pack's own sheet.
            return parentUnit is { } value ? value * unitsPerPack : null;
        }

        return await ResolveOwnAsync(organizationId, productId, formula, ct);
    }

    private async Task<decimal?> ResolveOwnAsync(
        Guid organizationId, Guid productId, CostMarginFormula formula, CancellationToken ct)
    {
        var sheet = await costSheets.GetCurrentByProductAsync(productId, ct);
        // A sheet that exists but cannot be calculated also yields null here, so both cases fall
        // through to the lot.
        if (await FromSheetAsync(sheet, formula, ct) is { } fromSheet)
            return fromSheet;

        // Sin ficha (o con ficha que no puede calcularse): lote más reciente en moneda base.
        var baseCurrency = await currencies.GetBaseAsync(organizationId, ct);
        // When the organization has no base currency the result is null, even if the product has
        // lots.
        return baseCurrency is null ? null : await FromNewestLotAsync(organizationId, productId, baseCurrency.Id, ct);
    }

    public async Task<ProductCostBreakdown?> ResolveBreakdownAsync(
        Guid organizationId, Guid productId, CostMarginFormula formula, CancellationToken ct = default)
    {
        // Pack: el costo se calcula sobre el producto suelto y se multiplica por las unidades del pack; se arma el resumen
        // sobre el costo suelto y se multiplican también sus montos a moneda base y el último costo de lote.
        if (await PackOfAsync(productId, ct) is var (parentId, unitsPerPack))
        {
            var parent = await ResolveOwnBreakdownAsync(organizationId, parentId, formula, ct);
            // Both Paid and LotUnitCost are scaled by the pack size. LotUnitCost stays null when
            // the parent's is null, because a null decimal times a number is null. The lot
            // currency is kept unchanged.
            return parent is null
                ? null
                : new ProductCostBreakdown(
                    parent.Paid * unitsPerPack,
                    parent.LotUnitCost * unitsPerPack,
                    parent.LotCurrencyId);
        }

        return await ResolveOwnBreakdownAsync(organizationId, productId, formula, ct);
    }

    private async Task<ProductCostBreakdown?> ResolveOwnBreakdownAsync(
        Guid organizationId, Guid productId, CostMarginFormula formula, CancellationToken ct)
    {
        var sheet = await costSheets.GetCurrentByProductAsync(productId, ct);
        // When the cost comes from the sheet, both lot fields stay null, which marks that no
        // foreign-currency lot was involved.
        if (await FromSheetAsync(sheet, formula, ct) is { } fromSheet)
            return new ProductCostBreakdown(fromSheet, LotUnitCost: null, LotCurrencyId: null);

        // Sin ficha (o con ficha que no puede calcularse): último lote (por CreatedAt), en moneda base.
        // Si su moneda es la base, `Paid` es el costo unitario final del lote tal cual; si es otra
        // ("margen en moneda extranjera"), `Paid` lo convierte a moneda base y se guarda además el
        // costo original del lote con su moneda.
        var baseCurrency = await currencies.GetBaseAsync(organizationId, ct);
        if (baseCurrency is null)
            return null;
        // All of the product's lots are loaded and ordered in memory. OrderByDescending is stable,
        // so on a CreatedAt tie the lot the repository returned first wins.
        var newestLot = (await lots.GetByProductAsync(organizationId, productId, ct))
            .OrderByDescending(l => l.CreatedAt)
            .FirstOrDefault();
        if (newestLot is null)
            return null;
        // A base-currency lot is returned without rounding, and its lot fields stay null.
        if (newestLot.CostCurrencyId == baseCurrency.Id)
            return new ProductCostBreakdown(newestLot.FinalUnitCost, LotUnitCost: null, LotCurrencyId: null);
        // For example, a lot cost of 10.00 at AppliedRate 1.2347 gives Paid 12.35, while
        // LotUnitCost keeps 10.00 in the lot's own currency.
        return new ProductCostBreakdown(
            Math.Round(newestLot.FinalUnitCost * newestLot.AppliedRate, 2),
            LotUnitCost: newestLot.FinalUnitCost,
            LotCurrencyId: newestLot.CostCurrencyId);
    }

    /// <summary>
    /// Skips the cost sheet and does not follow packs, so a pack id is costed only from its own
    /// lots.
    /// </summary>
    public async Task<decimal?> ResolveFromLotAsync(
        Guid organizationId, Guid productId, CancellationToken ct = default)
    {
        var baseCurrency = await currencies.GetBaseAsync(organizationId, ct);
        return baseCurrency is null ? null : await FromNewestLotAsync(organizationId, productId, baseCurrency.Id, ct);
    }

    public async Task<(decimal Amount, Guid CurrencyId)?> ResolveFromLotInLotCurrencyAsync(
        Guid organizationId, Guid productId, CancellationToken ct = default)
    {
        // El último lote (por CreatedAt), tal cual: costo y moneda originales del lote, sin convertir.
        var newest = (await lots.GetByProductAsync(organizationId, productId, ct))
            .OrderByDescending(l => l.CreatedAt)
            .FirstOrDefault();
        // Needs no base currency and applies no conversion or rounding. Pack ids are not
        // redirected to their parent.
        return newest is null ? null : (newest.FinalUnitCost, newest.CostCurrencyId);
    }

    public async Task<IReadOnlyDictionary<Guid, decimal>> ResolveManyAsync(
        Guid organizationId, IReadOnlyList<Guid> productIds, CostMarginFormula formula, CancellationToken ct = default)
    {
        // Empty input returns an empty map without calling any repository.
        if (productIds.Count == 0)
            return new Dictionary<Guid, decimal>();

        // Pack: el costo se calcula sobre el producto suelto y se multiplica por las unidades del pack. Se consulta el
        // parent (distinto al pack) y se arma el mapa sobre los packs.
        var packs = products is null
            ? new List<Valdarex.Catalog.Entities.Product>()
            : (await products.GetByIdsAsync(productIds, ct)).Where(p => p.PackOfProductId is not null).ToList();
        // When none of the ids is a pack, they go straight to the batch resolution unchanged.
        if (packs.Count == 0)
            return await ResolveManyOwnAsync(organizationId, productIds, formula, ct);

        var packIds = packs.Select(p => p.Id).ToHashSet();
        // Sends every non-pack id plus each pack's parent, deduplicated. For example, ids [A, P]
        // where P is a pack of A are queried as [A] only once.
        var queried = productIds.Where(id => !packIds.Contains(id))
            .Concat(packs.Select(p => p.PackOfProductId!.Value)).Distinct().ToList();
        var own = await ResolveManyOwnAsync(organizationId, queried, formula, ct);

        var result = new Dictionary<Guid, decimal>();
        // Iterates the caller's ids, so a parent added only because of a pack is left out of the
        // result.
        foreach (var id in productIds)
            if (!packIds.Contains(id) && own.TryGetValue(id, out var c))
                result[id] = c;
        // A pack whose parent has no resolvable cost is simply absent from the map rather than
        // mapped to zero.
        foreach (var pack in packs)
            if (own.TryGetValue(pack.PackOfProductId!.Value, out var parentCost))
                result[pack.Id] = parentCost * pack.UnitsPerPack;
        return result;
    }

    private async Task<IReadOnlyDictionary<Guid, decimal>> ResolveManyOwnAsync(
        Guid organizationId, IReadOnlyList<Guid> productIds, CostMarginFormula formula, CancellationToken ct)
    {
        var result = new Dictionary<Guid, decimal>();
        if (productIds.Count == 0)
            return result;

        // Sheets are fetched in one batched call, but lots are still loaded per product inside the
        // loop. The base currency is looked up once and reused for every product.
        var sheets = await costSheets.GetCurrentByProductsAsync(organizationId, productIds, ct);
        var baseCurrency = await currencies.GetBaseAsync(organizationId, ct);

        foreach (var productId in productIds)
        {
            // A missing entry leaves sheet null, which FromSheetAsync treats as no sheet.
            sheets.TryGetValue(productId, out var sheet);
            // A product with neither a usable sheet nor a lot, or any lot while the base currency
            // is missing, gets no entry at all.
            if (await FromSheetAsync(sheet, formula, ct) is { } fromSheet)
            {
                result[productId] = fromSheet;
                continue;
            }

            // Sin ficha (o con ficha que no puede calcularse): lote más reciente en moneda base.
            if (baseCurrency is not null &&
                await FromNewestLotAsync(organizationId, productId, baseCurrency.Id, ct) is { } lotCost)
                result[productId] = lotCost;
        }

        return result;
    }

    /// <summary>
    /// Calcula el costo desde la ficha vigente, o null si no hay ficha o no se puede calcular
    /// (p. ej. no hay cotización de la moneda de la ficha hacia la base).
    /// </summary>
    private async Task<decimal?> FromSheetAsync(CostSheet? sheet, CostMarginFormula formula, CancellationToken ct)
    {
        if (sheet is null)
            return null;
        try
        {
            // Only InvalidOperationException is caught, so any other exception from the calculator
            // reaches the caller.
            var result = await calculator.CalculateAsync(sheet, formula, ct);
            return result.TotalUnitCost;
        }
        catch (InvalidOperationException)
        {
            // recipes.md — Cálculo del precio front: con ficha, pero sin cotización de su moneda hacia la
            // base, no se puede convertir ni en moneda de origen. Caer a el costo del último lote.
            return null;
        }
    }

    /// <summary>
    /// Costo unitario del lote más reciente alojado en el artículo (max CreatedAt), en moneda base.
    /// </summary>
    private async Task<decimal?> FromNewestLotAsync(
        Guid organizationId, Guid productId, Guid baseCurrencyId, CancellationToken ct)
    {
        // Uses the same in-memory newest-by-CreatedAt selection as the breakdown path, so both
        // report the same lot.
        var newest = (await lots.GetByProductAsync(organizationId, productId, ct))
            .OrderByDescending(l => l.CreatedAt)
            .FirstOrDefault();
        if (newest is null)
            return null;
        // Only converted amounts are rounded to two decimals, with midpoints rounded to even by
        // Math.Round's default. A base-currency cost is returned as stored.
        if (newest.CostCurrencyId == baseCurrencyId)
            return newest.FinalUnitCost;
        // Se redondea el producto a céntimos, como el resto de importes monetarios.
        return Math.Round(newest.FinalUnitCost * newest.AppliedRate, 2);
    }
}
