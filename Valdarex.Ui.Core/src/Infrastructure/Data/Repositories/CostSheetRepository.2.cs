/*
 * Reads and writes cost sheets through an EF Core context that is injected and shared by every
 * method. Most reads eager-load each sheet's Lines and Rates. Queries marked AsNoTracking return
 * snapshots that the context does not track. The other queries return tracked entities, so edits
 * to them are written by the next SaveChangesAsync on the same context, including the one in
 * SaveAsync. Soft deletion works through DeletedAt: DiscardDraftAsync sets it, and the archive and
 * restore methods lift the query filter named SoftDelete to find those rows.
 */
using Valdarex.Recipes;
using Valdarex.Recipes.Abstractions;
using Valdarex.Recipes.Entities;
using Valdarex.Recipes.Enums;
using Valdarex.Sync;
using Microsoft.EntityFrameworkCore;

namespace Valdarex.Ui.Core.Infrastructure.Data.Repositories;

/// <summary>
/// EF Core implementation of <see cref="ICostSheetRepository"/>.
/// </summary>
public class CostSheetRepository : ICostSheetRepository
{
	private readonly ValdarexDbContext db;

	public CostSheetRepository(ValdarexDbContext db)
	{
		this.db = db;
	}
	public async Task<CostSheet?> GetByIdAsync(Guid id, CancellationToken ct = default)
		=> await db.Set<CostSheet>()
			.Include(c => c.Lines)
			.Include(c => c.Rates)
			.FirstOrDefaultAsync(c => c.Id == id, ct);

	public async Task<IReadOnlyList<CostSheet>> GetComponentsAsync(
		IEnumerable<Guid> versionIds, CancellationToken ct = default)
	{
		// Duplicate ids are removed before the query. An empty input returns an empty list without
		// a database round trip.
		var ids = versionIds.Distinct().ToList();
		if (ids.Count == 0) return [];

		return await db.Set<CostSheet>()
			.Include(c => c.Lines).Include(c => c.Rates)
			.AsNoTracking()
			.Where(c => ids.Contains(c.Id))
			.ToListAsync(ct);
	}

	public async Task<IReadOnlyList<CostSheet>> GetDependentsOfVersionsAsync(
		IEnumerable<Guid> versionIds, CancellationToken ct = default)
	{
		// The ids are cast to Guid? so that Contains compares them against the nullable
		// ComponentSheetId column.
		var ids = versionIds.Distinct().Select(i => (Guid?)i).ToList();
		if (ids.Count == 0) return [];

		// The first query finds the distinct sheets whose lines use any of the given versions as a
		// component. The second query loads those sheets with tracking on, so callers can edit
		// them and save.
		var sheetIds = await db.Set<CostSheetLine>()
			.Where(l => ids.Contains(l.ComponentSheetId))
			.Select(l => l.CostSheetId)
			.Distinct()
			.ToListAsync(ct);

		if (sheetIds.Count == 0) return [];

		return await db.Set<CostSheet>()
			.Include(c => c.Lines).Include(c => c.Rates)
			.Where(c => sheetIds.Contains(c.Id))
			.ToListAsync(ct);
	}

	public async Task<IReadOnlyList<CostSheet>> GetAllPublishedAsync(
		Guid organizationId, CancellationToken ct = default)
		=> await db.Set<CostSheet>()
			.Include(c => c.Lines)
			.Include(c => c.Rates)
			.AsNoTracking()
			.Where(c => c.OrganizationId == organizationId && c.Status == CostSheetStatus.Published)
			.ToListAsync(ct);

	public async Task<CostSheet?> GetCurrentByProductAsync(
		Guid productId, CancellationToken ct = default)
		=> await db.Set<CostSheet>()
			.Include(c => c.Lines)
			.Include(c => c.Rates)
			.Where(c => c.ProductId == productId && c.IsCurrent)
			.FirstOrDefaultAsync(ct);

