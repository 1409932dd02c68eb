/*
 * Builds a per-product unit-cost timeline from cost sheets. Every published product sheet is run
 * through the calculator with the organisation's cost-margin formula and recorded at its effective
 * date. Products without any published sheet get the cost of their newest draft instead, and both
 * go into one SheetUnitCostTimeline.
 */
using Valdarex.POS;
using Valdarex.Recipes.Abstractions;
using Valdarex.Recipes.Entities;
using Valdarex.Recipes.Enums;
using Valdarex.Recipes.ValueObjects;

namespace Valdarex.Ui.Core.Services;

/// <summary>
/// What a product's cost was according to its PUBLISHED sheets: every version it
/// ever had, each dated by when it was published. One calculator
/// run per published <b>version</b> — editing a sheet re-calculates old sales
/// against the copy they were sold under, not against today's copy.
/// </summary>
/// <remarks>
/// <para>
/// Lives in the shell and takes the sheets as a seam rather than reaching them
/// through <c>App</c>, so the totals screen and the sale basket run the SAME
/// gather-and-run over THEIR own scope: an action from one scope can never
/// dispose the other's context.
/// </para>
/// <para>
/// DRAFT sheets are costed too, but only for products with no published
/// version: the newest draft per product gives that product's cost, kept apart
/// from the published timeline.
/// </para>
/// </remarks>
public sealed class SheetUnitCostsLoader(
    ICostSheetRepository sheets, ICostSheetCalculator calculator,
    NewProductFlow flow) : ISheetUnitCostsLoader
{
    public async Task<ISheetUnitCosts> LoadAsync(Guid organizationId, CancellationToken ct = default)
    {
        // Of all published sheets only the VERSIONS of per-product ones, and of the
        // unpublished edits only the per-product DRAFTS as well.
        IReadOnlyList<CostSheet> publishedSheets = await sheets.GetAllPublishedAsync(organizationId, ct);
        // Only sheets bound to a product, of product kind and not deleted are kept; the same
        // filter is applied to drafts below.
        List<CostSheet> candidates = publishedSheets
            .Where(n => n.ProductId is not null && n.Kind == CostSheetKind.Product && n.DeletedAt is null)
            .ToList();
        IReadOnlyList<CostSheet> editing = await sheets.GetAllProductDraftsAsync(organizationId, ct);
        List<CostSheet> drafts =
            editing.Where(d => d.ProductId is not null && d.Kind == CostSheetKind.Product && d.DeletedAt is null).ToList();
        // With nothing to cost, the formula is never resolved and an empty timeline is returned.
        if (candidates.Count == 0 && drafts.Count == 0)
            return new SheetUnitCostTimeline([]);

        // Resolved once and shared by every calculation in this load.
        CostMarginFormula formula = await flow.ResolveCostMarginFormulaAsync(organizationId);
        var versions = new List<SheetCostVersion>();
        foreach (CostSheet sheet in candidates)
        {
            try
            {
                // An InvalidOperationException drops just this version. Any other exception,
                // cancellation included, ends the whole load.
                CostSheetCalculationResult result = await calculator.CalculateAsync(sheet, formula, ct);
                // The moment a version took effect is its PublishedAt; a version
                // without one falls back to its CreatedAt.
                versions.Add(new SheetCostVersion(
                    sheet.ProductId!.Value, sheet.PublishedAt ?? sheet.CreatedAt, result.TotalUnitCost));
            }
            catch (InvalidOperationException)
            {
                // A sheet that cannot be calculated is left out.
            }
        }

        // The newest draft of each product without a published version wins.
        HashSet<Guid> published = candidates.Select(r => r.ProductId!.Value).ToHashSet();
        // The published set is built from all candidates regardless of how their calculations
        // turned out. A product whose published versions all failed to calculate therefore still
        // gets no draft cost.
        var draftCosts = new Dictionary<Guid, decimal>();
        // Sorting by UpdatedAt descending before grouping keeps each group in that order, so First
        // is the product's newest draft. Example: drafts of one product saved at 10:00 and 11:00
        // yield the 11:00 one, and only that one is calculated.
        foreach (CostSheet sheet in drafts
            .Where(d => !published.Contains(d.ProductId!.Value))
            .OrderByDescending(d => d.UpdatedAt)
            .GroupBy(d => d.ProductId!.Value)
            .Select(g => g.First()))
        {
            try
            {
                CostSheetCalculationResult result = await calculator.CalculateAsync(sheet, formula, ct);
                // A zero or negative result leaves the product without a draft cost, and the older
                // drafts are not tried.
                if (result.TotalUnitCost > 0) draftCosts[sheet.ProductId!.Value] = result.TotalUnitCost;
            }
            catch (InvalidOperationException) { }
        }
        return new SheetUnitCostTimeline(versions, draftCosts);
    }
}
