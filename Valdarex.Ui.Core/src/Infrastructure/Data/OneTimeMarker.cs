/*
 * Lets a one-time effect run once per organization across synced devices by storing a setting row
 * whose id and timestamps are the same on every device. The caller checks IsDoneAsync, runs the
 * effect, then calls MarkDoneAsync. Both write through Build, which uses IdFor and FixedAt, so
 * every device produces an identical row. IsDoneAsync also repairs stray or duplicate marker rows
 * by replacing them with that row. Writes happen inside ApplyingRemoteChanges.
 */
using Valdarex.Catalog.Entities;
using Valdarex.Catalog.Enums;
using Valdarex.Ui.Core.Infrastructure.Sync;
using Microsoft.EntityFrameworkCore;

namespace Valdarex.Ui.Core.Infrastructure.Data;

/// <summary>
/// Cross-device "run once per organization" gate: an organization-scoped setting with a
/// deterministic id and FIXED timestamps, so N devices marking the same effect done write
/// the identical row and converge on one copy instead of each having written its own
/// per-device flag.
/// Marker semantics are DONE-only: a run that dies before <see cref="MarkDoneAsync"/>
/// simply re-runs.
/// </summary>
public static class OneTimeMarker
{
    /// <summary>Deterministic marker id every device agrees on.</summary>
    public static Guid IdFor(Guid organizationId, string group, string name)
        // Derived from key + org: a fresh Guid would be per-device and diverge.
        => SyncCoverage.DeriveId("one-time-marker", organizationId, group, name);

    /// <summary>
    /// True when any organization-scoped row holds the marker's natural key
    /// (organization/group/name). Rows that aren't exactly the canonical marker
    /// (deterministic id, fixed timestamps, payload "1") are replaced by it.
    /// </summary>
    public static async Task<bool> IsDoneAsync(
        ValdarexDbContext db, Guid organizationId, string group, string name,
        CancellationToken ct = default)
    {
        // Only organization-scoped rows count; a user-scoped setting with the same group and name
        // does not mark the effect done.
        var rows = await db.Settings.Where(s =>
                s.OrganizationId == organizationId && s.Group == group && s.Name == name
                && s.Scope == SettingScope.Organization)
            .ToListAsync(ct);
        if (rows.Count == 0) return false;
        var expectedId = IdFor(organizationId, group, name);
        // The row is treated as canonical only when the id, both timestamps and the payload all
        // match what Build produces; anything else, including duplicates, is rewritten.
        if (rows.Count == 1 && rows[0].Id == expectedId
            && rows[0].CreatedAt == FixedAt && rows[0].UpdatedAt == FixedAt
            && rows[0].Payload == "1")
            return true;

        // Replace the non-canonical rows with the canonical marker; either shape
        // already satisfied the gate.
        using (db.ApplyingRemoteChanges())
        {
            // The first save removes the old rows before the canonical row is added. A stray row
            // can share the canonical id, and EF Core cannot track two instances with the same key
            // at once.
            db.Settings.RemoveRange(rows);
            await db.SaveChangesAsync(ct);
            db.Settings.Add(Build(organizationId, group, name));
            await db.SaveChangesAsync(ct);
        }

        return true;
    }

    /// <summary>Mark done — no-op when already marked (the row is immutable: fixed ids AND
    /// fixed timestamps → N devices write the identical row, never a diverging one), and
    /// attached under the bypass (Settings with ScopeId null is create-permission-exempt).</summary>
    public static async Task MarkDoneAsync(
        ValdarexDbContext db, Guid organizationId, string group, string name,
        CancellationToken ct = default)
    {
        // This check can itself rewrite the marker rows, and it returns early when the marker is
        // already there.
        if (await IsDoneAsync(db, organizationId, group, name, ct)) return;
        using (db.ApplyingRemoteChanges())
        {
            db.Settings.Add(Build(organizationId, group, name));
            // When this save throws, no marker is stored, so the next check reports not done and
            // the effect runs again.
            await db.SaveChangesAsync(ct);   // retry failure leaves eligibility false
        }
    }

    /// <summary>
    /// Every field comes from the key or a constant, so two devices build the same row field for
    /// field.
    /// </summary>
    private static Setting Build(Guid organizationId, string group, string name) => new()
    {
        Id = IdFor(organizationId, group, name),
        OrganizationId = organizationId,
        Group = group, Name = name,
        Scope = SettingScope.Organization,
        Payload = "1",
        // Fixed timestamps: identical row from N devices → identical LWW win.
        CreatedAt = FixedAt, UpdatedAt = FixedAt
    };

    /// <summary>The marker's epoch — one fixed instant shared by every device and run, so
    /// markers written on different devices are identical instead of diverging on
    /// UpdatedAt.</summary>
    public static readonly DateTime FixedAt =
        new(2026, 11, 20, 0, 0, 0, DateTimeKind.Utc);
}
