/*
 * Reads and writes cost sheets through one EF Core context, always loading each sheet together
 * with its lines and rates unless a query needs only ids or a page of rows. The lookups select
 * sheets by id, product, status, current flag, previous version or component use. Some queries
 * lift the SoftDelete filter to reach archived rows. Several are read with AsNoTracking, so their
 * results are not saved by later calls. The write methods (SaveAsync, DiscardDraftAsync,
 * RestoreAsync) each end in SaveChangesAsync, which flushes every pending change on the shared
 * context, not only the sheet they were given.
 */
using Valdarex.Recipes.Abstractions;
using Valdarex.Recipes.Entities;
using Valdarex.Recipes.Enums;
using Valdarex.Sync;
using Microsoft.EntityFrameworkCore;

namespace Valdarex.Ui.Core.Infrastructure.Data.Repositories;

/// <summary>
/// EF repository for the cost sheet aggregate (<see cref="CostSheet"/>, its <see cref="CostSheetLine"/>s
/// and <see cref="CostSheetRate"/>s). Loads the tree with <c>.Include</c> chains.
/// </summary>
public class CostSheetRepository : ICostSheetRepository
{
    /// <summary>
    /// The single context behind every query and save, so sheets returned by tracked queries can be
    /// edited and then persisted by any later SaveChangesAsync here.
    /// </summary>
    private readonly ValdarexDbContext _db;

    public CostSheetRepository(ValdarexDbContext db) => _db = db;

    /// <summary>
    /// Tracked and subject to the context's query filters, so a sheet excluded by the SoftDelete
    /// filter comes back as null here but not from GetByIdIncludingArchivedAsync.
    /// </summary>
    public async Task<CostSheet?> GetByIdAsync(Guid id, CancellationToken ct = default) =>
        await _db.Set<CostSheet>()
            .Include(c => c.Lines)
            .Include(c => c.Rates)
            .FirstOrDefaultAsync(c => c.Id == id, ct);

    /// <summary>
    /// Same lookup with the SoftDelete filter lifted, so a sheet that filter would hide is still
    /// found by id.
    /// </summary>
    public async Task<CostSheet?> GetByIdIncludingArchivedAsync(Guid id, CancellationToken ct = default) =>
        await _db.Set<CostSheet>()
            .IgnoreQueryFilters(["SoftDelete"])
            .Include(c => c.Lines)
            .Include(c => c.Rates)
            .FirstOrDefaultAsync(c => c.Id == id, ct);

    /// <summary>
    /// Duplicate ids are removed first, and an empty input returns an empty list without a database
    /// round trip. Results are untracked, so edits to them are not saved by this context.
    /// </summary>
    public async Task<IReadOnlyList<CostSheet>> GetComponentsAsync(
        IEnumerable<Guid> versionIds, CancellationToken ct = default)
    {
        List<Guid> ids = [.. versionIds.Distinct()];
        if (ids.Count == 0)
        {
            return Array.Empty<CostSheet>();
        }

        return await _db.Set<CostSheet>()
            .AsNoTracking()
            .Include(c => c.Lines)
            .Include(c => c.Rates)
            .Where(c => ids.Contains(c.Id))
            .ToListAsync(ct);
    }

    /// <summary>
    /// Finds the sheets whose lines use any of the given versions as a component. The ids are cast
    /// to Guid? so Contains compares against the nullable ComponentSheetId. Example: version V used
    /// by two lines of sheet A and one of sheet B gives sheetIds {A, B}, then both are loaded
    /// tracked.
    /// </summary>
    public async Task<IReadOnlyList<CostSheet>> GetDependentsOfVersionsAsync(
        IEnumerable<Guid> versionIds, CancellationToken ct = default)
    {
        List<Guid?> ids = [.. versionIds.Distinct().Select(i => (Guid?)i)];
        if (ids.Count == 0)
        {
            return Array.Empty<CostSheet>();
        }

        List<Guid> sheetIds = await _db.Set<CostSheetLine>()
            .Where(l => ids.Contains(l.ComponentSheetId))
            .Select(l => l.CostSheetId)
            .Distinct()
            .ToListAsync(ct);
        if (sheetIds.Count == 0)
        {
            return Array.Empty<CostSheet>();
        }

        return await _db.Set<CostSheet>()
            .Include(c => c.Lines)
            .Include(c => c.Rates)
            .Where(c => sheetIds.Contains(c.Id))
            .ToListAsync(ct);
    }