	public async Task<IReadOnlyList<CostSheet>> GetVersionsByProductAsync(
		Guid productId, CancellationToken ct = default)
		=> await db.Set<CostSheet>()
			.Include(c => c.Lines)
			.Include(c => c.Rates)
			.Where(c => c.ProductId == productId && c.Status == CostSheetStatus.Published)
			.OrderByDescending(c => c.VersionNumber)
			.ToListAsync(ct);

	public async Task<CostSheet?> GetDraftAsync(
		Guid? productId,
		Guid? previousVersionId,
		CancellationToken ct = default)
	{
		// With neither key given, the filter below could match nothing, so the database is
		// skipped.
		if (productId == null && previousVersionId == null) return null;

		// A draft matches on either key. For example, productId P with previousVersionId null only
		// finds drafts whose ProductId is P.
		return await db.Set<CostSheet>()
			.Include(c => c.Lines)
			.Include(c => c.Rates)
			.Where(c => c.Status == CostSheetStatus.Draft &&
						((productId != null && c.ProductId == productId) ||
						 (previousVersionId != null && c.PreviousVersionId == previousVersionId)))
			// Ordering guards against any stray duplicate row.
			.OrderByDescending(c => c.UpdatedAt)
			.FirstOrDefaultAsync(ct);
	}

	public async Task<IReadOnlySet<Guid>> GetPublishedIdsWithDraftAsync(
		Guid organizationId, CancellationToken ct = default)
	{
		// This collects the versions that some draft was started from. ToHashSet collapses repeats
		// when two drafts point at the same previous version.
		var ids = await db.Set<CostSheet>()
			.Where(c => c.OrganizationId == organizationId
				&& c.Status == CostSheetStatus.Draft
				&& c.PreviousVersionId != null)
			.Select(c => c.PreviousVersionId!.Value)
			.ToListAsync(ct);

		return ids.ToHashSet();
	}

	public async Task<CostSheet?> GetNewestWithExpensesAsync(
		Guid organizationId, CancellationToken ct = default)
	{
		// All of the organization's sheets are loaded before filtering, because HasExpenseLines
		// runs in memory as a method group rather than as SQL.
		var sheets = (await db.Set<CostSheet>()
				.Include(c => c.Lines)
				.Include(c => c.Rates)
				.AsNoTracking()
				.Where(c => c.OrganizationId == organizationId)
				.ToListAsync(ct))
			.Where(CostSheetAutoFill.HasExpenseLines)
			.ToList();

		// Prefer a sheet that is still current over a draft, then the most recent of them.
		return sheets.Where(c => c.IsCurrent && !c.IsDraft).OrderByDescending(c => c.UpdatedAt).FirstOrDefault()
			?? sheets.Where(c => c.IsDraft).OrderByDescending(c => c.UpdatedAt).FirstOrDefault();
	}

	public async Task<KnownIngredientLines> GetIngredientLinesAsync(
		Guid organizationId, CancellationToken ct = default)
	{
		// Rates are not loaded, since only lines are read here.
		var sheets = await db.Set<CostSheet>()
			.Include(c => c.Lines)
			.AsNoTracking()
			.Where(c => c.OrganizationId == organizationId)
			.ToListAsync(ct);

		// The name map covers every sheet of the organization, keyed by sheet id. Sheet ids are
		// unique, so ToDictionary cannot hit a duplicate key.
		return new KnownIngredientLines(
			sheets.SelectMany(s => s.Lines)
				.Where(l => l.Type is CostSheetLineType.RecipeIngredient or CostSheetLineType.Ingredient)
				.ToList(),
			sheets.ToDictionary(s => s.Id, s => s.Name));
	}

	public async Task DiscardDraftAsync(CostSheet draft, CancellationToken ct = default)
	{
		// This check runs before any change, so a non-draft leaves both the entity and the
		// database untouched.
		if (draft.Status != CostSheetStatus.Draft)
			throw new InvalidOperationException("Only a draft can be discarded; a published version is never deleted.");

		// Discarding is a soft delete: the row stays, and only DeletedAt is stamped, in UTC.
		draft.DeletedAt = DateTime.UtcNow;
		// The sheet may be untracked (the caller reloaded it), so it is attached before marking.
		if (db.Entry(draft).State == EntityState.Detached)
			db.Set<CostSheet>().Update(draft);

		await db.SaveChangesAsync(ct);
	}

