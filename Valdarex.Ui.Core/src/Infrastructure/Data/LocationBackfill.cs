/*
 * Adds a default store location for each business and attaches any stock movement or till that has
 * no location to it. RunAsync first lists every business that has currencies, tills or lots. It
 * then gives each business its own scoped context and calls RunForAsync. RunForAsync returns early
 * when nothing needs doing. Otherwise it inserts the location and runs two bulk updates in one
 * transaction. It compares a stock fingerprint taken before and after these writes and commits
 * only if the two match.
 */
using Valdarex.Inventory;
using Valdarex.Inventory.Entities;
using Valdarex.Inventory.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Valdarex.Ui.Core.Infrastructure.Data;

/// <summary>
/// Creates the organization's place-of-business row the first time a build with
/// locations runs on data that was created before there was one.
///
/// A database written by an earlier build holds stock movements and cash registers with
/// nowhere for them to be. Every query joins to the location row, and where a join finds
/// nothing the row is dropped — so rows that reference a place that does not exist stop
/// being countable at all.
///
/// One row per organization because the key is fixed by it (see <see cref="DefaultLocation.IdFor"/>).
/// </summary>
public static class LocationBackfill
{
    /// <summary>What the row is called. Any name works; this is simply not empty.</summary>
    public const string DefaultName = "Tienda";

