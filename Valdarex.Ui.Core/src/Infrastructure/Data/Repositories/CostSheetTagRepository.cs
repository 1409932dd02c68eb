/*
 * Manages an organization's cost sheet tags and the links that join tags to cost sheets. A tag is
 * added when the context does not yet track it, otherwise its tracked changes are saved. Deleting
 * a tag removes its links and stamps DeletedAt on the tag in a single save. SetLinksAsync, which
 * CopyLinksAsync also calls, compares a sheet's stored links with the wanted tag IDs and saves
 * once only if something changed.
 */
using Valdarex.Recipes.Abstractions;
using Valdarex.Recipes.Entities;
using Microsoft.EntityFrameworkCore;

namespace Valdarex.Ui.Core.Infrastructure.Data.Repositories;

/// <summary>
/// EF ile <see cref="CostSheetTag"/> / <see cref="CostSheetTagLink"/>. Tag silinince
/// o tag'e ait linkler de kaldırılır (orphan link kalmaz). Bağlantı kümesi
/// (<see cref="SetLinksAsync"/>) tek tag mutasyonu.
/// </summary>
public class CostSheetTagRepository : ICostSheetTagRepository
{
    private readonly ValdarexDbContext _db;

    public CostSheetTagRepository(ValdarexDbContext db)
    {
        _db = db;
    }

    public async Task<IReadOnlyList<CostSheetTag>> GetAllAsync(Guid organizationId, CancellationToken ct = default)
    {
        // Tags with equal SortOrder are ordered by Name.
        return await _db.Set<CostSheetTag>()
            .Where(t => t.OrganizationId == organizationId)
            .OrderBy(t => t.SortOrder)
            .ThenBy(t => t.Name)
            .ToListAsync(ct);
    }

    public async Task SaveAsync(CostSheetTag tag, CancellationToken ct = default)
    {
        // A detached tag is treated as new; a tracked one needs no call, because change tracking
        // picks up its edits and the UpdatedAt stamp.
        if (_db.Entry(tag).State == EntityState.Detached)
        {
            _db.Set<CostSheetTag>().Add(tag);
        }
        tag.UpdatedAt = DateTime.UtcNow;
        await _db.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(CostSheetTag tag, CancellationToken ct = default)
    {
        // Orphan link kalmasın: tag'e bağlı tüm linkleri önce kaldır.
        var links = await _db.Set<CostSheetTagLink>().Where(l => l.TagId == tag.Id).ToListAsync(ct);
        _db.Set<CostSheetTagLink>().RemoveRange(links);
        // A detached tag is attached so that the DeletedAt and UpdatedAt stamps are saved as an
        // update; the tag row is kept and only its links are removed.
        if (_db.Entry(tag).State == EntityState.Detached)
        {
            _db.Set<CostSheetTag>().Attach(tag);
        }
        tag.DeletedAt = DateTime.UtcNow;
        tag.UpdatedAt = DateTime.UtcNow;
        await _db.SaveChangesAsync(ct);
    }

    public async Task<IReadOnlyList<CostSheetTagLink>> GetLinksAsync(
        IEnumerable<Guid> sheetIds, CancellationToken ct = default)
    {
        // Repeated sheet IDs collapse here, and an empty input returns an empty list without a
        // query. Results are untracked, so edits to them are not saved.
        var ids = sheetIds.Distinct().ToList();
        if (ids.Count == 0) return new List<CostSheetTagLink>();
        return await _db.Set<CostSheetTagLink>().AsNoTracking()
            .Where(l => ids.Contains(l.CostSheetId))
            .ToListAsync(ct);
    }

    public async Task<IReadOnlyList<CostSheetTagLink>> GetAllLinksAsync(Guid organizationId, CancellationToken ct = default)
    {
        return await _db.Set<CostSheetTagLink>().AsNoTracking()
            .Where(l => l.OrganizationId == organizationId)
            .ToListAsync(ct);
    }

    public async Task CopyLinksAsync(Guid organizationId, Guid fromSheetId, Guid toSheetId, CancellationToken ct = default)
    {
        // Kaynak şablonun tag ID'leri okunur; hedefe yazım tek mutasyon yolu olan
        // SetLinksAsync'e delege edilir.
        var tagIds = await _db.Set<CostSheetTagLink>()
            .Where(l => l.CostSheetId == fromSheetId)
            .Select(l => l.TagId)
            .ToListAsync(ct);
        // With no source links nothing happens, and the target keeps its links, since passing an
        // empty set to SetLinksAsync would remove them all.
        if (tagIds.Count > 0)
        {
            await SetLinksAsync(organizationId, toSheetId, tagIds, ct);
        }
    }

    public async Task SetLinksAsync(
        Guid organizationId, Guid sheetId, IEnumerable<Guid> tagIds, CancellationToken ct = default)
    {
        // Duplicate IDs in the input collapse into one wanted tag.
        var wanted = tagIds.ToHashSet();
        var current = await _db.Set<CostSheetTagLink>()
            .Where(l => l.CostSheetId == sheetId)
            .ToListAsync(ct);
        var changed = false;

        foreach (var link in current.Where(l => !wanted.Contains(l.TagId)).ToList())
        {
            _db.Set<CostSheetTagLink>().Remove(link);
            changed = true;
        }

        // Example: stored {A, B} and wanted {B, C} remove A, add C and leave B as it is.
        var held = current.Select(l => l.TagId).ToHashSet();
        foreach (var tagId in wanted.Where(t => !held.Contains(t)))
        {
            _db.Set<CostSheetTagLink>().Add(new CostSheetTagLink
            {
                OrganizationId = organizationId,
                CostSheetId = sheetId,
                TagId = tagId
            });
            changed = true;
        }

        // Aynı (şablon, tag) çifti için birden fazla satır varsa en eskisi kalır,
        // fazlaları sessizce ayıklanır.
        foreach (var dup in current.GroupBy(l => l.TagId).Where(g => g.Count() > 1).SelectMany(g => g.OrderBy(l => l.CreatedAt).Skip(1)).ToList())
        {
            // Example: two links to the same tag with different CreatedAt values keep the earlier
            // one and remove the later.
            _db.Set<CostSheetTagLink>().Remove(dup);
            changed = true;
        }

        // When nothing was removed or added, no database call is made.
        if (changed)
        {
            await _db.SaveChangesAsync(ct);
        }
    }
}