	// ── Archive ────────────────────────────────────────────────────

	public async Task<PagedResult<CostSheet>> GetCurrentPageAsync(
		Guid organizationId, int skip, int take,
		string? search = null,
		string? sortBy = null, bool sortDescending = false,
		CancellationToken ct = default)
	{
		// A current sheet, or a new draft that has no published version yet.
		IQueryable<CostSheet> query = db.Set<CostSheet>()
			.Where(c => c.OrganizationId == organizationId
				&& (c.IsCurrent
				|| (c.Status == CostSheetStatus.Draft && c.PreviousVersionId == null)));

		// Both Name and the pattern are lowercased, which makes the match case-insensitive. For
		// example, search "Tart" becomes "%Tart%" and then "%tart%", which matches "Lemon Tart".
		if (!string.IsNullOrWhiteSpace(search))
		{
			var term = $"%{search}%";
			query = query.Where(c => EF.Functions.Like(c.Name.ToLower(), term.ToLowerInvariant()));
		}

		// A null or unrecognized sortBy falls through to ordering by Name.
		query = sortBy switch
		{
			"updatedAt" => sortDescending ? query.OrderByDescending(c => c.UpdatedAt) : query.OrderBy(c => c.UpdatedAt),
			"suggestedPrice" => sortDescending ? query.OrderByDescending(c => c.SuggestedPrice) : query.OrderBy(c => c.SuggestedPrice),
			"totalCost" => sortDescending ? query.OrderByDescending(c => c.TotalCost) : query.OrderBy(c => c.TotalCost),
			_ => sortDescending ? query.OrderByDescending(c => c.Name) : query.OrderBy(c => c.Name),
		};

		// The count runs on the filtered query before Skip and Take, so totalCount covers all
		// matches, not just this page. For example, 45 matches with skip 40 and take 20 returns 5
		// items with a totalCount of 45.
		var totalCount = await query.CountAsync(ct);
		var items = await query.Skip(skip).Take(take).ToListAsync(ct);

		return new PagedResult<CostSheet>(items, totalCount, skip, take);
	}

	public async Task<PagedResult<CostSheet>> GetArchivedPageAsync(
		Guid organizationId, int skip, int take,
		string? search = null,
		string? sortBy = null, bool sortDescending = false,
		CancellationToken ct = default)
	{
		// Only the filter named SoftDelete is lifted; any other query filters still apply. The
		// same current-or-new-draft rule as the current page is used, limited to rows with
		// DeletedAt set.
		IQueryable<CostSheet> query = db.Set<CostSheet>()
			.IgnoreQueryFilters(["SoftDelete"])
			.Where(c => c.OrganizationId == organizationId
				&& c.DeletedAt != null
				&& (c.IsCurrent || (c.Status == CostSheetStatus.Draft && c.PreviousVersionId == null)));

		if (!string.IsNullOrWhiteSpace(search))
		{
			var term = $"%{search}%";
			query = query.Where(c => EF.Functions.Like(c.Name.ToLower(), term.ToLowerInvariant()));
		}

		query = sortBy switch
		{
			"updatedAt" => sortDescending ? query.OrderByDescending(c => c.UpdatedAt) : query.OrderBy(c => c.UpdatedAt),
			"suggestedPrice" => sortDescending ? query.OrderByDescending(c => c.SuggestedPrice) : query.OrderBy(c => c.SuggestedPrice),
			"totalCost" => sortDescending ? query.OrderByDescending(c => c.TotalCost) : query.OrderBy(c => c.TotalCost),
			_ => sortDescending ? query.OrderByDescending(c => c.Name) : query.OrderBy(c => c.Name),
		};

		var totalCount = await query.CountAsync(ct);
		var items = await query.Skip(skip).Take(take).ToListAsync(ct);

		return new PagedResult<CostSheet>(items, totalCount, skip, take);
	}

