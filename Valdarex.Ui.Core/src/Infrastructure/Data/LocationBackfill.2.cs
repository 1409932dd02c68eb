using Valdarex.Auth.Constants;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Valdarex.Inventory;
using Valdarex.Inventory.Entities;
using Valdarex.Inventory.Enums;

namespace Valdarex.Ui.Core.Infrastructure.Data;

/// <summary>
/// Startup backfill that gives every organization its default location and places on it the rows that have none:
/// <list type="bullet">
///   <item>A default location per organization, created when missing.</item>
///   <item><c>lot_movements.location_id</c> rows still carrying <c>Guid.Empty</c>.</item>
///   <item><c>cash_registers.LocationId</c> rows still carrying <c>Guid.Empty</c>.</item>
/// </list>
/// Stock figures must be identical before and after, otherwise the transaction is rolled back.
/// Idempotent: safe to run on every start.
/// </summary>
public static class LocationBackfill
{
    public const string DefaultName = "Tienda";

    /// <summary>Builds the organization's default location (deterministic id, fixed timestamps, trimmed name or <see cref="DefaultName"/>).</summary>
    public static Location CreateDefault(Guid organizationId, string name)
    {
        var stamp = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        return new Location
        {
            Id = DefaultLocation.IdFor(organizationId),
            CreatedAt = stamp,
            UpdatedAt = stamp,
            OrganizationId = organizationId,
            Name = string.IsNullOrWhiteSpace(name) ? DefaultName : name.Trim(),
            Kind = LocationKind.Store,
            Active = true,
        };
    }

    /// <summary>Runs the backfill for every organization found in the database (tenant filter off).</summary>
    public static async Task RunAsync(IServiceProvider services, CancellationToken ct = default)
    {
        List<Guid> organizations;
        {
            await using var probe = services.CreateAsyncScope();
            var db = probe.ServiceProvider.GetRequiredService<ValdarexDbContext>();
            // `Tenant` filters stay off: the lookup must see every org's rows, not just the default one's.
            organizations = await db.Currencies.IgnoreQueryFilters(new[] { "Tenant" })
                .Select(c => c.OrganizationId)
                .Union(db.CashRegisters.IgnoreQueryFilters(new[] { "Tenant" }).Select(r => r.OrganizationId))
                .Union(db.Lots.IgnoreQueryFilters(new[] { "Tenant" }).Select(l => l.OrganizationId))
                .ToListAsync(ct);
        }
        foreach (var organizationId in organizations.Where(o => o != Guid.Empty))
        {
            await using var scope = services.CreateAsyncScope();
            var db = scope.ServiceProvider.GetRequiredService<ValdarexDbContext>();
            db.ScopeToOrganization(organizationId);
            await RunForAsync(db, organizationId, ct);
        }
    }

    /// <summary>
    /// Whether the organization has any currency, cash register or lot. Reads ignore the `Tenant` filter.
    /// </summary>
    public static async Task<bool> IsVisitedAsync(ValdarexDbContext db, Guid organizationId, CancellationToken ct = default)
    {
        var any = await db.Currencies.IgnoreQueryFilters(new[] { "Tenant" })
            .AnyAsync(c => c.OrganizationId == organizationId, ct);
        if (!any)
            any = await db.CashRegisters.IgnoreQueryFilters(new[] { "Tenant" })
                .AnyAsync(r => r.OrganizationId == organizationId, ct);
        if (!any)
            any = await db.Lots.IgnoreQueryFilters(new[] { "Tenant" })
                .AnyAsync(l => l.OrganizationId == organizationId, ct);

        return any;
    }

    /// <summary>Per-organization part (callers set the db scope to <paramref name="organizationId"/> first).</summary>
    public static async Task RunForAsync(ValdarexDbContext db, Guid organizationId, CancellationToken ct = default)
    {
        await WriteOffReasonSeed.EnsureAsync(db, organizationId, ct);

        var defaultId = DefaultLocation.IdFor(organizationId);
        var hasStore = await db.Locations.IgnoreQueryFilters(["SoftDelete"])
            .AnyAsync(l => l.Id == defaultId, ct);
        var unplacedMovements = await db.LotMovements.AnyAsync(m => m.LocationId == Guid.Empty, ct);
        var unplacedRegisters = await db.CashRegisters.IgnoreQueryFilters(["SoftDelete"])
            .AnyAsync(r => r.LocationId == Guid.Empty, ct);
        if (hasStore && !unplacedMovements && !unplacedRegisters) return;

        await using var tx = await db.Database.BeginTransactionAsync(ct);

        var before = await StockFingerprintAsync(db, ct);

        if (!hasStore)
        {
            using (db.ApplyingRemoteChanges())
            {
                db.Locations.Add(CreateDefault(organizationId, DefaultName));
                await db.SaveChangesAsync(ct);
            }
        }

        await db.LotMovements.Where(m => m.LocationId == Guid.Empty)
            .ExecuteUpdateAsync(s => s.SetProperty(m => m.LocationId, defaultId), ct);

        await db.CashRegisters.IgnoreQueryFilters(["SoftDelete"])
            .Where(r => r.LocationId == Guid.Empty)
            .ExecuteUpdateAsync(s => s.SetProperty(r => r.LocationId, defaultId), ct);

        var after = await StockFingerprintAsync(db, ct);
        if (before.Movements != after.Movements || before.Total != after.Total || !before.PerLot.SequenceEqual(after.PerLot))
            throw new InvalidOperationException(
                "Location backfill changed the stock figures; rolled back. " +
                $"Before: {before.Movements} movements, {before.Total}. After: {after.Movements} movements, {after.Total}.");

        await tx.CommitAsync(ct);
    }

    private static async Task<(int Movements, decimal Total, List<KeyValuePair<Guid, decimal>> PerLot)> StockFingerprintAsync(
        ValdarexDbContext db, CancellationToken ct)
    {
        var rows = await db.LotMovements.Select(m => new { m.LotId, m.Quantity }).ToListAsync(ct);
        var perLot = rows.GroupBy(r => r.LotId)
            .Select(g => new KeyValuePair<Guid, decimal>(g.Key, g.Sum(r => r.Quantity)))
            .OrderBy(p => p.Key).ToList();
        return (rows.Count, rows.Sum(r => r.Quantity), perLot);
    }
}
