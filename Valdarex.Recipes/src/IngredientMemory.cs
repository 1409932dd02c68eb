using System.Text;
using Valdarex.Recipes.Enums;
using Valdarex.Recipes.Entities;

namespace Valdarex.Recipes;

/// <summary>
/// The cost-line autocomplete memory: when a description is typed again, the last unit
/// price behind it is offered back instead of being re-keyed (ADR 0040).
/// </summary>
/// <remarks>
/// Database-free so the rule is unit-testable. The service feeds it the live lines it queried;
/// recency is the only criterion — the same rule the materials screen uses for percentage rows.
/// </remarks>
public static class IngredientMemory
{
    /// <summary>
    /// The most recently updated <b>directly-priced</b> line (Material or Job Order) whose
    /// normalised description equals <paramref name="description"/>'s, or null when none exists.
    /// </summary>
    /// <remarks>
    /// Only Material / Job Order lines qualify: those are the lines whose price is an input the
    /// senior types. Production / Administrative lines carry computed or indirect unit costs,
    /// and handing one back would restore the wrong kind of figure. A saved price of zero or
    /// less is never a memory — "I priced this as free" is not a price to recall.
    /// </remarks>
    public static CostSheetLine? Suggest(string description, IEnumerable<CostSheetLine> knownLines)
    {
        var wanted = Normalize(description);
        if (wanted.Length == 0)
            return null;

        return knownLines
            .Where(l => l.Type is CostSheetLineType.Ingredient or CostSheetLineType.Purchase)
            .Where(l => l.UnitPrice is > 0 && Normalize(l.Description) == wanted)
            .OrderByDescending(l => l.UpdatedAt)
            .FirstOrDefault();
    }

    /// <summary>
    /// The key a description is matched by: trimmed, case-folded, accent-folded and whitespace
    /// collapsed, so "Harina" and "HARINA " remember one another.
    /// </summary>
    public static string Normalize(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return string.Empty;

        var decomposed = text.Trim().Normalize(NormalizationForm.FormD);

        var sb = new StringBuilder(decomposed.Length);
        foreach (var ch in decomposed)
        {
            // Drop the combining marks the decomposition split off ("á" → "a" + accent).
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch) ==
                System.Globalization.UnicodeCategory.NonSpacingMark)
                continue;
            sb.Append(char.ToLowerInvariant(ch));
        }

        return string.Join(' ', sb.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }
}