    /// <summary>
    /// Untracked snapshot of every published sheet in the organization, current or not.
    /// </summary>
    public async Task<IReadOnlyList<CostSheet>> GetAllPublishedAsync(
        Guid organizationId, CancellationToken ct = default) =>
        await _db.Set<CostSheet>()
            .AsNoTracking()
            .Include(c => c.Lines)
            .Include(c => c.Rates)
            .Where(c => c.OrganizationId == organizationId && c.Status == CostSheetStatus.Published)
            .ToListAsync(ct);

    /// <summary>
    /// Untracked product drafts that are tied to a product and have no DeletedAt set.
    /// </summary>
    public async Task<IReadOnlyList<CostSheet>> GetAllProductDraftsAsync(
        Guid organizationId, CancellationToken ct = default) =>
        await _db.Set<CostSheet>()
            .AsNoTracking()
            .Include(c => c.Lines)
            .Include(c => c.Rates)
            .Where(c => c.OrganizationId == organizationId
                        && c.Status == CostSheetStatus.Draft
                        && c.Kind == CostSheetKind.Product
                        && c.ProductId != null
                        && c.DeletedAt == null)
            .ToListAsync(ct);

    /// <summary>
    /// Tracked, so the caller can modify the current sheet and persist it with SaveAsync.
    /// </summary>
    public async Task<CostSheet?> GetCurrentByProductAsync(
        Guid productId, CancellationToken ct = default) =>
        await _db.Set<CostSheet>()
            .Include(c => c.Lines)
            .Include(c => c.Rates)
            .FirstOrDefaultAsync(c => c.ProductId == productId && c.IsCurrent, ct);

    /// <summary>
    /// Published versions only, newest VersionNumber first, so index 0 is the highest version.
    /// </summary>
    public async Task<IReadOnlyList<CostSheet>> GetVersionsByProductAsync(
        Guid productId, CancellationToken ct = default) =>
        await _db.Set<CostSheet>()
            .Include(c => c.Lines)
            .Include(c => c.Rates)
            .Where(c => c.ProductId == productId && c.Status == CostSheetStatus.Published)
            .OrderByDescending(c => c.VersionNumber)
            .ToListAsync(ct);

    /// <summary>
    /// With neither key given there is nothing to match, so null is returned without a query.
    /// Otherwise a draft matches on either key, and the most recently updated wins. Example: two
    /// drafts for the same product updated at 10:00 and 11:00 yield the 11:00 one.
    /// </summary>
    public async Task<CostSheet?> GetDraftAsync(
        Guid? productId, Guid? previousVersionId, CancellationToken ct = default)
    {
        if (productId == null && previousVersionId == null)
        {
            return null;
        }
        return await _db.Set<CostSheet>()
            .Include(c => c.Lines)
            .Include(c => c.Rates)
            .Where(c => c.Status == CostSheetStatus.Draft
                        && ((productId != null && c.ProductId == productId)
                            || (previousVersionId != null && c.PreviousVersionId == previousVersionId)))
            .OrderByDescending(c => c.UpdatedAt)
            .FirstOrDefaultAsync(ct);
    }

    /// <summary>
    /// Ids of published versions that have a draft built on them; two drafts on the same version
    /// yield that id once because of the set.
    /// </summary>
    public async Task<IReadOnlySet<Guid>> GetPublishedIdsWithDraftAsync(
        Guid organizationId, CancellationToken ct = default)
    {
        List<Guid> ids = await _db.Set<CostSheet>()
            .Where(c => c.OrganizationId == organizationId
                        && c.Status == CostSheetStatus.Draft
                        && c.PreviousVersionId != null)
            .Select(c => c.PreviousVersionId!.Value)
            .ToListAsync(ct);
        return ids.ToHashSet();
    }

