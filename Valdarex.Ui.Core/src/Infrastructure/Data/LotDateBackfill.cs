/*
 * Fills a lot's missing manufacture and expiry dates from other lots of the same product, once per
 * business. RunAsync finds every business that owns lots and runs RunForAsync for each in its own
 * scoped context. A one-time marker records each finished business so that it is never processed
 * again. The lots are loaded, changed in memory through LotDateRules.FillMissing, and saved in one
 * batch.
 */
using Valdarex.Inventory;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Infrastructure.Sync;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Valdarex.Ui.Core.Infrastructure.Data;

/// <summary>
/// Gives a lot's dates whatever reads back when they are missing — see
/// <see cref="LotDateRules"/> for the defaults.
///
/// Where other lots of the same product carry dates, those are what fill the gap — see
/// <c>LotDateRules.FillMissing</c>. No stock is changed and no figure moves.
/// </summary>
public static class LotDateBackfill
{
    public const string MarkerGroup = "inventory";
    public const string MarkerName = "lot_dates_filled";

    /// <summary>The device id this step's own writes are synced as — a stable
    /// per-organization pseudo-id, see <see cref="SyncCoverage.DeriveId"/>.</summary>
    public static Guid ActorDeviceFor(Guid organizationId) =>
        SyncCoverage.DeriveId("lot-date-step", organizationId);

    public static async Task<int> RunAsync(IServiceProvider services, CancellationToken ct = default)
    {
        List<Guid> organizations;
        await using (var probe = services.CreateAsyncScope())
        {
            var db = probe.ServiceProvider.GetRequiredService<ValdarexDbContext>();
            // Distinct plus the empty-id filter below means only real businesses that own at least
            // one lot are visited.
            organizations = await db.Lots.IgnoreQueryFilters(["Tenant"])
                .Select(l => l.OrganizationId).Distinct().ToListAsync(ct);
        }

        var written = 0;
        foreach (var org in organizations.Where(o => o != Guid.Empty))
        {
            await using var scope = services.CreateAsyncScope();
            var db = scope.ServiceProvider.GetRequiredService<ValdarexDbContext>();
            db.ScopeToOrganization(org);
            // Businesses already marked add 0, so a repeat run returns 0.
            written += await RunForAsync(db, org, ct);
        }
        return written;
    }

    /// <returns>How many lots were enriched, 0 if the marker existed already.</returns>
    public static async Task<int> RunForAsync(
        ValdarexDbContext db, Guid organizationId, CancellationToken ct = default)
    {
        // One pass per organization is what the marker is for.
        if (await OneTimeMarker.IsDoneAsync(db, organizationId, MarkerGroup, MarkerName, ct))
            return 0;

        // Today is passed into FillMissing so every lot in this run uses the same day.
        var today = DateOnly.FromDateTime(LocalDay.Today);
        var filled = 0;

        // The writes are synced as this step's own pseudo-device.
        using (db.ActingAs(organizationId, ActorDeviceFor(organizationId)))
        {
            // Read, project in memory, write, so the date rules stay in the one place
            // `LotDateRules` itself already lives.
            var lots = await db.Lots.ToListAsync(ct);
            // Only lots of the same product lend dates to one another.
            foreach (var group in lots.GroupBy(l => l.ProductId))
            {
                // Most recently touched first.
                var dated = group.OrderByDescending(l => l.UpdatedAt).ToList();
                // Each known date is taken on its own, so the two can come from different lots.
                // Example: if the newest lot has only an expiry, the expiry comes from it and the
                // manufacture date from the next-newest lot that has one.
                var knownManufactured = dated.FirstOrDefault(l => l.ManufacturedOn is not null)?.ManufacturedOn;
                var knownExpires = dated.FirstOrDefault(l => l.ExpiresOn is not null)?.ExpiresOn;
                // Nothing the owner ever recorded for this product at all: do not enrich it.
                if (knownManufactured is null && knownExpires is null) continue;

                foreach (var lot in group)
                {
                    var dates = LotDateRules.FillMissing(
                        lot.ManufacturedOn, lot.ExpiresOn, knownManufactured, knownExpires, today);
                    // A null result leaves the lot untouched and uncounted.
                    if (dates is null) continue;

                    (lot.ManufacturedOn, lot.ExpiresOn) = dates.Value;
                    filled++;
                }
            }
            // All changed lots are saved in a single call, made while the acting scope is still
            // open.
            await db.SaveChangesAsync(ct);
        }

        // The marker is written only after a successful save, so a failed save leaves the business
        // to be retried. It is also written when no lot was filled, so that business is not
        // scanned again.
        await OneTimeMarker.MarkDoneAsync(db, organizationId, MarkerGroup, MarkerName, ct);
        return filled;
    }
}
