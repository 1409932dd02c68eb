/*
 * Finds cost sheets still marked current after another version superseded them and clears the
 * flag, one organization at a time. RunAsync scans every organization, bypassing the tenant
 * filter, for current sheets that have a previous version. It then gives each non-empty
 * organization id its own scope and a context scoped to that organization, and calls RunForAsync.
 * RunForAsync loads that organization's current drafts, lets CostSheetVersioning pick the
 * superseded ones, stamps them and saves under a repair-specific actor.
 */
using Valdarex.Recipes;
using Valdarex.Recipes.Entities;
using Valdarex.Recipes.Enums;
using Valdarex.Ui.Core.Infrastructure.Sync;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Valdarex.Ui.Core.Infrastructure.Data;

/// <summary>
/// Clears <see cref="CostSheet.IsCurrent"/> from cost sheets that were superseded
/// by another version in their chain but still claim to be current.
///
/// <para>Runs at startup, before the client's first post-login sync, so that sync
/// does not pull the unrepaired rows back over the fix. The repaired rows get
/// <c>UpdatedAt = now</c> so the following push carries them to the server.
/// Idempotent: once a superseded sheet says <c>IsCurrent = false</c> it is out of
/// this working set.</para>
/// </summary>
public static class CostSheetCurrentRepair
{
    /// <summary>
    /// Passes a fixed label and the organization id to SyncCoverage.DeriveId, so the repair's actor
    /// device depends only on the organization.
    /// </summary>
    public static Guid ActorDeviceFor(Guid organizationId) =>
        SyncCoverage.DeriveId("cost-sheet-current-repair", organizationId);

    public static async Task<int> RunAsync(
        IServiceProvider services,
        CancellationToken ct = default)
    {
        List<Guid> organizations;
        await using (var probe = services.CreateAsyncScope())
        {
            var ctx = probe.ServiceProvider.GetRequiredService<ValdarexDbContext>();
            organizations = await ctx.Set<CostSheet>()
                .IgnoreQueryFilters(["Tenant"])          // platform-wide candidate scan
                .Where(c => c.IsCurrent && c.PreviousVersionId != null)
                .Select(c => c.OrganizationId)
                .Distinct()
                .ToListAsync(ct);
        }

        int repaired = 0;
        // Guid.Empty is skipped, and a fresh scope per organization keeps one pass's tracked
        // entities and organization scoping out of the next.
        foreach (var organizationId in organizations.Where(o => o != Guid.Empty))
        {
            await using var orgScope = services.CreateAsyncScope();
            var ctx = orgScope.ServiceProvider.GetRequiredService<ValdarexDbContext>();
            ctx.ScopeToOrganization(organizationId);
            repaired += await RunForAsync(ctx, organizationId, ct);
        }

        return repaired;
    }

    /// <summary>
    /// The per-organization repair, using the caller's context. Harmless when
    /// there is nothing to repair.
    /// </summary>
    public static async Task<int> RunForAsync(
        ValdarexDbContext db, Guid organizationId, CancellationToken ct = default)
    {
        var lineages = await db.Set<CostSheet>()
            .Include(c => c.Lines).Include(c => c.Rates)
            .Where(c => c.OrganizationId == organizationId && c.IsCurrent
                     && c.Status == CostSheetStatus.Draft)
            .ToListAsync(ct);
        if (lineages.Count < 2) return 0;    // a duplicate needs at least two rows

        // The actor is disposed only when the method returns, after SaveChangesAsync, so the save
        // runs while it is in effect.
        using var actor = db.ActingAs(organizationId, ActorDeviceFor(organizationId));
        var changed = CostSheetVersioning.RepairSupersededCurrents(lineages);
        if (changed.Count == 0) return 0;

        // All repaired sheets get one timestamp, and the returned count is what RunAsync adds up
        // across organizations.
        var now = DateTime.UtcNow;
        foreach (var cs in changed) cs.UpdatedAt = now;
        await db.SaveChangesAsync(ct);
        return changed.Count;
    }
}
