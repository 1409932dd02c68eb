/*
 * Tests publishing rules and the cycle check for component references. Publishing a draft makes it
 * the next current version and fixes the day's foreign rates on it, while the previous version
 * keeps its own lines. CanReference is checked for direct self-reference, reverse containment and
 * a later version of the same sheet.
 */
using Valdarex.Recipes;
using Valdarex.Recipes.Entities;
using Valdarex.Recipes.Enums;
using Xunit;

namespace Valdarex.Tests.Recipes;

public class CostSheetVersioningTests
{
    private static readonly Guid Cup = Guid.NewGuid();

    /// <summary>
    /// Each sheet gets its own organization and product id, so the two sheets in the cycle test are
    /// unrelated apart from the lines added to them.
    /// </summary>
    private static CostSheet Published(string name, params CostSheetLine[] lines)
    {
        var sheet = new CostSheet
        {
            OrganizationId = Guid.NewGuid(), Name = name, BaseCurrencyId = Cup, ProductId = Guid.NewGuid(),
            Status = CostSheetStatus.Published, IsCurrent = true, VersionNumber = 1,
        };
        sheet.Lines.AddRange(lines);
        return sheet;
    }

    [Fact]
    public void Publishing_a_draft_makes_it_the_next_current_version_and_keeps_the_previous_one_as_it_was()
    {
        var usd = Guid.NewGuid();
        var published = Published("Pan",
            new CostSheetLine { Type = CostSheetLineType.Ingredient, CurrencyId = Cup, TotalCost = 4m, Yield = 1m });
        var draft = CostSheetVersioning.StartDraft(published);
        draft.Lines[0].TotalCost = 6m;
        // This line is in a second currency, which is why the publish call below passes a rate for
        // it.
        draft.Lines.Add(new CostSheetLine { Type = CostSheetLineType.Ingredient, CurrencyId = usd, TotalCost = 1m });
        var now = new DateTime(2026, 12, 18, 12, 0, 0, DateTimeKind.Utc);

        // The dictionary maps each foreign currency to the day's system rate, and Publish returns
        // the new version number.
        var number = CostSheetVersioning.Publish(draft, published, now, new Dictionary<Guid, decimal> { [usd] = 400m });

        // StartDraft gives the draft lines their own ids, so editing the draft's first line leaves
        // the published line at 4.
        Assert.NotEqual(published.Lines[0].Id, draft.Lines[0].Id);
        Assert.Equal((2, 2, true, CostSheetStatus.Published, now),
            (number, draft.VersionNumber, draft.IsCurrent, draft.Status, draft.PublishedAt));
        Assert.Equal((published.Id, published.ProductId), (draft.PreviousVersionId, draft.ProductId));
        // The system rate of the day is fixed on the sheet it publishes.
        Assert.Equal(400m, CostSheetRates.FixedRateFor(draft, usd));
        Assert.Equal((false, CostSheetStatus.Published, 4m),
            (published.IsCurrent, published.Status, published.Lines.Single().TotalCost));
        // The signature reflects the line contents, so the changed cost and the added line make
        // the two signatures differ.
        Assert.NotEqual(CostSheetVersioning.ContentSignature(published), CostSheetVersioning.ContentSignature(draft));
        // A published version is not published again.
        Assert.Throws<InvalidOperationException>(() =>
            CostSheetVersioning.Publish(published, null, now, new Dictionary<Guid, decimal>()));
    }

    [Fact]
    public void A_sheet_cannot_take_itself_as_a_component_nor_a_sheet_that_already_contains_it()
    {
        var bread = Published("Pan");
        var dough = Published("Masa");
        bread.Lines.Add(new CostSheetLine { Type = CostSheetLineType.Component, ComponentSheetId = dough.Id, CurrencyId = Cup });
        var sheets = new[] { bread, dough };
        // Finds a sheet by id among the two built here, or returns null for any other id.
        CostSheet? Resolve(Guid id) => sheets.FirstOrDefault(s => s.Id == id);
        // A later version of the bread is the same sheet.
        var breadDraft = CostSheetVersioning.StartDraft(bread);

        // The first argument is the sheet that would take the component and the second the
        // candidate. A sheet as its own component is a cycle.
        Assert.Equal(ComponentCheck.Cycle, CostSheetComposition.CanReference(bread, bread, Resolve));
        // Dough cannot take bread, because bread already has dough as a component.
        Assert.Equal(ComponentCheck.Cycle, CostSheetComposition.CanReference(dough, bread, Resolve));
        // The resolver is widened so the draft can be found by its own id; the draft is not in the
        // sheets array.
        Assert.Equal(ComponentCheck.Cycle, CostSheetComposition.CanReference(dough, breadDraft,
            id => id == breadDraft.Id ? breadDraft : Resolve(id)));
        // Bread already lists dough, and referencing it again is still Ok: an existing reference
        // is not treated as a cycle.
        Assert.Equal(ComponentCheck.Ok, CostSheetComposition.CanReference(bread, dough, Resolve));
    }
}
