/*
 * Adds any missing system write-off reasons for one organization, using ids derived from the
 * organization and each reason key so that repeated runs find the same rows. Existing rows,
 * soft-deleted ones included, are looked up first, and only the missing reasons are inserted.
 */
using Valdarex.Inventory.Entities;
using Microsoft.EntityFrameworkCore;

namespace Valdarex.Ui.Core.Infrastructure.Data;

/// <summary>
/// Ensures every organization carries its non-deletable system reasons.
/// </summary>
public static class WriteOffReasonSeed
{
    /// <summary>
    /// One fixed value for both timestamps, so every seeded row gets identical CreatedAt and
    /// UpdatedAt whenever seeding runs.
    /// </summary>
    private static readonly DateTime Stamp = new(2026, 11, 7, 0, 0, 0, DateTimeKind.Utc);

    public static async Task EnsureAsync(ValdarexDbContext db, Guid organizationId, CancellationToken ct = default)
    {
        var ids = WriteOffReason.SystemReasons.Select(r => WriteOffReason.DerivedId(organizationId, r.Key)).ToList();
        var have = await db.WriteOffReasons.IgnoreQueryFilters(["SoftDelete"])
            .Where(r => ids.Contains(r.Id))
            .Select(r => r.Id)
            .ToListAsync(ct);

        var missing = WriteOffReason.SystemReasons
            .Where(r => !have.Contains(WriteOffReason.DerivedId(organizationId, r.Key)))
            .ToList();
        // Returns before the change scope opens when nothing is missing.
        if (missing.Count == 0)
            return;

        using var _ = db.ApplyingRemoteChanges();
        foreach (var (key, name) in missing)
        {
            db.WriteOffReasons.Add(new WriteOffReason
            {
                Id = WriteOffReason.DerivedId(organizationId, key),
                OrganizationId = organizationId,
                CreatedAt = Stamp,
                UpdatedAt = Stamp,
                Name = name,
                SystemKey = key,
                Active = true,
            });
        }

        await db.SaveChangesAsync(ct);
    }
}
