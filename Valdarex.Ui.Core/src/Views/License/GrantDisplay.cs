using System.Globalization;
using Valdarex.Ui.Core.Localization;
using Valdarex.Licensing;

namespace Valdarex.Ui.Core.Views.License;

/// <summary>
/// Display helpers for licence grants — feature labels and a grants
/// summary — as pure functions of a <see cref="GrantDefinition"/> or a
/// grants dictionary.
/// </summary>
public static class GrantDisplay
{
    /// <summary>
    /// Resolves a grant's label key to its translated string.
    /// </summary>
    public static string Label(ILocalizationService loc, GrantDefinition grant) => loc.Get(grant.LabelKey);

    /// <summary>
    /// Renders one limit value: null reads as <c>Str_Grant_Unlimited</c>'s
    /// text, a number renders as-is.
    /// </summary>
    public static string LimitText(ILocalizationService loc, int? limit)
    {
        return limit.HasValue
            ? limit.Value.ToString(CultureInfo.CurrentCulture)
            : loc.Get("Str_Grant_Unlimited");
    }

    /// <summary>
    /// One grants value as user-visible lines: feature keys are listed only
    /// when enabled; limit keys display their value (null → "Unlimited")
    /// when any feature key is present; feature keys not in the catalogue
    /// are shown under their raw key name.
    /// </summary>
    public static IReadOnlyList<string> Lines(
        ILocalizationService loc, IReadOnlyDictionary<string, int?> grants)
    {
        GrantSet grantSet = GrantSet.From(grants);
        var lines = new List<string>();
        foreach (GrantDefinition grant in GrantCatalogue.All)
        {
            if (grant.Kind == GrantKind.Feature)
            {
                if (grantSet.IsEnabled(grant.Key))
                    lines.Add(Label(loc, grant));
                continue;
            }
            if (grantSet.FeatureKeys.Count > 0)
                lines.Add($"{Label(loc, grant)}: {LimitText(loc, grantSet.Limit(grant.Key))}");
        }

        lines.AddRange(from key in grantSet.FeatureKeys
                       where GrantCatalogue.Find(key) is null
                       select key);
        return lines;
    }

    /// <summary>
    /// One plain comma-separated text — the string form of
    /// <see cref="Lines"/>.
    /// </summary>
    public static string Summary(ILocalizationService loc, IReadOnlyDictionary<string, int?> grants)
    {
        return string.Join(", ", Lines(loc, grants));
    }
}
