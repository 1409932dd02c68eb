/*
 * Builds the two sort choices a grid column offers, one ascending and one descending. Each label
 * is a localized format string with the column's localized name filled in. Both does the lookup
 * and puts the pair in order by SortKind. AddBoth appends that same pair to a collection, so every
 * combo that uses it gets the same order.
 */
using System.Globalization;
using Valdarex.Ui.Core.Localization;

namespace Valdarex.Ui.Core.Controls;

/// <summary>How a column's cells compare. Picks which pair of sort words the column's
/// two choices are worded with.</summary>
public enum SortKind
{
    /// <summary>Words.</summary>
    Text,
    /// <summary>Dates.</summary>
    Date,
    /// <summary>Amounts.</summary>
    Number,
    /// <summary>Dates something falls due on.</summary>
    Upcoming
}

/// <summary>
/// The pair of choices a sortable column offers: that column ascending and descending.
/// Built in one place so every grid words them the same way.
/// </summary>
public static class SortChoices
{
    /// <summary>
    /// The two choices of a column. The labels come from the resources and name the column,
    /// <c>{0}</c>. Text and upcoming columns list ascending first; dates and amounts list
    /// descending first.
    /// </summary>
    public static IReadOnlyList<SortOption> Both(ILocalizationService loc, string value, string fieldKey, SortKind kind)
    {
        // The column name is looked up once and goes into both format strings as {0}.
        string field = loc.Get(fieldKey);
        (string ascending, string descending, bool dateFirst) = kind switch
        {
            SortKind.Text => ("Str_Common_SortFmtTextAsc", "Str_Common_SortFmtTextDesc", false),
            SortKind.Date => ("Str_Common_SortFmtDateAsc", "Str_Common_SortFmtDateDesc", true),
            SortKind.Number => ("Str_Common_SortFmtNumberAsc", "Str_Common_SortFmtNumberDesc", true),
            _ => ("Str_Common_SortFmtUpcomingAsc", "Str_Common_SortFmtUpcomingDesc", false),
        };
        // Both choices carry the same value and differ only in Descending and label. The labels
        // are formatted with the current culture.
        SortOption ascendingChoice = new(value, string.Format(CultureInfo.CurrentCulture, loc.Get(ascending), field), Descending: false);
        SortOption descendingChoice = new(value, string.Format(CultureInfo.CurrentCulture, loc.Get(descending), field), Descending: true);
        // dateFirst is true for Date and Number. A Date column therefore yields [descending,
        // ascending], while a Text column yields [ascending, descending].
        IReadOnlyList<SortOption> choices = dateFirst ? [descendingChoice, ascendingChoice] : [ascendingChoice, descendingChoice];
        return choices;
    }

    /// <summary>
    /// Adds a column's pair in its reading order.
    /// </summary>
    public static void AddBoth(this ICollection<SortOption> target, ILocalizationService loc, string value, string fieldKey, SortKind kind)
    {
        // A null target throws here, before any resource is looked up.
        ArgumentNullException.ThrowIfNull(target);
        foreach (SortOption choice in Both(loc, value, fieldKey, kind))
        {
            target.Add(choice);
        }
    }
}
