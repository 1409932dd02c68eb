/*
 * Converts between the stored denomination setting, free-typed user text and decimal lists. Parse
 * reads the semicolon-separated invariant form, ParseTyped splits user input on spaces, commas,
 * semicolons and line breaks, and Serialize writes the semicolon form back. All three run the
 * values through Normalize, so any list they return is positive, unique, sorted largest first, at
 * most MaxCount long, and never empty.
 */
using Valdarex.Ui.Core.Formatting;

namespace Valdarex.Ui.Core.Views.BillCounter;

/// <summary>
/// The configurable set of denominations the bill-change calculator counts. Persisted as a
/// single setting — a semicolon-separated list of numbers (e.g. <c>1000;500;200</c>) — in
/// the <c>app</c> setting group under <see cref="SettingName"/>.
/// </summary>
public static class BillDenominations
{
    public const string SettingGroup = "app";
    public const string SettingName = "bill_denominations";

    /// <summary>Defensive cap so one bad/pasted value can't render thousands of rows.</summary>
    public const int MaxCount = 20;

    /// <summary>Fallback used when nothing is configured.</summary>
    public static IReadOnlyList<decimal> Default { get; } =
        [1000m, 500m, 200m, 100m, 50m, 20m, 10m, 5m, 3m, 1m];

    /// <summary>
    /// Parse the stored payload (<c>1000;500;…</c>). Tolerates whitespace, empty entries and
    /// unrecognized tokens (skipped); an empty/unparseable payload yields <see cref="Default"/>.
    /// </summary>
    public static IReadOnlyList<decimal> Parse(string? payload)
    {
        if (string.IsNullOrWhiteSpace(payload))
            return Default;

        var values = new List<decimal>();
        foreach (var token in payload.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // NumberStyles.Number allows group separators, and a comma is not a split character
            // here, so a stored token "1,000" reads as 1000, while "abc" is dropped.
            if (decimal.TryParse(token, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var d))
                values.Add(d);
        }
        return Normalize(values);
    }

    /// <summary>
    /// Parse a free-typed list (space, semicolon and/or comma separated). Unparseable tokens
    /// are skipped; an empty/blank result yields <see cref="Default"/>.
    /// </summary>
    public static IReadOnlyList<decimal> ParseTyped(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return Default;
        var values = new List<decimal>();
        // Because commas split tokens here, a typed "1,000" becomes the separate tokens "1" and
        // "000" rather than one value.
        foreach (var token in text.Split(new[] { ' ', ';', ',', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            if (DecimalInput.TryParse(token, out var d))
                values.Add(d);
        }
        return Normalize(values);
    }

    /// <summary>Serialize for storage: <c>1000;500;200</c> (the stable, separator-delimited form).</summary>
    public static string Serialize(IEnumerable<decimal> values)
        => string.Join(';', Normalize(values.ToList()).Select(v => v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)));

    /// <summary>Format as a single space-separated line for display.</summary>
    public static string ToDisplay(IEnumerable<decimal> values)
        => string.Join(' ', values.Select(v => v.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture)));

    private static IReadOnlyList<decimal> Normalize(List<decimal> values)
    {
        // Example: [5, 0, 500, 5, -1] keeps the positives, drops the duplicate 5 and yields [500,
        // 5]. Only the 20 largest values survive.
        var clean = values
            .Where(v => v > 0)
            .Distinct()
            .OrderByDescending(v => v)
            .Take(MaxCount)
            .ToList();
        // A list with no valid values falls back to Default, so the counter always has rows.
        return clean.Count > 0 ? clean : Default;
    }
}
