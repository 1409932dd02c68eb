/*
 * Builds the category and product filter lists for the stock control view. Every list starts with
 * one shared All option whose id is Guid.Empty, and IdOf maps that option, or a null one, back to
 * no id. Products rebuilds the product list and keeps the earlier choice if its id is still there.
 */
using System.Collections.Generic;
using System.Linq;
using Valdarex.Catalog.Entities;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Views.Locations;

namespace Valdarex.Ui.Core.Views.Reports;

/// <summary>Product control under stock: the show-everything item of a
/// pair of filter lists, and the ids the filters pass to the read —
/// none for "all" (which is none chosen). Host-agnostic.</summary>
public static class ProductChoiceLists
{
    /// <summary>The show-everything option (localized label); no id.</summary>
    public static ChoiceOption All(ILocalizationService loc) =>
        new(System.Guid.Empty, loc.Get("Str_Common_All"));

    /// <summary>The chosen option's id, or none for all.</summary>
    public static System.Guid? IdOf(ChoiceOption? option) =>
        option is { Id: var id } && id != System.Guid.Empty ? id : null;

    /// <summary>The category filter options: all, then the categories by
    /// name.</summary>
    public static IReadOnlyList<ChoiceOption> Categories(
        IEnumerable<Category> categories, ChoiceOption all) =>
        [all, .. categories.OrderBy(c => c.Name, System.StringComparer.CurrentCultureIgnoreCase)
            .Select(c => new ChoiceOption(c.Id, c.Name))];

    /// <summary>The product filter options — all, then the given
    /// id/name pairs (the caller orders them by its own name rule) — and
    /// the option to re-select: the one with <paramref name="keepId"/>,
    /// else all.</summary>
    public static (IReadOnlyList<ChoiceOption> Options, ChoiceOption Selected) Products(
        IEnumerable<(System.Guid Id, string Name)> choices, ChoiceOption all,
        System.Guid? keepId)
    {
        var options = new List<ChoiceOption> { all };
        options.AddRange(choices.Select(c => new ChoiceOption(c.Id, c.Name)));
        // With keepId null, nothing matches, so All is selected; an id that has dropped out of the
        // list also falls back to All.
        var selected = options.FirstOrDefault(o => keepId is { } id && o.Id == id) ?? all;
        return (options, selected);
    }
}
