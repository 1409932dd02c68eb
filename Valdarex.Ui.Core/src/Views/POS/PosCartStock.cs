/*
 * Reads current stock for every product in the cart in one repository call, either summed across
 * the whole org or limited to a single working location. ReadAsync returns the quantities, the
 * location it used (null for the org-wide sum) and the active locations it loaded, so the caller
 * does not need to fetch them again. For then turns those quantities into a tile's figures,
 * turning a holder's quantity into whole packs when a pack variant is shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Valdarex.Catalog;
using Valdarex.Catalog.Entities;
using Valdarex.Inventory;
using Valdarex.Inventory.Abstractions;
using Valdarex.Inventory.Entities;
using Valdarex.POS.Abstractions;

namespace Valdarex.Ui.Core.Views.POS;

/// <summary>
/// Stock reads for the POS cart screen — one read for a batch of products. When the
/// branch has more than one active location, the read is scoped to the WORKING LOCATION
/// (the register's setting, if one is set, else <c>DefaultLocation.IdFor(orgId)</c>).
/// A branch that has not opened locations keeps the plain branch-wide read.
/// </summary>
public static class PosCartStock
{
    /// <summary>
    /// Current quantity per product, read once for the whole cart. When the org has more
    /// than one active location, the read is scoped to the register's location (default
    /// location if the register has none) and that location is returned as the scope;
    /// otherwise the whole org is summed and the scope is null.
    /// </summary>
    public static async Task<(IReadOnlyDictionary<Guid, decimal> Stocks, Guid? Scope, IReadOnlyList<Location> Places)>
        ReadAsync(Guid orgId, IReadOnlyList<Guid> productIds,
                  ILotMovementRepository movementRepo, ICurrentRegister currentRegister,
                  ILocationRepository? locationRepo)
    {
        // Only a branch with more than one active location pays the register read;
        // a single-location branch has nothing to choose between.
        var places = locationRepo is null
            ? []
            : (await locationRepo.GetAllAsync(orgId)).Where(l => l.Active).ToList();
        // No location repository, or zero or one active location, falls back to the org-wide sum
        // with a null scope; the register is not read at all.
        if (places.Count <= 1)
            return (await movementRepo.SumQuantityByProductsAsync(orgId, productIds), null, places);

        var register = await currentRegister.GetAsync(orgId);
        // IdFor only when no register or register location is set.
        var here = register?.LocationId is { } picked && picked != Guid.Empty
            ? picked
            : DefaultLocation.IdFor(orgId);
        // Only movements at the chosen location are counted for each product.
        var stocks = await movementRepo.SumQuantityByProductsInLocationAsync(
            orgId, productIds, here);
        return (stocks, here, places);
    }

    /// <summary>
    /// A cart tile's stock: the holder's quantity when it tracks stock (else null), and the
    /// available quantity — for a pack, the whole packs that holder quantity makes up;
    /// otherwise the holder's quantity.
    /// </summary>
    public static (decimal? Holder, decimal? Pack) For(Product holder, Product? pack,
                                                       IReadOnlyDictionary<Guid, decimal> stocks)
    {
        // A tracked product missing from the dictionary reads 0, not null, so "no movements" shows
        // as empty stock. An untracked holder gives null for both results.
        decimal? holderStock = holder.TracksStock
            ? stocks.GetValueOrDefault(holder.Id) : null;
        var available = holderStock;
        // Conversion to packs happens only when a pack is given and the holder has a quantity;
        // otherwise available equals the holder quantity.
        if (pack is not null && holderStock is { } onHand)
            available = ProductPackRule.WholePacks(onHand, pack.UnitsPerPack);
        // Holder is always the raw holder quantity, even on pack tiles.
        return (holderStock, available);
    }
}
