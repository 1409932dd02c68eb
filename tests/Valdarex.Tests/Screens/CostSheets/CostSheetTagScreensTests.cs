/*
 * Creates cost-sheet tags through the tag picker and reads or renames them through the tag
 * manager, with both given a CostSheetTagRepository built from the host's scope. The first test
 * rereads the tags in a separate scope with a new repository, so its last check sees what was
 * stored. The second test reads the tag-to-sheet links back by sheet id.
 */
using Microsoft.Extensions.DependencyInjection;
using Valdarex.Recipes.Abstractions;
using Valdarex.Tests.Screens.Stock;
using Valdarex.Ui.Core.Infrastructure.Data.Repositories;
using Valdarex.Ui.Core.Views.CostSheets;
using Xunit;

namespace Valdarex.Tests.Screens.CostSheets;

/// <summary>
/// The cost-sheet tags: tags typed into the sheet's tag picker are stored for
/// the business, and the tag manager renames one, refusing a name another tag holds.
/// </summary>
public sealed class CostSheetTagScreensTests
{
    [Fact]
    public async Task Tags_made_in_the_picker_are_renamed_in_the_manager_and_a_taken_name_is_refused()
    {
        using var host = new StockScreensHost();
        await host.InstallAsync();
        var sp = host.Scope.ServiceProvider;
        // CoreServices registers ICostSheetTagRepository as CostSheetTagRepository, scoped.
        ICostSheetTagRepository tags = ActivatorUtilities.CreateInstance<CostSheetTagRepository>(sp);

        var picker = ActivatorUtilities.CreateInstance<CostSheetTagPickerViewModel>(sp, tags);
        picker.Query = "Dulces";
        await picker.CreateCommand.ExecuteAsync(null);
        // The surrounding spaces are trimmed, so the tag is stored as Salados.
        picker.Query = "  Salados ";
        await picker.CreateCommand.ExecuteAsync(null);

        var manager = ActivatorUtilities.CreateInstance<CostSheetTagsManageViewModel>(sp, tags);
        await manager.LoadAsync();
        Assert.Equal(["Dulces", "Salados"], manager.Rows.Select(r => r.Name).Order());

        var salados = manager.Rows.Single(r => r.Name == "Salados");
        salados.Name = "dulces";
        // dulces clashes with Dulces even though only the case differs, so the rename is refused.
        await manager.CommitCommand.ExecuteAsync(salados);
        Assert.Equal("Str_CostSheet_TagDuplicate", manager.ErrorMessage);
        // The refused rename puts the row's old name back.
        Assert.Equal("Salados", salados.Name);

        salados.Name = "Panes  dulces";
        // The double space is stored as a single one, as the reread below shows.
        await manager.CommitCommand.ExecuteAsync(salados);
        // A successful commit leaves the error as an empty string rather than null.
        Assert.Equal(string.Empty, manager.ErrorMessage);

        using var later = host.Services.CreateScope();
        // A new scope and repository make the reread come from storage, not from the first scope's
        // objects.
        var reread = ActivatorUtilities.CreateInstance<CostSheetTagsManageViewModel>(later.ServiceProvider,
            ActivatorUtilities.CreateInstance<CostSheetTagRepository>(later.ServiceProvider));
        await reread.LoadAsync();
        Assert.Equal(["Dulces", "Panes dulces"], reread.Rows.Select(r => r.Name).Order());
    }

    [Fact]
    public async Task A_tag_added_to_several_sheets_keeps_the_tags_each_sheet_already_had()
    {
        using var host = new StockScreensHost();
        var org = await host.InstallAsync();
        var sp = host.Scope.ServiceProvider;
        ICostSheetTagRepository tags = ActivatorUtilities.CreateInstance<CostSheetTagRepository>(sp);
        var picker = ActivatorUtilities.CreateInstance<CostSheetTagPickerViewModel>(sp, tags);
        // Both ids are fresh, and no sheet is stored under them; the links are kept and read by
        // these ids alone.
        Guid current = Guid.NewGuid(), draft = Guid.NewGuid();
        // Loaded for the draft alone, the picker links Dulces to that sheet only.
        await picker.LoadAsync([draft]);
        picker.Query = "Dulces";
        await picker.CreateCommand.ExecuteAsync(null);

        // Loaded for both sheets, the new tag links to each without dropping the draft's Dulces.
        await picker.LoadAsync([current, draft]);
        picker.Query = "Salados";
        await picker.CreateCommand.ExecuteAsync(null);

        var names = (await tags.GetAllAsync(org)).ToDictionary(t => t.Id, t => t.Name);
        var links = await tags.GetLinksAsync([current, draft]);
        // TagsOf turns one sheet's links into sorted tag names for comparison.
        string[] TagsOf(Guid sheet) => [.. links.Where(l => l.CostSheetId == sheet).Select(l => names[l.TagId]).Order()];
        Assert.Equal(["Salados"], TagsOf(current));
        Assert.Equal(["Dulces", "Salados"], TagsOf(draft));
    }
}
