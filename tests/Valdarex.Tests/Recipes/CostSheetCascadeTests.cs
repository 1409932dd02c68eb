/*
 * Tests that publishing a new version of a component sheet carries through to the sheets that use
 * it. The current published sheets that use the old version get a new published version pointing
 * at the new component, and drafts that use it are repointed in place. Sheets live in
 * InMemoryCostSheets as the same objects the cascade changes, so assertions read the changes
 * directly. Every line is in one currency, so the converter never needs a rate.
 */
using Valdarex.Recipes;
using Valdarex.Recipes.Entities;
using Valdarex.Recipes.Enums;
using Xunit;

namespace Valdarex.Tests.Recipes;

public class CostSheetCascadeTests
{
    private static readonly Guid Org = Guid.NewGuid();
    private static readonly Guid Cup = Guid.NewGuid();

    /// <summary>
    /// Builds a current, published version 1 sheet. Product sheets get a fresh product id and
    /// complement sheets get none.
    /// </summary>
    private static CostSheet Published(string name, CostSheetKind kind, params CostSheetLine[] lines)
    {
        var sheet = new CostSheet
        {
            OrganizationId = Org, Name = name, Kind = kind, BaseCurrencyId = Cup,
            ProductId = kind == CostSheetKind.Product ? Guid.NewGuid() : null,
            Status = CostSheetStatus.Published, IsCurrent = true, VersionNumber = 1,
        };
        sheet.Lines.AddRange(lines);
        return sheet;
    }

    /// <summary>
    /// The line is in the base currency, so FixedRatesConverter returns it unchanged even though
    /// its rate table is empty.
    /// </summary>
    private static CostSheetLine Ingredient(decimal cost) =>
        new() { Type = CostSheetLineType.Ingredient, CurrencyId = Cup, TotalCost = cost };

    [Fact]
    public async Task A_new_version_of_a_base_publishes_a_new_version_of_each_current_sheet_that_uses_it_and_repoints_drafts()
    {
        var sheets = new InMemoryCostSheets();
        var calculator = new CostSheetCalculator(new FixedRatesConverter(), sheets);
        var dough = Published("Masa", CostSheetKind.Complement, Ingredient(4m));
        var bread = Published("Pan", CostSheetKind.Product,
            new CostSheetLine { Type = CostSheetLineType.Component, ComponentSheetId = dough.Id, Quantity = 2m, CurrencyId = Cup },
            Ingredient(1m));
        var roll = Published("Bollo", CostSheetKind.Product, Ingredient(2m));
        var rollDraft = CostSheetVersioning.StartDraft(roll);
        rollDraft.Lines.Add(new CostSheetLine { Type = CostSheetLineType.Component, ComponentSheetId = dough.Id, CurrencyId = Cup });
        // Roll's published version has no component line; only its draft uses the dough. So roll
        // is expected among the dependents only as a draft to repoint, not as a sheet to
        // republish.
        sheets.Sheets.AddRange([dough, bread, roll, rollDraft]);

        var newDough = CostSheetVersioning.StartDraft(dough);
        newDough.Lines[0].TotalCost = 6m;
        // An empty rate dictionary is enough because the new dough has no foreign-currency line.
        CostSheetVersioning.Publish(newDough, dough, DateTime.UtcNow, new Dictionary<Guid, decimal>());
        // The new dough is saved so the cascade and the calculator can find it by id through the
        // repository.
        await sheets.SaveAsync(newDough);

        var result = await new CostSheetCascade(sheets, calculator)
            .UpdateDependentsAsync(newDough, CostMarginFormula.MarkupOnCost, (name, version) => $"{name} v{version}");

        var newBread = sheets.Sheets.Single(s => s.PreviousVersionId == bread.Id);
        // The published dependent is reported with its new version number 2, and the draft with a
        // null number because it stays unpublished.
        Assert.Equal([(newBread.Id, 2), (rollDraft.Id, (int?)null)], result.Updated.Select(u => (u.SheetId, u.VersionNumber)));
        Assert.False(bread.IsCurrent);
        // The replaced bread version keeps its old component reference, so earlier versions still
        // describe what they were costed with.
        Assert.Equal(dough.Id, bread.Lines[0].ComponentSheetId);
        // Notes come from the callback, fed the new base's name and version: "Masa" and 2 give
        // "Masa v2".
        Assert.Equal((true, CostSheetStatus.Published, 2, "Masa v2"),
            (newBread.IsCurrent, newBread.Status, newBread.VersionNumber, newBread.Notes));
        Assert.Equal(newDough.Id, newBread.Lines.Single(l => l.Type == CostSheetLineType.Component).ComponentSheetId);
        Assert.Equal(13m, newBread.TotalCost);   // 1 + 2 × 6
        // The draft is changed in place: same id, new component id, and still a draft.
        Assert.Equal((newDough.Id, CostSheetStatus.Draft),
            (rollDraft.Lines.Single(l => l.Type == CostSheetLineType.Component).ComponentSheetId, rollDraft.Status));
    }
}