	public async Task RestoreAsync(Guid sheetId, CancellationToken ct = default)
	{
		// The filter is lifted here so that a deleted sheet can be found at all.
		var sheet = await db.Set<CostSheet>()
			.IgnoreQueryFilters(["SoftDelete"])
			.FirstOrDefaultAsync(c => c.Id == sheetId, ct);

		// A missing sheet, or one that is not deleted, makes this call do nothing.
		if (sheet?.DeletedAt is null) return;

		sheet.DeletedAt = null;

		// Deleted drafts that were started from this sheet are restored with it. Both changes go
		// out in the single SaveChangesAsync below.
		var deletedAlternatives = await db.Set<CostSheet>()
			.IgnoreQueryFilters(["SoftDelete"])
			.Where(c => c.OrganizationId == sheet.OrganizationId
					 && c.Status == CostSheetStatus.Draft
					 && c.DeletedAt != null
					 && c.PreviousVersionId == sheetId)
			.ToListAsync(ct);

		foreach (var alt in deletedAlternatives)
			alt.DeletedAt = null;

		await db.SaveChangesAsync(ct);
	}

	// ── Unassigned sheets ──────────────────────────────────────────

	public async Task<IReadOnlyDictionary<Guid, CostSheet>> GetCurrentByProductsAsync(
		Guid organizationId,
		IReadOnlyList<Guid> productIds,
		CancellationToken ct = default)
	{
		// An empty product list returns an empty map without querying.
		if (productIds.Count == 0)
			return new Dictionary<Guid, CostSheet>();

		var sheets = await db.Set<CostSheet>()
			.Include(c => c.Lines).Include(c => c.Rates)
			.Where(c => c.OrganizationId == organizationId
						&& c.IsCurrent && c.ProductId != null
						&& productIds.Contains(c.ProductId.Value))
			.ToListAsync(ct);

		// ToDictionary throws if two current sheets share a product. The map therefore depends on
		// each product having at most one current sheet.
		return sheets.ToDictionary(c => c.ProductId!.Value, c => c);
	}

	/// <summary>
	/// Only plate sheets are listed here. Current sheets of other kinds without a product are left
	/// out.
	/// </summary>
	public async Task<IReadOnlyList<CostSheet>> GetUnassignedCurrentAsync(
		Guid organizationId, CancellationToken ct = default)
		=> await db.Set<CostSheet>()
			.Where(c => c.OrganizationId == organizationId
						&& c.IsCurrent && c.ProductId == null
						&& c.Kind == CostSheetKind.Plate)
			.OrderBy(c => c.Name)
			.ToListAsync(ct);

	/// <summary>
	/// Complement drafts with no previous version are ones that have never been published.
	/// </summary>
	public async Task<IReadOnlyList<CostSheet>> GetUnpublishedComplementsAsync(
		Guid organizationId, CancellationToken ct = default)
		=> await db.Set<CostSheet>()
			.Include(c => c.Lines)
			.Include(c => c.Rates)
			.AsNoTracking()
			.Where(c => c.OrganizationId == organizationId
						&& c.Status == CostSheetStatus.Draft
						&& c.Kind == CostSheetKind.Complement
						&& c.PreviousVersionId == null)
			.ToListAsync(ct);

	public async Task<IReadOnlySet<Guid>> GetCostedProductIdsAsync(
		Guid organizationId, CancellationToken ct = default)
	{
		// Only current sheets that carry a product are counted, so products that only have drafts
		// are not included.
		var ids = await db.Set<CostSheet>()
			.Where(c => c.OrganizationId == organizationId
						&& c.IsCurrent && c.ProductId != null)
			.Select(c => c.ProductId!.Value)
			.ToListAsync(ct);

		return ids.ToHashSet();
	}

	// ── Save ───────────────────────────────────────────────────────

	public async Task SaveAsync(CostSheet costSheet, CancellationToken ct = default)
	{
		// A detached sheet is added, and Add treats it and its graph as new rows to insert. A
		// sheet already tracked is saved with whatever changes the context has recorded.
		if (db.Entry(costSheet).State == EntityState.Detached)
			db.Set<CostSheet>().Add(costSheet);

		await db.SaveChangesAsync(ct);
	}
}