    /// <summary>
    /// The place every migrated movement and <see cref="CashRegister"/> is pinned to.
    /// Deterministic (see <see cref="DefaultLocation.IdFor"/>).
    /// </summary>
    public static Location CreateDefault(Guid organizationId, string name) => new()
    {
        Id = DefaultLocation.IdFor(organizationId),
        CreatedAt = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc),
        // Fixed, not the migration's clock.
        UpdatedAt = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc),
        OrganizationId = organizationId,
        Name = string.IsNullOrWhiteSpace(name) ? DefaultName : name.Trim(),
        Kind = LocationKind.Store,
        Active = true,
    };

    /// <summary>
    /// Sweeps every organization present in this database — not just the current
    /// device's.
    /// </summary>
    public static async Task RunAsync(IServiceProvider services, CancellationToken ct = default)
    {
        // Businesses are gathered in a short-lived scope so this context is disposed before any
        // per-business work starts.
        List<Guid> organizations;
        await using (var probe = services.CreateAsyncScope())
        {
            var db = probe.ServiceProvider.GetRequiredService<ValdarexDbContext>();
            // Union removes duplicates, so a business that appears in all three tables is still
            // listed once; the tenant filter is ignored so every business is found.
            organizations = await db.Currencies.IgnoreQueryFilters(["Tenant"])
                .Select(c => c.OrganizationId)
                .Union(db.CashRegisters.IgnoreQueryFilters(["Tenant"]).Select(r => r.OrganizationId))
                .Union(db.Lots.IgnoreQueryFilters(["Tenant"]).Select(l => l.OrganizationId))
                .ToListAsync(ct);
        }

        // Rows with an empty business id are skipped, so no location is ever created for the empty
        // key.
        foreach (var org in organizations.Where(o => o != Guid.Empty))
        {
            await using var scope = services.CreateAsyncScope();
            var db = scope.ServiceProvider.GetRequiredService<ValdarexDbContext>();
            // Each business gets a fresh context scoped to it, so tracked entities and filters
            // from one business never carry into the next.
            db.ScopeToOrganization(org);
            await RunForAsync(db, org, ct);
        }
    }

    /// <summary>
    /// Whether the organization already carries any currencies, cash registers or lots.
    /// </summary>
    public static async Task<bool> IsVisitedAsync(ValdarexDbContext db, Guid organizationId, CancellationToken ct = default)
    {
        // The checks run in order and stop at the first hit, so at most three queries are made.
        if (await db.Currencies.IgnoreQueryFilters(["Tenant"]).AnyAsync(c => c.OrganizationId == organizationId, ct))
            return true;
        if (await db.CashRegisters.IgnoreQueryFilters(["Tenant"]).AnyAsync(r => r.OrganizationId == organizationId, ct))
            return true;
        return await db.Lots.IgnoreQueryFilters(["Tenant"]).AnyAsync(l => l.OrganizationId == organizationId, ct);
    }

    /// <summary>
    /// Idempotent, and safe to run against a database that already has locations:
    /// in a steady state it only reads and exits.
    /// </summary>
    public static async Task RunForAsync(ValdarexDbContext db, Guid organizationId, CancellationToken ct = default)
    {
        // Write-off reasons are seeded on every call, even when the location work below returns
        // early.
        await WriteOffReasonSeed.EnsureAsync(db, organizationId, ct);
        var defaultId = DefaultLocation.IdFor(organizationId);

        // Soft-deleted rows count too: a deleted row still holds the id, and adding
        // another would duplicate it.
        var hasStore = await db.Locations.IgnoreQueryFilters(["SoftDelete"])
            .AnyAsync(l => l.Id == defaultId, ct);

        var unplacedMovements = await db.LotMovements.AnyAsync(m => m.LocationId == Guid.Empty, ct);

        var unpinnedRegisters = await db.CashRegisters.IgnoreQueryFilters(["SoftDelete"])
            .AnyAsync(r => r.LocationId == Guid.Empty, ct);
        // In the steady state the three reads above are the only work done.
        if (hasStore && !unplacedMovements && !unpinnedRegisters) return;

        // The transaction covers the insert, both bulk updates and both fingerprints, so a thrown
        // mismatch leaves the disposed, uncommitted transaction to undo everything.
        await using var tx = await db.Database.BeginTransactionAsync(ct);
        var before = await StockFingerprintAsync(db, ct);

        if (!hasStore)
        {
            // The location is saved before the bulk updates, so the row exists by the time
            // movements and tills point at its id.
            using (db.ApplyingRemoteChanges())
            {
                db.Locations.Add(CreateDefault(organizationId, DefaultName));
                await db.SaveChangesAsync(ct);
            }
        }

        // `updated_at` unchanged on purpose: this is putting data where it can be
        // found, not the owner changing anything.
        await db.LotMovements.Where(m => m.LocationId == Guid.Empty)
            .ExecuteUpdateAsync(s => s.SetProperty(m => m.LocationId, defaultId), ct);

        // Soft-deleted tills are repointed too, so none is left with an empty location.
        await db.CashRegisters.IgnoreQueryFilters(["SoftDelete"])
            .Where(r => r.LocationId == Guid.Empty)
            .ExecuteUpdateAsync(s => s.SetProperty(r => r.LocationId, defaultId), ct);

        var after = await StockFingerprintAsync(db, ct);
        // All three parts must match; per-lot sums catch quantity moved between lots even when the
        // row count and grand total stay the same.
        if (before.Rows != after.Rows || before.Total != after.Total || !before.ByProduct.SequenceEqual(after.ByProduct))
        {
            throw new InvalidOperationException(
                "Location backfill changed the stock figures; rolled back. "
                + $"Before: {before.Rows} movements, {before.Total}. After: {after.Rows} movements, {after.Total}.");
        }

        await tx.CommitAsync(ct);
    }

    /// <summary>
    /// Builds the comparison key for RunForAsync. Example: movements of 5 and -2 on one lot give
    /// (2, 3, [lot: 3]).
    /// </summary>
    static async Task<(int Rows, decimal Total, List<KeyValuePair<Guid, decimal>> ByProduct)> StockFingerprintAsync(ValdarexDbContext db, CancellationToken ct)
    {
        var rows = await db.LotMovements.Select(m => new { m.LotId, m.Quantity }).ToListAsync(ct);
        // Sorting by key makes SequenceEqual compare the same lots position by position regardless
        // of row order.
        var byProduct = rows.GroupBy(r => r.LotId)
            .Select(g => new KeyValuePair<Guid, decimal>(g.Key, g.Sum(r => r.Quantity)))
            .OrderBy(p => p.Key)
            .ToList();
        return (rows.Count, rows.Sum(r => r.Quantity), byProduct);
    }
}
