using System.Globalization;
using System.Text;
using Valdarex.Recipes.Entities;

namespace Valdarex.Recipes;

/// <summary>
/// The pure rules of the cost-sheet tag catalogue — duplicate detection and colour
/// normalisation, with no service or database behind them.
/// </summary>
/// <remarks>
/// Kept apart from the persistence service so the rules are unit-testable without an EF context,
/// the same split as <see cref="CostSheetVersioning"/>. A custom tag name has the most latitude
/// of anything the recipes section stores, and letting that latitude slide on a page of 1,000+
/// tags turns the catalogue into noise — so "BAZ" and "Baz " must clash before the row is written.
/// </remarks>
public static class CostSheetTagRules
{
    /// <summary>The palette keys a tag is allowed to carry — the UI's presets are this list's friends.</summary>
    public static readonly IReadOnlyList<string> ColorKeys = ["accent", "success", "warning", "danger", "info"];

    /// <summary>
    /// The key a tag name is compared by — trimmed, whitespace runs collapsed, accents and case
    /// folded away. "Baz", "baz", "Bâz " and "BAZ" are one tag.
    /// </summary>
    public static string Normalize(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return string.Empty;

        // Collapse internal runs so "Carne  de res" and "Carne de res" clash; then drop the accents.
        var collapsed = string.Join(' ', name.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        var decomposed = collapsed.Normalize(NormalizationForm.FormD);

        var sb = new StringBuilder(decomposed.Length);
        foreach (var ch in decomposed)
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
                sb.Append(ch);

        return sb.ToString().Normalize(NormalizationForm.FormC).ToUpperInvariant();
    }

    /// <summary>True when <paramref name="name"/> collides with a live tag other than <paramref name="exceptId"/>.</summary>
    /// <remarks>
    /// Soft-deleted rows are skipped: removing a tag must not hold its name hostage, and a caller
    /// renaming a tag onto its own current name (same normalised form) must not clash with itself.
    /// </remarks>
    public static bool IsDuplicate(IEnumerable<CostSheetTag> existing, string name, Guid? exceptId = null)
    {
        var key = Normalize(name);
        return existing.Any(t => !t.IsDeleted && t.Id != exceptId && Normalize(t.Name) == key);
    }

    /// <summary>A colour key the UI can render, or null — clearing the colour and keying it both reach the database as null.</summary>
    public static string? CleanColor(string? color) =>
        color is not null && ColorKeys.Contains(color, StringComparer.Ordinal) ? color : null;
}
