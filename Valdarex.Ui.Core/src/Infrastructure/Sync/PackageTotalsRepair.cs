/*
 * Recomputes every package's totals from its items, once per organisation. It first checks for a
 * marker setting under the given scope. It then loads all the organisation's packages,
 * soft-deleted ones included, with their items and totals, and saves the corrected totals in the
 * same save as a new marker. A second run finds the marker and returns 0 without touching data.
 */
using Valdarex.Ui.Core.Infrastructure.Data;
using Valdarex.Catalog.Entities;
using Valdarex.Ui.Core.Infrastructure.Auth;
using Valdarex.Catalog.Enums;
using Valdarex.Purchasing;
using Valdarex.Purchasing.Entities;
using Microsoft.EntityFrameworkCore;

namespace Valdarex.Ui.Core.Infrastructure.Sync;

/// <summary>
/// Alinea con sus artículos los totales de los paquetes de la organización, incluidos los
/// borrados. Se ejecuta una vez por organización y deja una marca en los ajustes.
/// </summary>
public static class PackageTotalsRepair
{
    public const string DoneName = "package_totals_repaired";

    public static async Task<int> RunAsync(ValdarexDbContext db, Guid organizationId,
        Guid markerScopeId, CancellationToken ct = default)
    {
        // The marker is matched on organisation, group, name, device scope and scope id, so a
        // different markerScopeId runs the repair again.
        if (await db.Set<Setting>().AnyAsync(s => s.OrganizationId == organizationId
            && s.Group == "sync" && s.Name == DoneName
            && s.Scope == SettingScope.Device && s.ScopeId == markerScopeId, ct))
            return 0;

        // Lifts only the filter named "SoftDelete", so deleted packages are repaired too while any
        // other filters still apply.
        var packages = await db.Set<Package>().IgnoreQueryFilters(["SoftDelete"])
            .Where(p => p.OrganizationId == organizationId)
            .Include(p => p.Items).Include(p => p.Totals)
            .ToListAsync(ct);

        var changed = 0;
        // Counts only the packages whose totals SyncTotals reports as changed; a first run that
        // changes nothing also returns 0.
        foreach (var package in packages)
            if (PackageService.SyncTotals(package, PackageService.TotalsOf(package))) changed++;

        // The timestamp is round-trip format in UTC, and the marker is written even when no
        // package changed.
        db.Set<Setting>().Add(new Setting
        {
            OrganizationId = organizationId, Group = "sync", Name = DoneName,
            Scope = SettingScope.Device, ScopeId = markerScopeId,
            Payload = DateTime.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture)
        });
        // The totals and the marker are committed in one save, so if it fails, neither is written
        // and the next run repeats the repair.
        await db.SaveChangesAsync(ct);
        return changed;
    }
}