    /// <summary>
    /// The newest sheet whose lines carry expenses: a current, published one before a draft.
    /// </summary>
    public async Task<CostSheet?> GetNewestWithExpensesAsync(
        Guid organizationId, CancellationToken ct = default)
    {
        var sheets = (await _db.Set<CostSheet>()
                .Include(c => c.Lines)
                .Include(c => c.Rates)
                .AsNoTracking()
                .Where(c => c.OrganizationId == organizationId)
                .ToListAsync(ct))
            .Where(Valdarex.Recipes.CostSheetAutoFill.HasExpenseLines)
            .ToList();

        return sheets.Where(c => c.IsCurrent && !c.IsDraft).OrderByDescending(c => c.UpdatedAt).FirstOrDefault()
            ?? sheets.Where(c => c.IsDraft).OrderByDescending(c => c.UpdatedAt).FirstOrDefault();
    }

    /// <summary>
    /// Loads every sheet of the organization with lines only (no rates), then filters in memory to
    /// Ingredient and Purchase lines (the inputs row).
    /// </summary>
    public async Task<KnownIngredientLines> GetIngredientLinesAsync(
        Guid organizationId, CancellationToken ct = default)
    {
        List<CostSheet> sheets = await _db.Set<CostSheet>()
            .AsNoTracking()
            .Include(c => c.Lines)
            .Where(c => c.OrganizationId == organizationId)
            .ToListAsync(ct);

        IReadOnlyList<CostSheetLine> ingredients = sheets
            .SelectMany(s => s.Lines)
            .Where(l => l.Type is CostSheetLineType.Ingredient or CostSheetLineType.Purchase)
            .ToList();
        // The name map covers all loaded sheets, including those with no ingredient lines, keyed
        // by sheet id.
        IReadOnlyDictionary<Guid, string> names = sheets.ToDictionary(s => s.Id, s => s.Name);
        return new KnownIngredientLines(ingredients, names);
    }

