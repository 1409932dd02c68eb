/*
 * Turns each product package into a sellable Product of its own, one organization at a time, and
 * then records a one-time marker so the step never repeats for that organization. RunAsync finds
 * the organizations that have package rows and gives each its own scoped context. RunForAsync does
 * the work for one organization: it checks the marker, loads the packages with their parents,
 * images and the base currency, and adds a Product (plus an optional price and image) per package.
 * It then soft-deletes every package, saves once, and only after that writes the marker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Valdarex.Catalog.Entities;
using Valdarex.Ui.Core.Infrastructure.Sync;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Valdarex.Ui.Core.Infrastructure.Data;

/// <summary>
/// One-time data step that carries every <see cref="ProductPack"/> forward as
/// a retail <see cref="Product"/> — the domain model's <em>pack sells as
/// ITSELF</em>.
///
/// <para>Reads the LEDGER (<see cref="ProductPack"/>), not the denormalised
/// <see cref="Product.PackOfProductId"/> projection.</para>
///
/// <para><b>Idempotent and conservative.</b> A pack whose Product already
/// exists (same id) gets no second Product — a second run, or a run after a
/// few packages have already been carried across, only finishes the rest.
/// Every created Product copies its parent's category / brand / unit /
/// stock-tracking flag.</para>
///
/// <para>The ledger row is <em>retired</em> (soft-deleted), not removed: it
/// stays as the audit trail of what the package was. The Product's Id IS the
/// package's Id — stable foreign keys, no remapping anywhere.</para>
/// </summary>
public static class ProductPackBackfill
{
    // The pack→product carry-across is a ONE-TIME data step — marker-gated so
    // it can never run twice. The (catalog, packs_as_products) marker is its
    // completion record.
    public const string MarkerGroup = "catalog";
    public const string MarkerName = "packs_as_products";

    /// <summary>The stable DEVICE that stamps the carried-across rows. A
    /// one-time backfill has no physical device of its own, so it borrows one
    /// DETERMINISTIC per org rather than minting a fresh DEVICE id every start,
    /// derived through <see cref="SyncCoverage.DeriveId"/>.
    /// </summary>
    public static Guid ActorDeviceFor(Guid organizationId) =>
        SyncCoverage.DeriveId("pack-product-step", organizationId);

    /// <summary>
    /// Runs the carry-across for every organization that has ProductPack
    /// ledger rows, each in its own scope pinned to that organization.
    /// Returns the number of ledger rows carried forward this run.
    /// </summary>
    public static async Task<int> RunAsync(
        IServiceProvider services, CancellationToken ct = default)
    {
        // Organizations that actually have ledger rows to carry forward —
        // skip the rest entirely (but each per-org run re-checks the marker,
        // so a re-run of RunAsync is a clean no-op).
        List<Guid> organizations;
        // The probe scope is disposed before any per-organization work starts, so its context is
        // never shared with the writes below.
        await using (var probe = services.CreateAsyncScope())
        {
            var cloudDb = probe.ServiceProvider.GetRequiredService<ValdarexDbContext>();
            // Only the "Tenant" filter is dropped, so packages from every organization are seen;
            // any other named filters on ProductPack still apply.
            organizations = await cloudDb.Set<ProductPack>()
                .IgnoreQueryFilters(["Tenant"])
                .Select(p => p.OrganizationId)
                .Distinct()
                .ToListAsync(ct);
        }

        var created = 0;
        // Rows with an empty organization id are skipped entirely and never get a marker.
        foreach (var organizationId in organizations.Where(o => o != Guid.Empty))
        {
            // A fresh scope per organization keeps each context's tracked entities and
            // organization pin separate from the next one's.
            await using var orgScope = services.CreateAsyncScope();
            var db = orgScope.ServiceProvider.GetRequiredService<ValdarexDbContext>();
            // The context is pinned before RunForAsync runs, so the queries there use this
            // organization's filters.
            db.ScopeToOrganization(organizationId);
            created += await RunForAsync(db, organizationId, ct);
        }
        // This is the sum of newly created Products across all organizations; organizations
        // already marked add 0.
        return created;
    }

    /// <summary>
    /// The carry-across itself, pinned to one tenant's context. Split out of
    /// <see cref="RunAsync"/> so it can be exercised directly. Returns the
    /// number of ledger rows carried forward.
    /// </summary>
    public static async Task<int> RunForAsync(
        ValdarexDbContext db, Guid organizationId, CancellationToken ct = default)
    {
        // Once the marker exists this returns 0 without querying or touching any package row.
        if (await OneTimeMarker.IsDoneAsync(
                db, organizationId, MarkerGroup, MarkerName, ct))
            return 0;

        var created = 0;
        // The time is captured once so every package retired in this run gets the same DeletedAt
        // and UpdatedAt.
        var now = DateTime.UtcNow;
        {
            // An explicit system context (organization + stable actor device)
            // stamps every write of this step.
            using var __system = db.ActingAs(organizationId, ActorDeviceFor(organizationId));

            // This query keeps the context's query filters, so it returns only the rows this
            // scoped context exposes, oldest first.
            var packs = await db.Set<ProductPack>()
                .OrderBy(p => p.CreatedAt)
                .ToListAsync(ct);

            if (packs.Count > 0)
            {
                var packIds = packs.Select(p => p.Id).ToList();
                var parentIds = packs.Select(p => p.ProductId).Distinct().ToList();

                // Idempotence key: a ProductPack Id that is ALREADY a Product
                // id. The soft-delete filter would hide a retired-earlier row, so
                // bypass it to build the complete existing-id set.
                var existingIds  = (await db.Set<Product>().IgnoreQueryFilters(["SoftDelete"])
                    .Where(p => packIds.Contains(p.Id))
                    .Select(p => p.Id).ToListAsync(ct)).ToHashSet();
                // Soft-deleted parents are loaded too, so a package whose parent was deleted still
                // takes its name, category, brand and unit. Only a parent missing from the table
                // leaves these null.
                var parentsById  = await db.Set<Product>().IgnoreQueryFilters(["SoftDelete"])
                    .Where(p => parentIds.Contains(p.Id)).ToDictionaryAsync(p => p.Id, ct);
                // ToDictionaryAsync throws if two images share a PackId, and that fails the whole
                // organization before anything is saved.
                var imageByPack  = await db.Set<ProductPackImage>()
                    .Where(i => packIds.Contains(i.PackId))
                    .ToDictionaryAsync(i => i.PackId, ct);
                // If no currency is flagged as base, no prices are created at all, and the
                // products are still added.
                var baseCurrency = await db.Set<Currency>()
                    .FirstOrDefaultAsync(c => c.IsBase, ct);

                foreach (var pack in packs)
                {
                    // A package whose Id already belongs to a Product gets no new Product, but it
                    // still falls through to the retirement below.
                    if (!existingIds.Contains(pack.Id)) // already carried — no second Product
                    {
                        // On a miss, parent stays null. Name then falls back to the package name
                        // alone, Active becomes false, category, brand and unit are null, and
                        // TracksStock defaults to true.
                        parentsById.TryGetValue(pack.ProductId, out var parent);

                        // For example, parent "Cola" with package "6-pack" gives "Cola – 6-pack".
                        // An active package whose parent is soft-deleted gives Active = false.
                        db.Set<Product>().Add(new Product
                        {
                            Id              = pack.Id,
                            OrganizationId  = organizationId,
                            // Parent name plus the package's own name; the
                            // package's name alone when the parent is gone.
                            Name            = parent is null ? pack.Name : string.Concat(parent.Name, " – ", pack.Name),
                            Barcode         = pack.Barcode, // the package keeps any barcode it had
                            Active          = pack.Active && parent is { IsDeleted: false },
                            IsPinned        = pack.IsPinned,
                            DisplayOrder    = pack.DisplayOrder,
                            CategoryId      = parent?.CategoryId,
                            BrandId         = parent?.BrandId,
                            UnitOfMeasureId = parent?.UnitOfMeasureId,
                            TracksStock     = parent?.TracksStock ?? true,
                            IsSupply        = false,
                            MinStock        = 0m, // a package has no PAR; the contents product keeps the one that matters
                            PackOfProductId = pack.ProductId,
                            UnitsPerPack    = pack.UnitsPerPack,
                            CreatedAt       = pack.CreatedAt,
                        });

                        // A price is what makes a product "sold here". Base-currency
                        // price of the package; entered-currency detail preserved.
                        if (baseCurrency is not null && pack.Price > 0m)
                        {
                            // The price id comes from a fixed label plus the package id rather
                            // than a fresh Guid. A package priced at 0 or less gets a Product with
                            // no price.
                            db.Set<ProductPrice>().Add(new ProductPrice
                            {
                                Id                = SyncCoverage.DeriveId("pack-product-price", pack.Id),
                                ProductId         = pack.Id,
                                CurrencyId        = baseCurrency.Id,
                                Price             = pack.Price,
                                EnteredCurrencyId = pack.EnteredCurrencyId,
                                EnteredAmount     = pack.EnteredAmount,
                            });
                        }

                        // A pack that carried its own photo brings it over as a
                        // product image.
                        if (imageByPack.TryGetValue(pack.Id, out var photo))
                        {
                            // The image id is derived from its own label and the package id. The
                            // bytes are copied by reference from the loaded package image.
                            db.Set<ProductImage>().Add(new ProductImage
                            {
                                Id             = SyncCoverage.DeriveId("pack-product-image", pack.Id),
                                OrganizationId = organizationId,
                                ProductId      = pack.Id,
                                Bytes          = photo.Bytes,
                                ThumbnailBytes = photo.ThumbnailBytes,
                            });
                        }

                        // Only newly added Products are counted. Packages that were already
                        // carried across are retired but not counted.
                        created++;
                    }

                    // Retire the ledger row: it is the package's audit trail now,
                    // not live state. Its Id is its Product's Id, so the off-list
                    // pack is self-describing without it.
                    pack.DeletedAt = now;
                    // Every loaded package is retired, including ones whose Product existed before
                    // this run.
                    pack.UpdatedAt = now;
                }

                // One save covers all added Products, prices, images and retirements. If it
                // throws, the marker below is never written, so the next run tries this
                // organization again.
                await db.SaveChangesAsync(ct);
            }
        }
        // The marker lands even when the ledger was empty.
        await OneTimeMarker.MarkDoneAsync(
            db, organizationId, MarkerGroup, MarkerName, ct);
        // The marker is written by a separate call after the save, so a failure here leaves the
        // new products saved but the step unmarked.
        return created;
    }
}