    /// <summary>
    /// The status check throws before anything changes, so only drafts receive a DeletedAt
    /// tombstone.
    /// </summary>
    public async Task DiscardDraftAsync(CostSheet draft, CancellationToken ct = default)
    {
        if (draft.Status != CostSheetStatus.Draft)
        {
            throw new InvalidOperationException("Only a draft can be discarded; a published version is never deleted.");
        }
        // A tracked draft has its lines and rates loaded before the tombstone is set.
        if (_db.Entry(draft).State != EntityState.Detached)
        {
            await _db.Entry(draft).Collection(c => c.Lines).LoadAsync(ct);
            await _db.Entry(draft).Collection(c => c.Rates).LoadAsync(ct);
        }
        draft.DeletedAt = DateTime.UtcNow;
        // An untracked draft is attached through Update, which marks it and its reachable lines
        // and rates as modified so SaveChangesAsync writes the new DeletedAt.
        if (_db.Entry(draft).State == EntityState.Detached)
        {
            _db.Set<CostSheet>().Update(draft);
        }
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Page items are loaded without Include, so their Lines and Rates are not filled by this
    /// query.
    /// </summary>
    public async Task<PagedResult<CostSheet>> GetCurrentPageAsync(
        Guid organizationId, int skip, int take, string? search = null,
        string? sortBy = null, bool sortDescending = false, CancellationToken ct = default)
    {
        // Vigentes ∪ borradores sin versión previa (nunca publicados).
        IQueryable<CostSheet> query = _db.Set<CostSheet>()
            .Where(c => c.OrganizationId == organizationId && (c.IsCurrent || (c.Status == CostSheetStatus.Draft && c.PreviousVersionId == null)));

        if (!string.IsNullOrWhiteSpace(search))
        {
            // Both the column and the pattern are lowercased and wrapped in %, giving a
            // case-insensitive substring match: search "Tart" matches "Apple tart".
            query = query.Where(c => EF.Functions.Like(c.Name.ToLower(), $"%{search}%".ToLowerInvariant()));
        }

        // A null or unrecognized sortBy falls back to Name. The suggestedPrice order uses
        // AdjustedUnitPrice when it is set and SuggestedPrice otherwise.
        query = sortBy switch
        {
            "updatedAt" => sortDescending
                                ? query.OrderByDescending(c => c.UpdatedAt)
                                : query.OrderBy(c => c.UpdatedAt),
            "suggestedPrice" => sortDescending
                                    ? query.OrderByDescending(c => c.AdjustedUnitPrice ?? c.SuggestedPrice)
                                    : query.OrderBy(c => c.AdjustedUnitPrice ?? c.SuggestedPrice),
            "totalCost" => sortDescending
                               ? query.OrderByDescending(c => c.TotalCost)
                               : query.OrderBy(c => c.TotalCost),
            _ => sortDescending
                     ? query.OrderByDescending(c => c.Name)
                     : query.OrderBy(c => c.Name)
        };

        // The count runs on the filtered query before Skip and Take, so it reports all matches.
        // Example: 45 matches with skip 20 and take 10 return rows 21 to 30 and totalCount 45.
        int totalCount = await query.CountAsync(ct);
        List<CostSheet> items = await query.Skip(skip).Take(take).ToListAsync(ct);

        return new PagedResult<CostSheet>(items, totalCount, skip, take);
    }

    public async Task<PagedResult<CostSheet>> GetArchivedPageAsync(
        Guid organizationId, int skip, int take, string? search = null,
        string? sortBy = null, bool sortDescending = false, CancellationToken ct = default)
    {
        // The SoftDelete filter is lifted and DeletedAt != null applied instead, so only
        // tombstoned current sheets and never-published drafts are listed.
        IQueryable<CostSheet> query = _db.Set<CostSheet>()
            .IgnoreQueryFilters(["SoftDelete"])
            .Where(c => c.OrganizationId == organizationId
                        && c.DeletedAt != null
                        && (c.IsCurrent || (c.Status == CostSheetStatus.Draft && c.PreviousVersionId == null)));

        if (!string.IsNullOrWhiteSpace(search))
        {
            query = query.Where(c => EF.Functions.Like(c.Name.ToLower(), $"%{search}%".ToLowerInvariant()));
        }

        // Same sorting rules as the current page, with Name as the fallback.
        query = sortBy switch
        {
            "updatedAt" => sortDescending
                                ? query.OrderByDescending(c => c.UpdatedAt)
                                : query.OrderBy(c => c.UpdatedAt),
            "suggestedPrice" => sortDescending
                                    ? query.OrderByDescending(c => c.AdjustedUnitPrice ?? c.SuggestedPrice)
                                    : query.OrderBy(c => c.AdjustedUnitPrice ?? c.SuggestedPrice),
            "totalCost" => sortDescending
                               ? query.OrderByDescending(c => c.TotalCost)
                               : query.OrderBy(c => c.TotalCost),
            _ => sortDescending
                     ? query.OrderByDescending(c => c.Name)
                     : query.OrderBy(c => c.Name)
        };

        int totalCount = await query.CountAsync(ct);
        List<CostSheet> items = await query.Skip(skip).Take(take).ToListAsync(ct);

        return new PagedResult<CostSheet>(items, totalCount, skip, take);
    }

    public async Task RestoreAsync(Guid sheetId, CancellationToken ct = default)
    {
        CostSheet? sheet = await _db.Set<CostSheet>()
            .IgnoreQueryFilters(["SoftDelete"])
            .Include(c => c.Lines)
            .Include(c => c.Rates)
            .FirstOrDefaultAsync(c => c.Id == sheetId, ct);
        // Covers both a missing sheet and one that is not archived; either case returns without
        // saving.
        if (sheet?.DeletedAt is null)
        {
            return;
        }

        // Clearing the tombstone on the tracked sheet is only staged here; it is written together
        // with the drafts below.
        sheet.DeletedAt = null;
        // Archived drafts derived from this sheet are restored with it, in the same SaveChanges.
        List<CostSheet> drafts = await _db.Set<CostSheet>()
            .IgnoreQueryFilters(["SoftDelete"])
            .Where(c => c.OrganizationId == sheet.OrganizationId
                        && c.Status == CostSheetStatus.Draft
                        && c.DeletedAt != null
                        && c.PreviousVersionId == sheetId)
            .Include(c => c.Lines)
            .Include(c => c.Rates)
            .ToListAsync(ct);
        // Each archived draft whose PreviousVersionId is this sheet is un-tombstoned; drafts not
        // archived are left out by the query.
        foreach (CostSheet draft in drafts)
        {
            draft.DeletedAt = null;
        }
        await _db.SaveChangesAsync(ct);
    }

    public async Task<IReadOnlyDictionary<Guid, CostSheet>> GetCurrentByProductsAsync(
        Guid organizationId, IReadOnlyList<Guid> productIds, CancellationToken ct = default)
    {
        // An empty product list returns an empty dictionary without querying.
        if (productIds.Count == 0) return new Dictionary<Guid, CostSheet>();
        var list = await _db.Set<CostSheet>()
            .Include(c => c.Lines)
            .Include(c => c.Rates)
            .Where(c => c.OrganizationId == organizationId && c.IsCurrent
                        && c.ProductId != null && productIds.Contains(c.ProductId.Value))
            .ToListAsync(ct);
        // Keyed by product id; ToDictionary throws ArgumentException if two current sheets share a
        // product.
        return list.ToDictionary(c => c.ProductId!.Value, c => c);
    }

    /// <summary>
    /// Current product-kind sheets not yet linked to a product, tracked and ordered by name,
    /// without lines or rates.
    /// </summary>
    public async Task<IReadOnlyList<CostSheet>> GetUnassignedCurrentAsync(
        Guid organizationId, CancellationToken ct = default) =>
        await _db.Set<CostSheet>()
        .Where(c => c.OrganizationId == organizationId && c.IsCurrent
                    && c.ProductId == null && c.Kind == CostSheetKind.Product)
        .OrderBy(c => c.Name)
        .ToListAsync(ct);

    public async Task<IReadOnlyList<CostSheet>> GetUnpublishedComplementsAsync(
        Guid organizationId, CancellationToken ct = default) =>
        // Non-product drafts that never had a published version.
        await _db.Set<CostSheet>()
            .AsNoTracking()
            .Include(c => c.Lines)
            .Include(c => c.Rates)
            .Where(c => c.OrganizationId == organizationId
                        && c.Status == CostSheetStatus.Draft
                        && c.Kind != CostSheetKind.Product
                        && c.PreviousVersionId == null)
            .ToListAsync(ct);

    /// <summary>
    /// Product ids that have a current sheet; only the ids are selected, so no sheet is loaded.
    /// </summary>
    public async Task<IReadOnlySet<Guid>> GetCostedProductIdsAsync(
        Guid organizationId, CancellationToken ct = default)
    {
        List<Guid> list = await _db.Set<CostSheet>()
            .Where(c => c.OrganizationId == organizationId && c.IsCurrent && c.ProductId != null)
            .Select(c => c.ProductId!.Value)
            .ToListAsync(ct);
        return list.ToHashSet();
    }

    /// <summary>
    /// A detached sheet is added, which marks it and its reachable lines and rates as new for
    /// insertion. A tracked sheet needs no call, since its changes are already recorded.
    /// </summary>
    public async Task SaveAsync(CostSheet costSheet, CancellationToken ct = default)
    {
        if (_db.Entry(costSheet).State == EntityState.Detached)
        {
            _db.Set<CostSheet>().Add(costSheet);
        }
        await _db.SaveChangesAsync(ct);
    }
}
